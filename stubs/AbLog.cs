// Stand-in for the maker's AbLog library: the logger interface that RsyncAPI and BackupCommand call,
// and a logger that writes timestamped lines to a file.
using System;
using System.IO;

namespace AbLog.Commons.Interfaces
{
    public interface IAbLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception);
    }
}

namespace AbLog
{
    using AbLog.Commons.Interfaces;

    /// <summary>
    /// Appends one line per message to a log file; safe to call from several threads.
    /// </summary>
    public class FileLog : IAbLog
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public FileLog(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);

        private void Write(string level, string message)
        {
            lock (_lock)
                File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
        }
    }
}
