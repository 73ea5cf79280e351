/*
 * Backs up a list of folders by running a bundled rsync.exe once per folder, each into a subfolder
 * of the target named after the source drive letter, and reports progress through events.
 * copyFiles, or copyFilesToNetworkDrive after it maps a share to a free drive letter, turns
 * Windows paths into /cygdrive form and calls Call for each folder in turn. Call reports rsync's
 * output lines as FileCopied events, sends other error lines to RsyncError, and collects files
 * that rsync reported busy or denied. After the last folder's run, those files are copied from a
 * Volume Shadow Copy snapshot, the mapped drive is released and ProcessFinished fires. The run's
 * state lives in fields shared by copyFiles, Call, DoShadowCopy and AbortSync, and copyFiles
 * resets them at its start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AbLog.Commons.Interfaces;
using VssSample;
using Microsoft.Win32;
using ZetaLongPaths;

namespace RenvaTia
{
    /// <summary>
    /// Carries one text message for FileCopied and RsyncError; FileCopied also uses it for status
    /// text such as the shadow-copy notice.
    /// </summary>
    public class RsyncEventArgs : EventArgs
    {
        private readonly string _message;

        public RsyncEventArgs(string message)
        {
            _message = message;
        }

        public string RSyncMessage
        {
            get { return _message; }
        }
    }

   /// <summary>
   /// The copy methods block until each folder's rsync has exited, so AbortSync can only stop a run
   /// when called from another thread.
   /// </summary>
   public  class RsyncAPI
    {
        /// <summary>
        /// Counts Call invocations finished in this run; reaching _maxCount marks the last folder.
        /// </summary>
        private int _counter;
        private int _maxCount;
        /// <summary>
        /// Set by AbortSync and checked by the copyFiles loop before each folder.
        /// </summary>
        private bool syncStopped;

        /// <summary>
        /// Each rsync process is added here before it starts, so AbortSync can kill it.
        /// </summary>
        private List<Process> processList;
        private IAbLog  _log;

        public event EventHandler<RsyncEventArgs> FileCopied;
        public event EventHandler ProcessFinished;
        public event EventHandler<RsyncEventArgs> RsyncError;
        /// <summary>
        /// Target in /cygdrive form plus the latest folder's drive letter, e.g.
        /// "/cygdrive/E/Backup/C"; its parent is used as the target root for shadow copies.
        /// </summary>
        private string _targetLocation;
        /// <summary>
        /// Its first three characters, e.g. "C:\", prefix the paths in FileCopied messages.
        /// </summary>
        private string _currentFolder;
        private List<string> _backupFolders;
        /// <summary>
        /// OutlookOST registry value saved by RemoveOSTRegistryKey and written back by
        /// AddOSTRegistryKey.
        /// </summary>
        private object _OSTKeyContent;
        /// <summary>
        /// Paths, as rsync printed them, of files it could not read, without duplicates; they are
        /// retried from a shadow copy after the last folder.
        /// </summary>
        private List<string> _busyFiles;

        /// <summary>
        /// True while a drive letter mapped by copyFilesToNetworkDrive, held in _newMount as "X:",
        /// still has to be released.
        /// </summary>
        private bool _unMountNecessary;
       private string _newMount;

        public RsyncAPI(IAbLog log)
        {
            this._log = log;
        }

        /// <summary>
        /// Each existing folder goes into targetLocation\&lt;drive letter&gt;, one rsync run at a
        /// time. A non-empty linkLocation is passed as --link-dest for the same drive subfolder, so
        /// rsync hard-links unchanged files to that earlier backup.
        /// </summary>
        public void copyFiles(List<string> folders, string targetLocation, string linkLocation = "", int timeout = 3000)
        {
            _counter = 0;
            syncStopped = false;
            _backupFolders = folders;
            // Only folders that exist run rsync, so only they count towards the finish.
            _maxCount = folders.Count(Directory.Exists);
            processList = new List<Process>();
            _busyFiles = new List<string>();
            foreach (var folder in folders)
            {
                // An abort stops the loop before the next folder starts. The flag is reset here and
                // at the start of each run, so that a later run can start normally.
                if (syncStopped)
                {
                    syncStopped = false;
                    return;
                }
                _currentFolder = folder;
                if (Directory.Exists(folder))
                {
                    string backupPath = toCygwinPath(folder) + "/";
                    // For rsync's -R option, "/." marks where the kept relative path starts:
                    // "C:\Users\a" becomes "/cygdrive/C/./Users/a//" and lands as Users/a under
                    // the drive subfolder. Index 11 is the length of "/cygdrive/C", so it assumes
                    // one drive letter.
                    backupPath = backupPath.Insert(11, "/.") + "/";
                    // The first character is taken as the drive letter, so each folder must be a
                    // path like "C:\...".
                    string drive = folder.Substring(0,1);
                    if(!Directory.Exists(targetLocation+"\\"+drive))
                        ZlpIOHelper.CreateDirectory(targetLocation + "\\" + drive);
                    _targetLocation = toCygwinPath(targetLocation) +"/"+ drive;

                    var exeLocation = AppDomain.CurrentDomain.BaseDirectory;
                    // -r recurses, -t keeps times, -v lists each file (which the output handler
                    // relies on), -R keeps relative paths; --modify-window=2 treats times within
                    // two seconds as equal, and permissions, owner and group are not copied.
                    var arguments = " -rtvR --modify-window=2 --no-perms --no-owner --no-group";
                    if (linkLocation != null && linkLocation != "")
                    {
                        string linkPath = toCygwinPath(linkLocation);
                        arguments += " --link-dest=\"" + linkPath +"/"+ drive + "\"";
                    }
                    arguments += " \"" + backupPath + "\" \"" + _targetLocation + "\"";
                    _log?.Info("Rsync command =" + arguments);
                    // Call returns only after this rsync has exited.
                    Call(arguments, timeout, exeLocation);
                }
            }
        }

        public void copyFilesToNetworkDrive(List<string> folders, string targetLocation, string linkLocation = "", int timeout = 3000)
        {
            // The share is mapped first and copyFiles works on the new letter; the flag makes Call
            // or AbortSync release it.
            _newMount = MountDrive(targetLocation);
            _unMountNecessary = true;
            copyFiles(folders,_newMount, linkLocation, timeout);
        }

        private string MountDrive(string target)
        {
            // Takes the first letter from D to Z not already used as a drive root; First throws
            // InvalidOperationException when all are taken.
            var driveLetter = "DEFGHIJKLMNOPQRSTUVWXYZ".Except(DriveInfo.GetDrives().Select(d => d.Name.First())).First();
            DoProcess("net", "use " + driveLetter + ": \"" + target + "\"");
            return driveLetter + ":";
        }

        private void UnmountDrive()
        {
            DoProcess("net", "use /D /y " + _newMount);
            _unMountNecessary = false;
        }

        /// <summary>
        /// Runs a command without a window, waits for it and discards its output; the exit code is
        /// not checked.
        /// </summary>
        private void DoProcess(string cmd, string argv)
        {
            var process = new Process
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
            process.Start();
            process.WaitForExit();
            process.StandardOutput.ReadToEnd();
            process.Dispose();
        }

        public void AbortSync()
        {
            // Killing from a copy of the list lets it be cleared afterwards;
            // InvalidOperationException, raised for a process that was never started, is ignored.
            // syncStopped is only set when processes were tracked.
            if (processList != null && processList.Count > 0)
            {
                foreach (Process process in processList.ToList())
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                processList.Clear();
                syncStopped = true;
            }

            // A mapped drive is released on abort even when no rsync was running.
            if (_unMountNecessary)
                UnmountDrive();
        }

        /// <summary>
        /// Starts rsync.exe from workingDirectory\Assets\Rsync\bin and blocks until it exits. Blank
        /// arguments raise ArgumentNullException, which the outer catch logs and rethrows.
        /// </summary>
        protected virtual void Call(string additionalArguments, int timeout, string workingDirectory = "", bool useShadowcopy = true)
        {

            try
            {
                if (string.IsNullOrWhiteSpace(additionalArguments))
                {
                    throw new ArgumentNullException("additionalArguments");
                }

                using (var outputWaitHandle = new AutoResetEvent(false))
                using (var errorWaitHandle = new AutoResetEvent(false))
                {
                    var process = new Process();
                    // Added before Start so that an abort can find the process as soon as it runs.
                    processList.Add(process);

                    var processStartInfo = new ProcessStartInfo(Path.Combine(workingDirectory, @"Assets\Rsync\bin\rsync.exe"), additionalArguments)
                    {
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        Verb = "runas"
                    };
                    process.StartInfo.WorkingDirectory = workingDirectory;
                    process.StartInfo = processStartInfo;
                    // Matches a line ending in any character, a dot and letters, digits or
                    // hyphens, i.e. a name with an extension such as "a/report.pdf".
                    var rgx= new Regex(@".\x2E[a-z-A-Z-0-9]*$");
                    // Matches rsync's closing line "total size is N  speedup is M"; commas are
                    // turned into dots before matching, so numbers like "1,234,567" still match.
                    var endRgx = new Regex(@"total size is ([0-9]*[\x2E]*)*\s*speedup is ([0-9]*[\x2E]*)*$");
                    // Set only when the summary line appears; without it the finish steps below
                    // are skipped.
                    bool done = false;
                    try
                    {
                        process.OutputDataReceived += (sender, e) =>
                        {
                            // Null data marks the end of the stream and releases the wait below.
                            if (e.Data == null)
                            {
                                outputWaitHandle.Set();
                            }
                            else
                            {
                                // Lines ending in "/" are folders and lines with an extension are
                                // files; both are reported, names without an extension are not.
                                // With _currentFolder "C:\Users" and line "Users/a/x.txt" the
                                // message is "Copied: C:\Users\a\x.txt".
                                if (e.Data.EndsWith(@"/") || (rgx.IsMatch(e.Data.Replace(",",".")) && !endRgx.IsMatch(e.Data.Replace(",","."))))
                                {
                                    string filepath = e.Data.Replace("/", "\\");
                                    FileCopied?.Invoke(this, new RsyncEventArgs("Copied: "+_currentFolder.Substring(0,3) + filepath));
                                }
                                else if (endRgx.IsMatch(e.Data.Replace(",", ".")))
                                {
                                    done = true;
                                }
                            }
                        };
                        process.ErrorDataReceived += (sender, e) =>
                        {
                            if (e.Data == null)
                            {
                                errorWaitHandle.Set();
                            }
                            else
                            {
                                // The file path is taken from between the first pair of double
                                // quotes; only these two messages are collected, all other lines
                                // go to RsyncError.
                                if (e.Data.Contains("Device or resource busy")|| e.Data.Contains("Permission denied"))
                                {
                                string busyFile = e.Data.Split('"')[1];
                                    if (!_busyFiles.Contains(busyFile))
                                    {
                                        _busyFiles.Add(busyFile);
                                        _log?.Info("Could not copy "+ busyFile + " (file busy)");
                                    }
                            }
                            else
                            {
                                    RsyncError?.Invoke(this, new RsyncEventArgs(e.Data));

                                }
                            }
                        };

                        process.Start();
                    // PriorityClass can only be set on a started process, so it follows Start.
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        process.WaitForExit();

                    }
                    catch (Exception ex)
                    {
                        _log?.Error("Could not run rsync", ex);
                        RsyncError?.Invoke(this, new RsyncEventArgs(ex.Message));
                    }
                    finally
                    {
                        // The shadow-copy pass, unmount and ProcessFinished run only after the
                        // last folder's rsync, because _counter has to reach the folder count.
                        // They also need rsync's summary line to have been seen. Missing folders
                        // never call this method and are not in the count.
                        if (++_counter == _maxCount && done)
                        {
                            // A busy path "/cygdrive/C/Users/a/b.pst" becomes "C:\Users\a\b.pst".
                            // The destination is the parent of the last drive subfolder plus each
                            // file's drive letter, e.g. "/cygdrive/E/Backup/C" gives "E:\Backup"
                            // and then "E:\Backup\C".
                            if (_busyFiles.Count > 0 && useShadowcopy)
                            {
                                List<string> toCopy = new List<string>();
                                foreach (string filepath in _busyFiles)
                                {
                                    toCopy.Add(toWindowsPath(filepath));
                                }
                                // Each source drive's files go to that drive's subfolder of the target.
                                foreach (var driveFiles in toCopy.GroupBy(f => f.Substring(0, 1)))
                                    DoShadowCopy(driveFiles.ToList(), Path.Combine(Path.GetDirectoryName(toWindowsPath(_targetLocation)), driveFiles.Key));
                            }
                            processList.Clear();
                            if (_unMountNecessary)
                                UnmountDrive();
                            ProcessFinished?.Invoke(this, new EventArgs());
                        }
                    // Each end-of-stream signal is awaited for at most timeout milliseconds, so
                    // pending output lines are handled before Call returns.
                    outputWaitHandle.WaitOne(timeout);
                        errorWaitHandle.WaitOne(timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown, so the failure ends copyFiles for the caller.
                _log.Error("Could not complete backup", ex);
                throw;
            }
        }

        private void RemoveOSTRegistryKey()
        {
            // If the key is absent, nothing is saved or deleted.
            RegistryKey OSTkey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\BackupRestore\FilesNotToSnapshot", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (OSTkey != null)
            {
                _OSTKeyContent = OSTkey.GetValue("OutlookOST");

                if (_OSTKeyContent != null)
                {
                    OSTkey.DeleteValue("OutlookOST");
                }
                OSTkey.Close();

            }

 
        }

        /// <summary>
        /// The value is written back only if RemoveOSTRegistryKey found one.
        /// </summary>
        private void AddOSTRegistryKey()
        {
            RegistryKey OSTkey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\BackupRestore\FilesNotToSnapshot", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (OSTkey != null)
            {
                if (_OSTKeyContent != null)
                {
                    OSTkey.SetValue("OutlookOST", _OSTKeyContent);
                }
                OSTkey.Close();

            }


        }

        /// <summary>
        /// Copies files from a Volume Shadow Copy snapshot into destination, with one snapshot per
        /// volume, and announces the step through FileCopied. A failure on one file is logged and
        /// the next file is tried.
        /// </summary>
        public void DoShadowCopy(List<string> files, string destination)
        {
            FileCopied?.Invoke(this, new RsyncEventArgs("Processing Shadow Copies."));
            // The OutlookOST value is taken out of FilesNotToSnapshot so that those files are
            // captured in the snapshot. The value is restored at the end, also when a step fails.
            RemoveOSTRegistryKey();
            try
            {
                Dictionary<string, List<string>> filesAndDevices = new Dictionary<string, List<string>>();
                foreach (var file in files)
                {
                    // Files are grouped by root, such as "C:\", because each snapshot is set up
                    // for one volume.
                    string device = Path.GetPathRoot(file);
                    if (filesAndDevices.ContainsKey(device))
                    {
                        filesAndDevices[device].Add(file);
                    }
                    else
                    {
                        filesAndDevices.Add(device, new List<string> { file });
                    }
                }
                foreach (var kvp in filesAndDevices)
                {
                
                    var volume = kvp.Key;
                    var toShadowCopy = kvp.Value;
                    VssBackup backup = new VssBackup();
                    backup.Setup(volume);
                    _log?.Info("Created shadow copy volume for device " + volume);
                    foreach (string file in toShadowCopy)
                    {
                        string snapshotPath = backup.GetSnapshotPath(file);
                        string subpath = Path.GetDirectoryName(file);
                        // By default only the parent folder name and file name are kept:
                        // "C:\Users\a\b.pst" gives "\a\b.pst".
                        subpath = subpath.Substring(subpath.LastIndexOf("\\")) + "\\" + Path.GetFileName(file);
                        foreach (string folder in _backupFolders)
                        {
                            // A file inside a backup folder keeps its whole path without the
                            // drive, "\Users\a\b.pst", which matches the layout rsync's -R option
                            // produced.
                            if (file.StartsWith(folder))
                                subpath = file.Substring(2);
                        }

                        try
                        {
                            Alphaleonis.Win32.Filesystem.File.Copy(snapshotPath, destination + "\\" + subpath);
                            // A file named "~<name>.tmp" next to the copied file is deleted if it
                            // exists.
                            string tempFilePath = destination + subpath.Substring(0, subpath.LastIndexOf("\\")) + "\\~" + Path.GetFileName(file) + ".tmp";
                            if (Alphaleonis.Win32.Filesystem.File.Exists(tempFilePath))
                            {
                                Alphaleonis.Win32.Filesystem.File.Delete(tempFilePath);
                            }
                            _log?.Info("Performing shadowcopy for " + file);
                        }
                        catch (Exception ex)
                        {
                            _log?.Info("VSS error on " + file + " : " + ex.Message);
                        }
                    }
                }
            }
            finally
            {
                AddOSTRegistryKey();
            }
        }

        private string toWindowsPath(string path)
        {
            // Drops the ten characters of "/cygdrive/" and adds a colon after the drive letter:
            // "/cygdrive/C/Users/a" becomes "C:\Users\a". Input has to start with that prefix.
            return path.Remove(0, 10).Replace("/", "\\").Insert(1, ":");
        }

        private string toCygwinPath(string path)
        {
            // "C:\Users\a" becomes "/cygdrive/C/Users/a"; each colon is removed, and a path
            // without a colon only has its backslashes turned into slashes.
            string newPath = path.Replace("\\", "/");
            if (newPath.Contains(":"))
            {
                newPath = newPath.Replace(":", "");
                newPath = "/cygdrive/" + newPath;
            }
            return newPath;
        }
    }
}
