// Stand-in for the maker's AbMft file indexer, on System.IO: lists every file below a folder with its size.
using System;
using System.Collections.Generic;
using System.IO;

namespace AbMft.FileSystemScanner
{
    public class FileEntry
    {
        public long RealSize { get; set; }
    }
}

namespace AbMft.AlternativeScanner
{
    using AbMft.FileSystemScanner;

    public class Win32ApiIndexer
    {
        /// <summary>
        /// Every file below the folder; folders that can't be read are skipped.
        /// </summary>
        public IEnumerable<FileEntry> FindAllFilesInInternal(string folder)
        {
            var found = new List<FileEntry>();
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(folder));
            while (pending.Count > 0)
            {
                var directory = pending.Pop();
                try
                {
                    foreach (var file in directory.GetFiles())
                        found.Add(new FileEntry { RealSize = file.Length });
                    foreach (var subdirectory in directory.GetDirectories())
                        pending.Push(subdirectory);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return found;
        }
    }
}
