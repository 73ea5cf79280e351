namespace EasyBackup.View.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Popup shown when a backup job has no folder selected.
    /// </summary>
    public partial class EmptyBackupPopup : UserControl
    {
        public EmptyBackupPopup()
        {
            this.InitializeComponent();
        }
    }
}
