using EasyBackup.ViewModel.Commands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EasyBackup.ViewModel.ViewModels
{
    /// <summary>
    ///     The backup jobs shown in the main window, one command each, and their next dates.
    /// </summary>
    public class BackupJobsViewModel
    {
        public BackupJobsViewModel(AppSettings settings)
        {
            Commands = settings.Jobs.Select(job => new BackupCommand { Settings = job }).ToList();
            NextBackups = settings.NextBackups;
        }

        public List<BackupCommand> Commands { get; }

        /// <summary>
        ///     next date of each scheduled job by BackupID; the same dictionary is saved with App.Settings
        /// </summary>
        public Dictionary<int, DateTime> NextBackups { get; }
    }
}
