/*
 * Runs one backup job as a WPF command. Execute starts a background task that collects the source
 * folders and checks that the target drive is ready. It then prepares a tree of day, week, month
 * and year folders on the target, thins old backups down that tree, and hands the copy to the
 * job's rsync API. The drive keeps an XML config of the translated folder names, so the folders
 * can be renamed when the language changes. Each run writes into a "!"-prefixed day folder that
 * HandleFinish renames when the API raises ProcessFinished. HandleFinish also reschedules the job
 * and can eject the USB drive, reading state that Execute left in _folders, _target and
 * _targetFinished.
 */
using AbCommons.Helper;
using AbDefault;
using AbGui.Controls.Dialogs.AbMessageBox;
using AbMft.AlternativeScanner;
using AbMft.FileSystemScanner;
using RenvaTia;
using EasyBackup.Helper;
using EasyBackup.ViewModel.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using UsbEject;
using ZetaLongPaths;
using static AbDefault.AbstractApplication;

namespace EasyBackup.ViewModel.Commands
{
    public class BackupCommand : ICommand
    {
        /// <summary>
        /// These special-folder paths are resolved once, when the command object is created.
        /// Execute adds them to the source list only when the matching Use flag in Settings is set.
        /// </summary>
        private readonly string _documentsLocation =
            Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        private readonly string _imagesLocation =
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

        private readonly string _musicLocation =
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

        /// <summary>
        /// Path of the "!"-prefixed folder the running copy writes into, set by createBackupFolder.
        /// HandleFinish later reads it again to rename the folder.
        /// </summary>
        private string _target;

        /// <summary>
        /// The same path as _target without the "!" prefix. HandleFinish moves _target here once
        /// the copy has finished, which marks the backup as complete.
        /// </summary>
        private string _targetFinished;

        private readonly string _videosLocation =
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        /// <summary>
        /// Set by createConfigFile when the drive had no config file yet. It makes Execute run the
        /// free-space check before copying.
        /// </summary>
        private bool _firstOnDrive;
        /// <summary>
        /// Source folders of the current run. Execute rebuilds this list, and CountFiles and
        /// CheckFreeSpace read it afterwards, including from a BackgroundWorker thread.
        /// </summary>
        private List<string> _folders;

        /// <summary>
        /// The event is forwarded to CommandManager.RequerySuggested, so WPF re-polls CanExecute on
        /// its own requery cycles. RaiseCanExecuteChanged forces such a cycle.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Raised once a run has at least one source folder, just before the drive is checked.
        /// Execute then clears all its handlers, so a subscriber hears it only once.
        /// </summary>
        public event EventHandler WillBeExecuted;
        /// <summary>
        /// Raised at the very end of HandleFinish, after the rename, the rescheduling and the
        /// optional eject.
        /// </summary>
        public event EventHandler BackupFinished;

        /// <summary>
        ///     if second command is executed while first has not finished, we have to use an object lock to be safe
        /// </summary>
        private static readonly object datelock = new object();

        public BackupCommandSettings Settings { get; set; }
        /// <summary>
        /// True for every backup type except DEFAULT.
        /// </summary>
        public bool DisplayDeleteButton { get => Settings.Type != BackupCommandSettings.BackupType.DEFAULT; }

        public string NextBackupDateDisplay
        {
            get
            {
                var ret = "";
                // A job whose type is DEFAULT, or the enum's zero value, shows the "waiting for
                // device" text. Manual jobs show the manual-interval text, and all other jobs show
                // their scheduled date from BackupJobs.NextBackups as dd-MM-yyyy.
                if (Settings.Type == BackupCommandSettings.BackupType.DEFAULT ||
                    Settings.Type == default(BackupCommandSettings.BackupType))
                    ret = Application.Current.TryFindResource("EasyBackup.Settings.WaitingForDevice") as string;
                else if (Settings.BackupPeriod == Period.manual)
                    ret = Application.Current.TryFindResource("EasyBackup.Settings.ChooseInterval.Manual") as string;
                else ret = MainViewModel.getInstance().BackupJobs.NextBackups[Settings.BackupID].ToString("dd-MM-yyyy");

                return ret;
            }
        }
        public string TargetDisplay
        {
            get
            {
                var ret = "";
                if (Settings.Type == BackupCommandSettings.BackupType.DEFAULT ||
                    Settings.Type == default(BackupCommandSettings.BackupType))
                    ret = Application.Current.TryFindResource("EasyBackup.Settings.USBDevice") as string;
                else
                {
                    // Drive paths shorter than 20 characters are shown whole. Longer ones are cut
                    // to 17 characters plus "...", so a 25-character path is shown as exactly 20
                    // characters.
                    if (Settings.Drive.Length < 20)
                        ret = Settings.Drive;
                    else
                        ret = Settings.Drive.Substring(0, 17) + "...";
                }

                return ret;
            }
        }

        /// <summary>
        /// Same choice as TargetDisplay, but the full drive path is never shortened, so the tooltip
        /// can show what the label cut off.
        /// </summary>
        public string TargetDisplayTooltip
        {
            get
            {
                var ret = "";
                if (Settings.Type == BackupCommandSettings.BackupType.DEFAULT ||
                    Settings.Type == default(BackupCommandSettings.BackupType))
                    ret = Application.Current.TryFindResource("EasyBackup.Settings.USBDevice") as string;
                else
                {
                    ret = Settings.Drive;
                }

                return ret;
            }
        }
        public double FirstBackupTime { get; internal set; } = 0.0;

        /// <summary>
        /// A job can run only when Settings is set and Drive holds a rooted path such as "E:\" or
        /// "E:\Backups".
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return Settings != null && Settings.Drive.Contains(":\\");
        }

        /// <summary>
        /// Makes WPF call CanExecute again on every command bound through CommandManager, not only
        /// on this one.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// All work runs in Task.Run, so the caller returns at once. Pop-ups are sent back to the
        /// GUI thread through ViewHelper. The copy itself ends asynchronously in HandleFinish,
        /// which is subscribed further down.
        /// </summary>
        public void Execute(object parameter)
        {
            Task.Run(() =>
            {
                // A new list for every run. The personal folders come first, followed by the
                // folders the user chose.
                _folders = new List<string>();
                
                if (Settings.UseDocuments)
                    _folders.Add(_documentsLocation);
                if (Settings.UseMusic)
                    _folders.Add(_musicLocation);
                if (Settings.UseVideos)
                    _folders.Add(_videosLocation);
                if (Settings.UseImages)
                    _folders.Add(_imagesLocation);

                foreach (var folder in Settings.BackupFolders) _folders.Add(folder);
                // With no source folders, an empty-backup pop-up is shown and nothing is written
                // to the drive.
                if (_folders.Count == 0)
                {
                    ViewHelper.ExecuteOnGuiThread(() =>
                    {
                        AbMessageBox.ShowInternal(new View.Controls.EmptyBackupPopup());
                    });
                    return;
                }

                WillBeExecuted?.Invoke(this, new EventArgs());
                var info = new DriveInfo(Settings.Drive);
                // A drive that is not ready, for example a removed USB stick, skips all work and
                // shows the device-removed pop-up in the else branch.
                if (info.IsReady)
                {
                    // The config file sits in the root of Settings.Drive and records the job ID
                    // and the four folder names used on that drive.
                    var configPath = Settings.Drive + "\\EasyBackupConf.xml";
                    if (File.Exists(configPath))
                    {
                        var doc = new XmlDocument();
                        doc.Load(configPath);
                        // An existing config may hold folder names in an earlier language.
                        // RenameFolders moves those folders to the current names before anything
                        // below builds paths from the translations.
                        RenameFolders(doc);
                    }
                    else
                    {
                        createConfigFile(configPath);
                    }
                    // createFolders must run before handleFolders and before the GetDirectories
                    // calls below, because those calls fail on a missing days or weeks folder.
                    createFolders();
                    // Rotation runs before the newest backup is looked up. Incomplete "!" day
                    // folders are deleted here, and aged day folders are moved to weeks, so they
                    // no longer count as days.
                    handleFolders();
                    // The newest earlier day backup, or else the newest week backup, is passed to
                    // the rsync API as lastBackupFolder. It is "" when neither exists.
                    var lastBackupFolder = findNewestBackup(
                        Directory
                            .GetDirectories(Settings.Drive + "\\" +
                                            Language.GetTranslation("EasyBackup.Backup.DaysFolderName"))
                            .ToList(),
                        Directory
                            .GetDirectories(Settings.Drive + "\\" +
                                            Language.GetTranslation("EasyBackup.Backup.WeeksFolderName"))
                            .ToList()
                    );
                    // Clearing the event after the one notification drops every subscriber, so a
                    // later Execute on this instance raises it to no one.
                    WillBeExecuted = null;
                    // Creates the "!"-prefixed target folder and sets _target and _targetFinished
                    // before anything reads them.
                    createBackupFolder();
                    // The free-space check runs only for a fresh drive or when there is no earlier
                    // backup to compare against. The new "!" folder is already created by then and
                    // stays on the drive if the check fails.
                    if (_firstOnDrive || lastBackupFolder == "")
                    {
                        if (!CheckFreeSpace())
                        {
                            ViewHelper.ExecuteOnGuiThread(() =>
                            {
                                AbMessageBox.ShowInternal(new View.Controls.NoSpaceForBackupPopup());
                            });
                            return;
                        }
                    }

                    var rsyncApi = Settings.RsyncApi;
                    // HandleFinish removes itself from this event, so each run adds exactly one
                    // handler and no handler is left over after it finishes.
                    rsyncApi.ProcessFinished += HandleFinish;
                    MainViewModel.getInstance().OngoingBackup = true;
                    // NETWORK and LOCAL jobs count as manual for the progress view. Other types,
                    // such as DEFAULT, do not.
                    MainViewModel.getInstance().OngoingIsManual =
                        Settings.Type == BackupCommandSettings.BackupType.NETWORK ||
                        Settings.Type == BackupCommandSettings.BackupType.LOCAL;
                    MainViewModel.getInstance().OngoingModel.setCurrentBackup(_target,
                        MainViewModel.getInstance()
                            .OngoingIsManual, this);
                    // Starts the file count for the progress bar only when no count is set yet.
                    updateNumberOfFiles();
                    Thread.Sleep(100);
                    // NETWORK jobs use the API's network copy and all other types use copyFiles.
                    // Both get the same sources, target, previous backup and the value 3000.
                    if (Settings.Type == BackupCommandSettings.BackupType.NETWORK)
                    {
                        rsyncApi.copyFilesToNetworkDrive(_folders,
                            _target, lastBackupFolder, 3000);
                    }
                    else
                    {
                        rsyncApi.copyFiles(_folders,
                            _target, lastBackupFolder, 3000);
                    }
                }
                else
                {
                    ViewHelper.ExecuteOnGuiThread(() =>
                    {
                        AbMessageBox.ShowInternal(new View.Controls.DeviceRemovedPopup());
                    });
                }
            });
        }

        /// <summary>
        /// Writes the config as a single line, for example &lt;EasyBackupConf&gt;
        /// &lt;ID&gt;…&lt;/ID&gt;&lt;DaysFolderName&gt;…&lt;/DaysFolderName&gt;…&lt;/EasyBackupConf&gt;,
        /// with the ID and the folder names in the current language.
        /// </summary>
        private void createConfigFile(string filepath)
        {
            var xmlText = "<EasyBackupConf> <ID>" + Settings.BackupID + "</ID>";
            var daysFolderName = Language.GetTranslation("EasyBackup.Backup.DaysFolderName");
            var weeksFolderName = Language.GetTranslation("EasyBackup.Backup.WeeksFolderName");
            var monthsFolderName = Language.GetTranslation("EasyBackup.Backup.MonthsFolderName");
            var yearsFolderName = Language.GetTranslation("EasyBackup.Backup.YearsFolderName");
            xmlText += "<DaysFolderName>" + daysFolderName + "</DaysFolderName>" +
                       "<WeeksFolderName>" + weeksFolderName + "</WeeksFolderName>" +
                       "<MonthsFolderName>" + monthsFolderName + "</MonthsFolderName>" +
                       "<YearsFolderName>" + yearsFolderName + "</YearsFolderName>";
            xmlText += "</EasyBackupConf>";
            // For LOCAL or NETWORK targets Drive can be a folder that does not exist yet, so it is
            // created before the file is written.
            if (!Directory.Exists(Settings.Drive)) Directory.CreateDirectory(Settings.Drive);
            File.WriteAllText(filepath, xmlText);
            // A missing config means no earlier backup from this program on the drive, so Execute
            // will check the free space first.
            _firstOnDrive = true;
        }
        private string MountDrive(string target)
        {
            // get not used letter
            var chars = "CDEFGHIJKLMNOPQRSTUVWXYZ";
            var drives = DriveInfo.GetDrives().Select(d => d.Name.First()).ToList();
            var drive = chars.Except(drives).First();
            DoProcess("net", "use " + drive + ": " + target);
            return drive + ":";
        }

        private void UnmountDrive(string drive)
        {
            DoProcess("net", "use /D " + drive);
        }

        /// <summary>
        /// Starts the program hidden, with no shell and with standard output redirected. It waits
        /// for the program to exit, then reads and drops its output before disposing the process.
        /// </summary>
        private void DoProcess(string cmd, string argv)
        {
            var p = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    FileName = cmd,
                    Arguments = " " + argv,
                    CreateNoWindow = true
                }
            };
            p.Start();
            p.WaitForExit();
            p.StandardOutput.ReadToEnd();
            p.Dispose();
        }

        /// <summary>
        /// Only the first run that finds MaxCount at 0 starts a count. Setting the large
        /// placeholder right away stops a second call from starting another worker while the first
        /// one is still counting.
        /// </summary>
        private void updateNumberOfFiles()
        {
            var viewModel = MainViewModel.getInstance().OngoingModel;
            if (viewModel.MaxCount == 0)
            {
                var bg = new BackgroundWorker();
                bg.DoWork += CountFiles;
                bg.RunWorkerAsync();
                viewModel.MaxCount = 9999999;
            }
        }

        /// <summary>
        /// Runs on a BackgroundWorker thread and walks every file under each source folder. It
        /// writes the total back on the GUI thread, because MaxCount belongs to a bound view model.
        /// </summary>
        private void CountFiles(object sender, DoWorkEventArgs e)
        {
            var fileScanner = new Win32ApiIndexer();
            var numberOfFiles = 0;
            foreach (var folder in _folders)
            {
                var src = folder;
                // A trailing backslash is added, so "C:\Users\x\Music" is scanned as
                // "C:\Users\x\Music\".
                if (!src.EndsWith("\\")) src += "\\";

                var files = fileScanner.FindAllFilesInInternal(src).ToList();
                numberOfFiles += files.Count;
            }

            ViewHelper.ExecuteOnGuiThread(() =>
            {
                MainViewModel.getInstance().OngoingModel.MaxCount = numberOfFiles + 4;
            });
        }
        /// <summary>
        /// Checks if the device has enough space for the selected folders
        /// </summary>
        /// <returns>True if the device space is larger than size of folders</returns>
        private bool CheckFreeSpace()
        {
            // If the free-space query on Drive fails, the method returns false at the end, and
            // Execute then treats the drive as full.
            if(Win32Helper.DriveFreeBytes(Settings.Drive, out var freeBytes))
            {
                var fileScanner = new Win32ApiIndexer();
                ulong needed = 0;
                foreach(var folder in _folders)
                {
                    var src = folder;
                    if (!src.EndsWith("\\")) src += "\\";

                    foreach(var file in fileScanner.FindAllFilesInInternal(src).ToList())
                    {
                        // All folders collected in Execute are summed, the personal ones included.
                        needed += (ulong)file.RealSize;

                    }
                }

                // Only strictly more free space than the summed file sizes passes. With 100 bytes
                // free and 100 bytes needed the result is false.
                return freeBytes > needed;
            }
            return false;

        }
        /// <summary>
        /// Each of the four tags is handled the same way. If the stored name differs from the
        /// current translation and a folder with the stored name exists, the folder is moved to the
        /// new name and the tag is updated. A missing folder leaves its tag unchanged. Every tag
        /// must exist in the XML, because [0] is read without a check.
        /// </summary>
        private void RenameFolders(XmlDocument xml)
        {
            var daysFolderName = Language.GetTranslation("EasyBackup.Backup.DaysFolderName");
            var weeksFolderName = Language.GetTranslation("EasyBackup.Backup.WeeksFolderName");
            var monthsFolderName = Language.GetTranslation("EasyBackup.Backup.MonthsFolderName");
            var yearsFolderName = Language.GetTranslation("EasyBackup.Backup.YearsFolderName");

            if (xml.GetElementsByTagName("DaysFolderName")[0].InnerText != daysFolderName)
            {
                var folder = Settings.Drive + "\\" + xml.GetElementsByTagName("DaysFolderName")[0].InnerText;
                if (ZlpIOHelper.DirectoryExists(folder))
                {
                    Directory.Move(
                        folder,
                        Settings.Drive + "\\" + daysFolderName);
                    xml.GetElementsByTagName("DaysFolderName")[0].InnerText = daysFolderName;
                }
            }
            if (xml.GetElementsByTagName("WeeksFolderName")[0].InnerText != weeksFolderName)
            {
                var folder = Settings.Drive + "\\" + xml.GetElementsByTagName("WeeksFolderName")[0].InnerText;
                if (ZlpIOHelper.DirectoryExists(folder))
                {
                    Directory.Move(
                        folder,
                        Settings.Drive + "\\" + weeksFolderName);
                    xml.GetElementsByTagName("WeeksFolderName")[0].InnerText = weeksFolderName;
                }

            }
            if (xml.GetElementsByTagName("MonthsFolderName")[0].InnerText != monthsFolderName)
            {
                var folder = Settings.Drive + "\\" + xml.GetElementsByTagName("MonthsFolderName")[0].InnerText;
                if (ZlpIOHelper.DirectoryExists(folder))
                {
                    Directory.Move(
                        folder,
                        Settings.Drive + "\\" + monthsFolderName);
                    xml.GetElementsByTagName("MonthsFolderName")[0].InnerText = monthsFolderName;
                }

            }
            if (xml.GetElementsByTagName("YearsFolderName")[0].InnerText != yearsFolderName)
            {
                var folder = Settings.Drive + "\\" + xml.GetElementsByTagName("YearsFolderName")[0].InnerText;
                if (ZlpIOHelper.DirectoryExists(folder))
                {
                    Directory.Move(
                        folder,
                        Settings.Drive + "\\" + yearsFolderName);
                    xml.GetElementsByTagName("YearsFolderName")[0].InnerText = yearsFolderName;
                }

            }
            // Saved even when nothing changed, so the file on the drive always matches the
            // XmlDocument in memory.
            xml.Save(Settings.Drive + "\\EasyBackupConf.xml");
        }


        /// <summary>
        /// Moves the finished folder to its final name. Any exception is logged and turned into
        /// false, so the caller can ask the user and try again.
        /// </summary>
        private bool TryMove(string target, string targetFinished)
        {
            try
            {

                ZlpIOHelper.MoveDirectory(target, targetFinished);
                return true;
            }
            catch (Exception e)
            {
                AbstractApplication.Log.Error("Cannot move final directory", e);
                return false;
            }

        }
        /// <summary>
        /// Runs when the rsync API raises ProcessFinished. It completes the backup by renaming the
        /// folder, updating schedules and settings, and optionally ejecting the drive. The "!"
        /// prefix is removed only if the move succeeds.
        /// </summary>
        private void HandleFinish(object sender, EventArgs e)
        {
            // Unsubscribes at once, so a later run on the same Settings.RsyncApi does not call
            // this method twice.
            Settings.RsyncApi.ProcessFinished -= HandleFinish;
            if (ZlpIOHelper.DirectoryExists(_target))
            {
                // Permissions on the copied folder are adjusted before the move is tried.
                PermissionHandler.AdjustRules(_target);
                // Retries the move for as long as it fails and the user does not answer No. Any
                // other answer from the dialog starts another try.
                while (!TryMove(_target, _targetFinished))
                {

                    MessageBoxResult popupResult = MessageBoxResult.None;
                    // Dispatcher.Invoke blocks until the dialog closes, so popupResult is set
                    // before it is checked below.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        popupResult = AbMessageBox.ShowDialog(new View.Controls.BackupFailedPopup());
                    });
                    if(popupResult == MessageBoxResult.No)
                    {
                        // This exception is thrown on the thread that raised ProcessFinished.
                        // Everything after the loop, including BackupFinished, is skipped.
                        throw new Exception("Backup could not be created and was canceled by user.");
                    }
                }

            }
            // Only LOCAL and NETWORK jobs get a next date in BackupJobs.NextBackups. setupTimer
            // also skips manual periods.
            if (Settings.Type == BackupCommandSettings.BackupType.LOCAL ||
                Settings.Type == BackupCommandSettings.BackupType.NETWORK) setupTimer();
            if (Settings.Type == BackupCommandSettings.BackupType.NETWORK) UnmountDrive(_target);
            // Every finished backup, whatever its type, resets the global reminder to seven days
            // from now.
            App.Settings.LastBackup = DateTime.Now;
            App.Settings.NextReminder = DateTime.Now.AddDays(7);
            App.Settings.Save();
            MainViewModel.getInstance().UpdateReminderTimer();

            // Compares the first two characters of Drive, such as "E:", with each USB volume's
            // logical drive. Only a matching USB volume is ejected.
            if (Settings.EjectDriveAfterFinish)
            {
                var manualEject = Settings.Drive.Substring(0, 2);
                foreach (Volume device in new VolumeDeviceClass().Devices)
                {
                    if (device.IsUsb)
                    {
                        if (device.LogicalDrive.Length > 0 && device.LogicalDrive.Substring(0, 2) == manualEject)
                        {
                            // The ongoing flag is cleared and the code waits half a second before
                            // the eject call.
                            MainViewModel.getInstance().OngoingBackup = false;
                            Thread.Sleep(500);
                            device.Eject(false);
                        }
                    }
                }
            }

            BackupFinished?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Gets the next run from today. A daily job runs tomorrow. A weekly job runs on the first
        /// given weekday from tomorrow on. A monthly job runs on the first given weekday on or
        /// after the same date next month. Any other period stays today. The hour and minute are
        /// then added.
        /// </summary>
        private DateTime FindNextBackupDate(DayOfWeek day, Period period, int hour, int minute)
        {
            var date = DateTime.Today;
            switch (period)
            {
                case Period.dayly:
                    date = date.AddDays(1);
                    break;
                case Period.weekly:
                    {
                        // Starting from tomorrow means a weekly job finishing on a Monday gets the
                        // Monday after, not the same day. From a Wednesday, the walk starts on
                        // Thursday and ends five days later, on Monday.
                        date = FindNextDayOfWeek(day, DateTime.Today.AddDays(1));
                        break;
                    }
                case Period.monthly:
                    {
                        date = FindNextDayOfWeek(day, date.AddMonths(1));
                        break;
                    }
            }
            // For example, a daily job with hour 20 and minute 30 gives tomorrow at 20:30:00.
            return date + new TimeSpan(hour, minute, 0);
        }

        /// <summary>
        /// Steps forward one day at a time, at most six steps, until the weekday matches. A
        /// startDate already on that weekday is returned as it is.
        /// </summary>
        private DateTime FindNextDayOfWeek(DayOfWeek day, DateTime startDate)
        {
            var date = startDate;
            while (date.DayOfWeek != day) date = date.AddDays(1);
            return date;
        }

        /// <summary>
        /// Stores the next date under the job's BackupID, replacing any earlier entry, and then
        /// lets MainViewModel rebuild its backup timers from that collection.
        /// </summary>
        private void setupTimer()
        {
            if (Settings.BackupPeriod != Period.manual)
            {
                // Weekly and monthly jobs always land on a Monday here.
                var nextDateTime = FindNextBackupDate(DayOfWeek.Monday, Settings.BackupPeriod, Settings.BackupHour,
                    Settings.BackupMinute);
                if (MainViewModel.getInstance().BackupJobs.NextBackups.ContainsKey(Settings.BackupID))
                    MainViewModel.getInstance().BackupJobs.NextBackups[Settings.BackupID] = nextDateTime;
                else MainViewModel.getInstance().BackupJobs.NextBackups.Add(Settings.BackupID, nextDateTime);
                MainViewModel.getInstance().UpdateBackupTimers();
            }
        }

        /// <summary>
        /// Both lists are sorted oldest first with sortFolders. Every name must therefore follow
        /// the dd-MM-yyyy_HH~mm~ss pattern, or getDatesFromFolderName throws.
        /// </summary>
        private string findNewestBackup(List<string> daysFolder, List<string> weeksFolder)
        {
            if (daysFolder.Count > 0)
            {
                //handle day folders
                daysFolder.Sort(sortFolders);
                //return the newest folder that is not marked as running (with ! as prefix)
                for (var i = daysFolder.Count - 1; i >= 0; i--)
                {
                    if (!new DirectoryInfo(daysFolder[i]).Name.StartsWith("!"))
                        return daysFolder[i];
                }

                // Reached only when every day folder starts with "!". The newest of them is
                // returned anyway.
                return daysFolder.Last();
            }

            if (weeksFolder.Count > 0)
            {
                weeksFolder.Sort(sortFolders);
                // Week folders are used only when no day folder exists at all. The newest one is
                // the last after sorting.
                return weeksFolder.Last();
            }

            // With no day or week folders the result is "", so the free-space check runs.
            return "";
        }

        /// <summary>
        /// The lock together with the 1.2-second sleep gives two runs that start close together
        /// timestamps at least one second apart. Their folder names, which end in seconds,
        /// therefore differ.
        /// </summary>
        private string createBackupFolder()
        {
            lock (datelock)
            {
                var now = DateTime.Now;
                Thread.Sleep(1200);
                // Gives names such as "05-03-2024_14~30~15". The "~" separators keep the name a
                // valid Windows folder name, and getDatesFromFolderName parses exactly this
                // layout.
                var tempTarget = now.ToString(@"dd-MM-yyyy_HH~mm~ss");
                // rename after finish
                _target = Settings.Drive + "\\" +
                         Language.GetTranslation("EasyBackup.Backup.DaysFolderName") +
                         "\\!" + tempTarget;
                _targetFinished = Settings.Drive + "\\" +
                Language.GetTranslation("EasyBackup.Backup.DaysFolderName") +
                         "\\" + tempTarget;
                // Only the "!" folder is created. _targetFinished does not exist until
                // HandleFinish moves the folder there.
                ZlpIOHelper.CreateDirectory(_target);
                return _target;
            }
        }


        /// <summary>
        /// Makes sure all four level folders exist under Drive with their current translated names,
        /// and leaves existing ones untouched.
        /// </summary>
        private void createFolders()
        {
            var daysFolder = Settings.Drive + "\\" +
                             Language.GetTranslation("EasyBackup.Backup.DaysFolderName");
            var weeksFolder = Settings.Drive + "\\" +
                              Language.GetTranslation("EasyBackup.Backup.WeeksFolderName");
            var monthsFolder = Settings.Drive + "\\" +
                               Language.GetTranslation("EasyBackup.Backup.MonthsFolderName");
            var yearsFolder = Settings.Drive + "\\" +
                              Language.GetTranslation("EasyBackup.Backup.YearsFolderName");
            if (!ZlpIOHelper.DirectoryExists(daysFolder)) ZlpIOHelper.CreateDirectory(daysFolder);
            if (!ZlpIOHelper.DirectoryExists(weeksFolder)) ZlpIOHelper.CreateDirectory(weeksFolder);
            if (!ZlpIOHelper.DirectoryExists(monthsFolder)) ZlpIOHelper.CreateDirectory(monthsFolder);
            if (!ZlpIOHelper.DirectoryExists(yearsFolder)) ZlpIOHelper.CreateDirectory(yearsFolder);
        }

        /// <summary>
        /// Deletes once, and if that throws, adjusts the folder permissions and tries a second
        /// time. A second failure is logged and either rethrown or reported as false, depending on
        /// raiseException.
        /// </summary>
        private bool TryDelete(string folder, bool raiseException = false)
        {
            try
            {
                DeleteRecursive(folder);
            }
            catch (Exception)
            {
                PermissionHandler.AdjustRules(folder);
                try
                {
                    DeleteRecursive(folder);
                }
                catch (Exception ex)
                {
                    AbstractApplication.Log?.Info("Could not delete incomplete Backup: " + folder + " --- " + ex.Message);
                    if (raiseException) throw ex;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Thins the backup tree before a new run. Incomplete day folders are deleted. Day folders
        /// that are at least a week old are reduced to one, which becomes a week backup. Beyond
        /// four week folders the oldest moves to months, and beyond twelve month folders the oldest
        /// moves to years. Every folder date comes from its name only.
        /// </summary>
        private void handleFolders()
        {
            var daysFolder = Settings.Drive + "\\" +
                             Language.GetTranslation("EasyBackup.Backup.DaysFolderName");
            var weeksFolder = Settings.Drive + "\\" +
                              Language.GetTranslation("EasyBackup.Backup.WeeksFolderName");
            var monthsFolder = Settings.Drive + "\\" +
                               Language.GetTranslation("EasyBackup.Backup.MonthsFolderName");
            var yearsFolder = Settings.Drive + "\\" +
                              Language.GetTranslation("EasyBackup.Backup.YearsFolderName");

            // Lists the day folders before the new run's "!" folder exists, so the running backup
            // is never touched here.
            var dayFolders = Directory.GetDirectories(daysFolder);

            var date = DateTime.Now;
            var day = date.Day;
            var month = date.Month;
            var year = date.Year;

            //handle weeks
            var dayFolderToWeek = new List<string>();
            foreach (var folder in dayFolders)
            {
                // A "!" name marks a run that never finished. Failures to delete it are only
                // logged, because raiseException is false here.
                if (new DirectoryInfo(folder).Name.StartsWith("!"))
                {
                    TryDelete(folder);
                    continue;
                }
                var dates = getDatesFromFolderName(folder);
                var dayF = int.Parse(dates[0]);
                var monthF = int.Parse(dates[1]);
                var yearF = int.Parse(dates[2]);
                // Within the same month a folder qualifies once the day difference is at least 7.
                // For example, a folder from day 3 qualifies on day 10 but not on day 9.
                if (day - dayF >= 7 && month == monthF)
                {
                    dayFolderToWeek.Add(folder);
                }
                else if (month > monthF)
                {
                    // calculate number of days in folder month
                    var diffDays = 0;
                    // For a folder from an earlier month, the days left in that month plus today's
                    // day give the age. A folder from 28 January gives 31-28+3=6 on 3 February,
                    // which is too young, and 31-28+5=8 on 5 February, which qualifies.
                    switch (monthF)
                    {
                        case 1:
                        case 3:
                        case 5:
                        case 7:
                        case 8:
                        case 10:
                        case 12:
                            diffDays = 31 - dayF + day;
                            break;
                        case 4:
                        case 6:
                        case 9:
                        case 11:
                            diffDays = 30 - dayF + day;
                            break;
                        default:
                            diffDays = 28 - dayF + day;
                            break;
                    }

                    // A folder two or more months back, or from an earlier year, is old enough anyway.
                    if (diffDays >= 7 || month - monthF > 1 || year > yearF) dayFolderToWeek.Add(folder);
                }
                else if (year > yearF)
                    // this should not happen since a weekly backup should happen somewhere between
                    dayFolderToWeek.Add(folder);
            }

            // Both lists are read before any day folder is moved, so a folder moved to weeks in
            // this call is not counted toward the four-week limit below.
            var weekFolderToMonth = Directory.GetDirectories(weeksFolder).ToList();
            var monthFolderToYear = Directory.GetDirectories(monthsFolder).ToList();
            // sort week folders by created date
            weekFolderToMonth.Sort(sortFolders);
            if (dayFolderToWeek.Count != 0)
            {
                dayFolderToWeek.Sort(sortFolders);
                // delete all folders except the newest
                for (var i = 0; i < dayFolderToWeek.Count - 1; i++) TryDelete(dayFolderToWeek[i], true);
                // move the newest to week (if there are no week folders or the oldest week folder is old enough)
                if (weekFolderToMonth.Count == 0 || isOlderThanTwoWeeks(weekFolderToMonth[0]))
                {
                    // move the last day folder to be a week folder
                    var weekName = dayFolderToWeek.Last().Remove(0, daysFolder.Length);
                    // Cuts the days-folder prefix and the separator, so
                    // "E:\Days\05-03-2024_14~30~15" keeps only "05-03-2024_14~30~15" as the week
                    // folder name.
                    if (weekName.StartsWith("\\")) weekName = weekName.Remove(0, 1);
                    ZlpIOHelper.MoveDirectory(dayFolderToWeek.Last(), weeksFolder + "\\" + weekName);
                }
                else
                {
                    TryDelete(dayFolderToWeek.Last(), true);
                }
            }

            // move week folder to month
            if (weekFolderToMonth.Count > 4)
                if (!checkMonthAlreadySaved(weekFolderToMonth[0], monthFolderToYear.ToArray()))
                {
                    // Takes the text from the last backslash to the end, "\05-03-2024_14~30~15"
                    // for example, and the next line drops the backslash. The week backup keeps
                    // its name in the months folder.
                    var monthName = weekFolderToMonth[0].Substring(weekFolderToMonth[0].LastIndexOf('\\'),
                        weekFolderToMonth[0].Length - weekFolderToMonth[0].LastIndexOf('\\'));
                    if (monthName.StartsWith("\\")) monthName = monthName.Remove(0, 1);
                    ZlpIOHelper.MoveDirectory(weekFolderToMonth[0], monthsFolder + "\\" + monthName);
                }
                else
                {
                    // Because this else belongs to the inner if, the oldest week is deleted only
                    // when more than four weeks exist and its month and year already have a month
                    // backup.
                    TryDelete(weekFolderToMonth[0], true);
                }

            // move month folder to year folder
            if (monthFolderToYear.Count > 12)
            {
                // The month list is sorted only here, so index 0 is the oldest month folder.
                monthFolderToYear.Sort(sortFolders);
                // The year folders are listed again here rather than reused, so the years folder's
                // current contents are checked.
                if (!checkYearAlreadySaved(monthFolderToYear[0], Directory.GetDirectories(yearsFolder)))
                {
                    var yearName = monthFolderToYear[0].Substring(monthFolderToYear[0].LastIndexOf('\\'),
                        monthFolderToYear[0].Length - monthFolderToYear[0].LastIndexOf('\\'));
                    if (yearName.StartsWith("\\")) yearName = yearName.Remove(0, 1);
                    ZlpIOHelper.MoveDirectory(monthFolderToYear[0], yearsFolder + "\\" + yearName);
                }
                else
                    TryDelete(monthFolderToYear[0], true);
            }
        }

        /// <summary>
        /// Child folders are removed through TryDelete with raiseException true, so one undeletable
        /// subfolder aborts the whole delete. A file that cannot be deleted, or a final directory
        /// delete that fails, is only logged.
        /// </summary>
        private void DeleteRecursive(string folder)
        {
            if (ZlpIOHelper.DirectoryExists(folder))
            {
                var directories = ZlpIOHelper.GetDirectories(folder, "*");
                if (directories.Length != 0)
                    foreach (var dir in directories)
                        TryDelete(dir.FullName, true);

                // Files are deleted one at a time, so a failure is logged for that file and the
                // loop goes on with the rest.
                if (!ZlpIOHelper.IsDirectoryEmpty(folder))
                    foreach (var file in ZlpIOHelper.GetFiles(folder, "*.*"))
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception e)
                        {
                            AbstractApplication.Log.Warn("Not able to delete file " + file.FullName);
                            AbstractApplication.Log.Warn(e.Message);
                        }
                try
                {
                    // A non-recursive delete of what should now be an empty folder. If anything is
                    // left inside, the failure is logged, not thrown.
                    ZlpIOHelper.DeleteDirectory(folder, false);
                }
                catch (Exception)
                {
                    AbstractApplication.Log.Warn("Not able to delete folder " + folder);
                }
            }
        }

        /// <summary>
        /// Only the date part of the name counts. If today is 20 March, the limit is 6 March, so a
        /// folder named for 6 March or earlier returns true.
        /// </summary>
        private bool isOlderThanTwoWeeks(string folder)
        {
            var dates = getDatesFromFolderName(folder);
            var input = new DateTime(int.Parse(dates[2]), int.Parse(dates[1]), int.Parse(dates[0]));
            var limit = DateTime.Today.AddDays(-14);
            if (input.CompareTo(limit) <= 0) return true;
            return false;
        }
        /// <summary>
        ///     compares folders by the date parsed by getDatesFromFolderName
        ///     to compare whether the first one is older return value is less than zero
        /// </summary>
        private int sortFolders(string first, string second)
        {
            // Seconds are not part of the comparison, so two folders from the same minute compare
            // as equal and keep no set order between them.
            var dates1 = getDatesFromFolderName(first);
            var dates2 = getDatesFromFolderName(second);

            var firstDate = new DateTime(int.Parse(dates1[2]), int.Parse(dates1[1]), int.Parse(dates1[0]),
                int.Parse(dates1[3]), int.Parse(dates1[4]), 0);
            var secondDate = new DateTime(int.Parse(dates2[2]), int.Parse(dates2[1]), int.Parse(dates2[0]),
                int.Parse(dates2[3]), int.Parse(dates2[4]), 0);
            return firstDate.CompareTo(secondDate);
        }
        /// <summary>
        ///     extracs the created date of a folder by the name given by creation using
        ///     the helper method createBackupFolder
        /// </summary>
        /// <exception cref="Exception">if folder name does not follow the pattern</exception>
        private string[] getDatesFromFolderName(string folder)
        {
            // The array holds day, month, year, hour, minute and second, in that order. For
            // "!05-03-2024_14~30~15" it is {"05","03","2024","14","30","15"}.
            var retValue = new string[6];
            try
            {
                var folderName = Path.GetFileName(folder);
                var regFirst = new Regex(@"\!?(\d.*)-(\d.*)-(\d.*)_(\d.*)~(\d.*)~(\d.*)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                var regSecond = new Regex(@"\!?(\d.*)-(\d.*)-(\d.*)_(\d.*)~(\d.*)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                var matchesWithSeconds = regFirst.Matches(folderName);
                var matchesWithoutSeconds = regSecond.Matches(folderName);
                // A match counts only if it spans the whole folder name, with an optional "!".
                // Groups.Count includes group 0, so 7 means six parts were found.
                if (matchesWithSeconds.Count == 1 &&
                    matchesWithSeconds[0].Groups.Count == 7 &&
                    matchesWithSeconds[0].Groups[0].Value == folderName)
                    for (var i = 1; i < matchesWithSeconds[0].Groups.Count; i++)
                        retValue[i - 1] = matchesWithSeconds[0].Groups[i].Value;
                else if (matchesWithoutSeconds.Count == 1 &&
                         matchesWithoutSeconds[0].Groups.Count == 6 &&
                         matchesWithoutSeconds[0].Groups[0].Value == folderName)
                {
                    for (var i = 1; i < matchesWithoutSeconds[0].Groups.Count; i++)
                        retValue[i - 1] = matchesWithoutSeconds[0].Groups[i].Value;
                    // A name with no seconds, such as "05-03-2024_14~30", gets "00" as its sixth
                    // part.
                    retValue[retValue.Length - 1] = "00";
                }
                else
                    throw new Exception("Foldername does not contain readable pattern: " + folder);
            }
            catch (Exception)
            {
                throw;
            }

            return retValue;
        }

        /// <summary>
        ///     checks a month has already been made in the month/*-yyyy folder
        /// </summary>
        private bool checkMonthAlreadySaved(string folder, string[] monthFolders)
        {
            // An empty months folder always means the month is not saved yet.
            if (monthFolders.Length == 0) return false;

            // Month and year of the dd-MM-yyyy names are compared, so the same month of another
            // year does not count.
            var m = getDatesFromFolderName(folder);
            foreach (var s in monthFolders)
                if (getDatesFromFolderName(s)[1] == m[1] && getDatesFromFolderName(s)[2] == m[2]) return true;

            return false;
        }

        /// <summary>
        ///     checks if a month already belongs to a year with the help of the foldernames
        /// </summary>
        private bool checkYearAlreadySaved(string folder, string[] yearFolders)
        {
            if (yearFolders.Length == 0) return false;

            // Only the year part is compared. A month folder "15-01-2023_…" counts as saved if any
            // year folder's name has 2023 as its year.
            var y = getDatesFromFolderName(folder)[2];
            foreach (var s in yearFolders)
                if (getDatesFromFolderName(s)[2] == y)
                    return true;

            return false;
        }

        private bool moveWeekToMonth(string weekFolder)
        {
            return false;
        }

        private string toCygwinPath(string path)
        {
            var result = path.Replace("\\", "/");
            if (result.Contains(":"))
            {
                result = result.Replace(":", "");
                result = "/cygdrive/" + result;
            }

            return result;
        }
    }
}
