namespace EasyBackup.View.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Popup reminding the user to make a backup.
    /// </summary>
    public partial class ReminderPopup : UserControl
    {
        public ReminderPopup()
        {
            this.InitializeComponent();
        }
    }
}
