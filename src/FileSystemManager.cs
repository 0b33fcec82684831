using System;
using System.Collections.Generic;
using System.IO;

namespace FTP2Web
{
    /// <summary>
    /// Lists folder contents for the file browser
    /// </summary>
    public static class FileSystemManager
    {
        /// <summary>
        /// Gets the items of a folder: the parent directory first, then the subfolders, then the files, by name
        /// </summary>
        public static List<FileSystemItem> GetItems(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            List<FileSystemItem> items = new List<FileSystemItem>();
            items.Add(new FileSystemItem((info.Parent ?? info).FullName, FileSystemType.ParentDirectory));

            DirectoryInfo[] dirs = info.GetDirectories();
            FileInfo[] files = info.GetFiles();
            Array.Sort(dirs, delegate(DirectoryInfo a, DirectoryInfo b) { return String.Compare(a.Name, b.Name, true); });
            Array.Sort(files, delegate(FileInfo a, FileInfo b) { return String.Compare(a.Name, b.Name, true); });

            foreach (DirectoryInfo dir in dirs)
            {
                items.Add(new FileSystemItem(dir.FullName, FileSystemType.Directory));
            }
            foreach (FileInfo file in files)
            {
                items.Add(new FileSystemItem(file.FullName, FileSystemType.File));
            }
            return items;
        }
    }
}
