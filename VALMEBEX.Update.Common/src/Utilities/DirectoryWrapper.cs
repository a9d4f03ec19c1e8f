/*
 * IDirectory implementation that forwards each call to System.IO.Directory and turns the
 * searchSubDirectories flag into a SearchOption.
 */
using System.Collections.Generic;
using System.IO;

namespace VALMEBEX.Update.Common.Utilities
{
    public class DirectoryWrapper : IDirectory
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public IEnumerable<string> GetFiles(string path)
        {
            // Returns only the files directly in path, not those in its sub-folders.
            return Directory.GetFiles(path);
        }

        public IEnumerable<string> GetDirectories(string path, string searchPattern, bool searchSubDirectories)
        {
            // True searches every level below path; false looks only at its direct sub-folders.
            return Directory.GetDirectories(path, searchPattern, searchSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }
}
