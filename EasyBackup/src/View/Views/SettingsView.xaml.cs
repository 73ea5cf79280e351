namespace EasyBackup.View.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SettingsView.xaml.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// The actual View can live here, more code can be added.
        /// But, only actions which are related to the view itself are allowed here.
        /// No code should be added, which references the view-model or models.
        /// </summary>
        public SettingsView()
        {
            // InitializeComponent loads the markup from SettingsView.xaml; without this call the
            // control is created with no content, so it must run first.
            this.InitializeComponent();
        }
    }
}
