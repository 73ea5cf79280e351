using System.Windows;

namespace EasyBackup.Helper
{
    public static class Language
    {
        /// <summary>
        ///     the string resource of the key, looked up on the UI thread so that worker threads can call it
        /// </summary>
        public static string GetTranslation(string key)
        {
            return Application.Current.Dispatcher.Invoke(() => Application.Current.TryFindResource(key) as string);
        }
    }
}
