// Plain stand-in for the cygwin rsync.exe that RsyncAPI starts from Assets\Rsync\bin\. It takes the
// arguments that RsyncAPI.copyFiles builds (-rtvR ... [--link-dest=...] "<source>" "<target>", cygwin
// paths, "/./" marking where the recreated relative path starts), copies every file below the source
// with its times, prints each copied directory (ending in "/") and file, prints files it can't open on
// stderr in rsync's form, and ends with rsync's summary line. No delta transfer and no hard links.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Rsync
{
    public static class Program
    {
        private static long _totalSize;
        private static long _copiedSize;
        private static int _exitCode;

        public static int Main(string[] args)
        {
            var paths = args.Where(a => !a.StartsWith("-")).ToArray();
            if (paths.Length < 2)
            {
                Console.Error.WriteLine("rsync: a source and a target are needed");
                return 1;
            }
            var source = paths[paths.Length - 2];
            var target = ToWindowsPath(paths[paths.Length - 1]);
            var marker = source.IndexOf("/./", StringComparison.Ordinal);
            var relative = source.Substring(marker < 0 ? 0 : marker + 3).Trim('/');
            var sourceFolder = ToWindowsPath((marker < 0 ? "" : source.Substring(0, marker)) + "/" + relative);

            // With -R the folders leading to the source are recreated and listed too.
            var parts = relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 1; i < parts.Length; i++)
                Console.WriteLine(string.Join("/", parts.Take(i)) + "/");
            CopyFolder(sourceFolder, target, relative);

            var speedup = _copiedSize == 0 ? 0.0 : (double)_totalSize / _copiedSize;
            Console.WriteLine("total size is " + _totalSize + "  speedup is " + speedup.ToString("0.00", CultureInfo.InvariantCulture));
            return _exitCode;
        }

        private static void CopyFolder(string sourceFolder, string target, string relative)
        {
            var targetFolder = Path.Combine(target, relative.Replace('/', '\\'));
            string[] files, folders;
            try
            {
                files = Directory.GetFiles(sourceFolder);
                folders = Directory.GetDirectories(sourceFolder);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                ReportError("opendir \"" + ToCygwinPath(sourceFolder) + "\" failed");
                return;
            }
            Directory.CreateDirectory(targetFolder);
            Console.WriteLine(relative + "/");
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                try
                {
                    var size = new FileInfo(file).Length;
                    _totalSize += size;
                    var copy = Path.Combine(targetFolder, name);
                    File.Copy(file, copy, true);
                    File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(file));
                    _copiedSize += size;
                    Console.WriteLine(relative + "/" + name);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    ReportError("send_files failed to open \"" + ToCygwinPath(file) + "\"");
                }
            }
            foreach (var folder in folders)
                CopyFolder(folder, target, relative + "/" + Path.GetFileName(folder));
            Directory.SetLastWriteTimeUtc(targetFolder, Directory.GetLastWriteTimeUtc(sourceFolder));
        }

        private static void ReportError(string message)
        {
            Console.Error.WriteLine("rsync: " + message + ": Permission denied (13)");
            // rsync's exit code for a partial transfer.
            _exitCode = 23;
        }

        private static string ToWindowsPath(string path)
        {
            if (path.StartsWith("/cygdrive/"))
                path = path.Remove(0, 10).Insert(1, ":");
            return path.Replace('/', '\\');
        }

        private static string ToCygwinPath(string path)
        {
            return "/cygdrive/" + path.Replace(":", "").Replace('\\', '/');
        }
    }
}
