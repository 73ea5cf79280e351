using AbCommons.Helper;
using AbGui.Controls.Dialogs.AbMessageBox;
using EasyBackup.View.Controls;
using EasyBackup.ViewModel.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Threading;
using UsbEject;

namespace EasyBackup.ViewModel.ViewModels
{
    /// <summary>
    ///     The main window's model: the backup jobs, the ongoing backup, the schedule, the reminder and the
    ///     watch for USB drives. Made on the UI thread, which its timers use.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        private static MainViewModel _instance;

        /// <summary>
        ///     the next date each job was last started for, so that a due job starts once per date
        /// </summary>
        private readonly Dictionary<int, DateTime> _startedFor = new Dictionary<int, DateTime>();

        private List<string> _knownUsbDrives;
        private bool _ongoingBackup;
        private bool _ongoingIsManual;
        private DispatcherTimer _reminderTimer;

        private MainViewModel()
        {
            BackupJobs = new BackupJobsViewModel(App.Settings);
            OngoingModel = new OngoingBackupViewModel();
            var scheduleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            scheduleTimer.Tick += (s, e) => UpdateBackupTimers();
            scheduleTimer.Start();
            // Drives present at the start are not backed up; only a drive that is plugged in later is.
            _knownUsbDrives = UsbDrives();
            var usbTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            usbTimer.Tick += (s, e) => WatchUsbDrives();
            usbTimer.Start();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public BackupJobsViewModel BackupJobs { get; }

        public OngoingBackupViewModel OngoingModel { get; }

        public bool OngoingBackup
        {
            get => _ongoingBackup;
            set { _ongoingBackup = value; OnPropertyChanged(nameof(OngoingBackup)); }
        }

        public bool OngoingIsManual
        {
            get => _ongoingIsManual;
            set { _ongoingIsManual = value; OnPropertyChanged(nameof(OngoingIsManual)); }
        }

        public static MainViewModel getInstance()
        {
            return _instance ?? (_instance = new MainViewModel());
        }

        /// <summary>
        ///     runs each scheduled job whose next date has come and shows the jobs' new dates
        /// </summary>
        public void UpdateBackupTimers()
        {
            ViewHelper.ExecuteOnGuiThread(() =>
            {
                foreach (var command in BackupJobs.Commands)
                {
                    var id = command.Settings.BackupID;
                    if (command.Settings.BackupPeriod == Period.manual ||
                        !BackupJobs.NextBackups.TryGetValue(id, out var next) || next > DateTime.Now ||
                        _startedFor.TryGetValue(id, out var started) && started == next)
                        continue;
                    _startedFor[id] = next;
                    if (command.CanExecute(null)) command.Execute(null);
                }
                CollectionViewSource.GetDefaultView(BackupJobs.Commands).Refresh();
            });
        }

        /// <summary>
        ///     shows the reminder popup when App.Settings.NextReminder comes
        /// </summary>
        public void UpdateReminderTimer()
        {
            ViewHelper.ExecuteOnGuiThread(() =>
            {
                _reminderTimer?.Stop();
                var wait = App.Settings.NextReminder - DateTime.Now;
                _reminderTimer = new DispatcherTimer { Interval = wait > TimeSpan.Zero ? wait : TimeSpan.Zero };
                _reminderTimer.Tick += (s, e) =>
                {
                    ((DispatcherTimer)s).Stop();
                    AbMessageBox.ShowInternal(new ReminderPopup());
                };
                _reminderTimer.Start();
            });
        }

        /// <summary>
        ///     a USB drive that appears becomes the DEFAULT job's target, and the job runs
        /// </summary>
        private void WatchUsbDrives()
        {
            var drives = UsbDrives();
            var plugged = drives.Except(_knownUsbDrives).FirstOrDefault();
            _knownUsbDrives = drives;
            var job = BackupJobs.Commands.FirstOrDefault(c =>
                c.Settings.Type == BackupCommandSettings.BackupType.DEFAULT);
            if (plugged == null || job == null || OngoingBackup) return;
            job.Settings.Drive = plugged + "\\";
            job.RaiseCanExecuteChanged();
            job.Execute(null);
        }

        private static List<string> UsbDrives()
        {
            return new VolumeDeviceClass().Devices.Where(d => d.IsUsb && d.LogicalDrive.Length > 0)
                .Select(d => d.LogicalDrive).ToList();
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
