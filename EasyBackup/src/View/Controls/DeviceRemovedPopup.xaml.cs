namespace EasyBackup.View.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Popup shown when the target drive is not ready.
    /// </summary>
    public partial class DeviceRemovedPopup : UserControl
    {
        public DeviceRemovedPopup()
        {
            this.InitializeComponent();
        }
    }
}
