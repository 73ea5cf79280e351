using AbDefault;
using AbLog;
using EasyBackup.ViewModel.ViewModels;
using System.IO;
using System.Windows;

namespace EasyBackup
{
    /// <summary>
    ///     The program's start: sets up the log, loads the settings and opens the main window.
    /// </summary>
    public partial class App : AbstractApplication
    {
        public static AppSettings Settings { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The log comes first, because each job's RsyncAPI is made with it.
            Log = new FileLog(Path.Combine(AppSettings.Folder, "EasyBackup.log"));
            Settings = AppSettings.Load();
            var model = MainViewModel.getInstance();
            MainWindow = new View.Views.MainWindow { DataContext = model };
            MainWindow.Show();
            model.UpdateBackupTimers();
            model.UpdateReminderTimer();
        }
    }
}
