using EasyBackup.ViewModel.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace EasyBackup
{
    /// <summary>
    ///     The program's settings: the backup jobs, their next dates and the last backup, kept in one file
    ///     under the user's application data folder.
    /// </summary>
    public class AppSettings
    {
        public static readonly string Folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyBackup");

        private static readonly string FilePath = Path.Combine(Folder, "Settings.xml");

        private static readonly object saveLock = new object();

        public DateTime LastBackup { get; set; }
        public DateTime NextReminder { get; set; }
        public List<BackupCommandSettings> Jobs { get; set; }

        /// <summary>
        ///     next date of each scheduled job by BackupID
        /// </summary>
        public Dictionary<int, DateTime> NextBackups { get; set; }

        public static AppSettings Load()
        {
            if (File.Exists(FilePath))
                using (var stream = File.OpenRead(FilePath))
                    return (AppSettings)new DataContractSerializer(typeof(AppSettings)).ReadObject(stream);

            // First start: one job that backs up the personal folders onto the next USB drive plugged in.
            var defaultJob = new BackupCommandSettings
            {
                BackupID = 1,
                Type = BackupCommandSettings.BackupType.DEFAULT,
                UseDocuments = true,
                UseMusic = true,
                UseVideos = true,
                UseImages = true,
                EjectDriveAfterFinish = true
            };
            return new AppSettings
            {
                Jobs = new List<BackupCommandSettings> { defaultJob },
                NextBackups = new Dictionary<int, DateTime>(),
                NextReminder = DateTime.Now.AddDays(7)
            };
        }

        public void Save()
        {
            // Jobs that finish at the same time save from their own threads.
            lock (saveLock)
            {
                Directory.CreateDirectory(Folder);
                using (var stream = File.Create(FilePath))
                    new DataContractSerializer(typeof(AppSettings)).WriteObject(stream, this);
            }
        }
    }
}
