using AbDefault;
using RenvaTia;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EasyBackup.ViewModel.Commands
{
    public enum Period
    {
        manual,
        dayly,
        weekly,
        monthly
    }

    /// <summary>
    ///     The saved settings of one backup job.
    /// </summary>
    public class BackupCommandSettings
    {
        /// <summary>
        ///     0 is none of the types: BackupCommand treats an unset type apart from DEFAULT.
        /// </summary>
        public enum BackupType
        {
            DEFAULT = 1,
            LOCAL,
            NETWORK
        }

        private RsyncAPI _rsyncApi;

        public int BackupID { get; set; }
        public BackupType Type { get; set; }
        public Period BackupPeriod { get; set; }

        /// <summary>
        ///     the target, such as E:\ for a USB drive
        /// </summary>
        public string Drive { get; set; } = "";

        public bool UseDocuments { get; set; }
        public bool UseMusic { get; set; }
        public bool UseVideos { get; set; }
        public bool UseImages { get; set; }
        public List<string> BackupFolders { get; set; } = new List<string>();
        public int BackupHour { get; set; }
        public int BackupMinute { get; set; }
        public bool EjectDriveAfterFinish { get; set; }

        /// <summary>
        ///     one RsyncAPI per job, kept for all its runs; not saved
        /// </summary>
        [IgnoreDataMember]
        public RsyncAPI RsyncApi => _rsyncApi ?? (_rsyncApi = new RsyncAPI(AbstractApplication.Log));
    }
}
