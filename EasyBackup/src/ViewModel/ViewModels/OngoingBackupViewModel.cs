/*
 * Tracks one backup run at a time for the progress display. setCurrentBackup detaches the previous
 * command, zeroes the counters and subscribes to the job's RsyncAPI FileCopied event and the
 * command's BackupFinished event. Each copied file adds one to Count and shows its message as
 * CurrentFile. BackupFinished unsubscribes both handlers and clears MainViewModel's OngoingBackup
 * flag.
 */
using EasyBackup.ViewModel.Commands;
using RenvaTia;
using System;
using System.ComponentModel;

namespace EasyBackup.ViewModel.ViewModels
{
    /// <summary>
    ///     Progress of the ongoing backup: its target, the files copied so far and the total.
    /// </summary>
    public class OngoingBackupViewModel : INotifyPropertyChanged
    {
        private BackupCommand _command;
        private int _count;
        private string _currentFile;
        private int _maxCount;
        private string _target;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Target
        {
            get => _target;
            private set { _target = value; OnPropertyChanged(nameof(Target)); }
        }

        public int Count
        {
            get => _count;
            private set { _count = value; OnPropertyChanged(nameof(Count)); }
        }

        public int MaxCount
        {
            get => _maxCount;
            set { _maxCount = value; OnPropertyChanged(nameof(MaxCount)); }
        }

        public string CurrentFile
        {
            get => _currentFile;
            private set { _currentFile = value; OnPropertyChanged(nameof(CurrentFile)); }
        }

        /// <summary>
        ///     starts a new count for the command's run; MaxCount back to 0 lets the command count the files again
        /// </summary>
        public void setCurrentBackup(string target, bool isManual, BackupCommand command)
        {
            // The RsyncAPI lives on with its job, so a handler left attached would count each file
            // twice when that job runs again.
            if (_command != null) Detach(_command);
            _command = command;
            Target = target;
            Count = 0;
            MaxCount = 0;
            CurrentFile = "";
            command.Settings.RsyncApi.FileCopied += HandleFileCopied;
            command.BackupFinished += HandleBackupFinished;
        }

        private void HandleFileCopied(object sender, RsyncEventArgs e)
        {
            Count++;
            CurrentFile = e.RSyncMessage;
        }

        private void HandleBackupFinished(object sender, EventArgs e)
        {
            // The sender is cast to BackupCommand, so BackupFinished must be raised with the
            // command itself as sender.
            Detach((BackupCommand)sender);
            _command = null;
            // getInstance creates the singleton from App.Settings if it does not exist yet, so
            // this works even before the window has asked for it.
            MainViewModel.getInstance().OngoingBackup = false;
        }

        private void Detach(BackupCommand command)
        {
            command.Settings.RsyncApi.FileCopied -= HandleFileCopied;
            command.BackupFinished -= HandleBackupFinished;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
