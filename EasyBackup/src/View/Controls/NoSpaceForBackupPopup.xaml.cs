namespace EasyBackup.View.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Popup shown when the target has too little free space for the backup.
    /// </summary>
    public partial class NoSpaceForBackupPopup : UserControl
    {
        public NoSpaceForBackupPopup()
        {
            this.InitializeComponent();
        }
    }
}
