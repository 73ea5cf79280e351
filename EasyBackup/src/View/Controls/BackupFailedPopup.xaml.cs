namespace EasyBackup.View.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Popup asking whether to try again to rename the finished backup folder.
    /// </summary>
    public partial class BackupFailedPopup : UserControl
    {
        public BackupFailedPopup()
        {
            this.InitializeComponent();
        }
    }
}
