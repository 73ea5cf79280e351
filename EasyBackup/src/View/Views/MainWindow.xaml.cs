namespace EasyBackup.View.Views
{
    using System.Windows;

    /// <summary>
    /// The main window: the backup jobs, the ongoing backup's progress and the settings.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.InitializeComponent();
        }
    }
}
