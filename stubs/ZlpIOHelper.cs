// Replacement for the ZetaLongPaths library (not served by a registry), on System.IO, with only the
// members that RsyncAPI and BackupCommand call.
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    /// <summary>
    /// These wrappers pass paths unchanged to System.IO, so very long paths work only where that
    /// runtime allows them, unlike ZetaLongPaths.
    /// </summary>
    public class ZlpDirectoryInfo
    {
        public ZlpDirectoryInfo(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
    }

    public class ZlpFileInfo
    {
        public ZlpFileInfo(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public void Delete()
        {
            File.Delete(FullName);
        }
    }

    public static class ZlpIOHelper
    {
        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static bool DirectoryExists(string path) => Directory.Exists(path);

        public static void MoveDirectory(string sourcePath, string destinationPath) => Directory.Move(sourcePath, destinationPath);

        public static bool IsDirectoryEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();

        public static void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        public static ZlpDirectoryInfo[] GetDirectories(string path, string pattern) =>
            Directory.GetDirectories(path, pattern).Select(d => new ZlpDirectoryInfo(d)).ToArray();

        public static ZlpFileInfo[] GetFiles(string path, string pattern) =>
            Directory.GetFiles(path, pattern).Select(f => new ZlpFileInfo(f)).ToArray();
    }
}
