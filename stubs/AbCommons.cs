// Stand-in for the maker's AbCommons library: the GUI-thread and drive helpers that BackupCommand calls.
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace AbCommons.Helper
{
    public static class ViewHelper
    {
        /// <summary>
        /// Runs the action on the application's UI thread and waits for it.
        /// </summary>
        public static void ExecuteOnGuiThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }
    }

    public static class Win32Helper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable,
            out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

        /// <summary>
        /// Free bytes available to the user on the drive that holds the path; false when they can't be read.
        /// </summary>
        public static bool DriveFreeBytes(string path, out ulong freeBytes)
        {
            if (!path.EndsWith("\\")) path += "\\";
            return GetDiskFreeSpaceEx(path, out freeBytes, out _, out _);
        }
    }
}
