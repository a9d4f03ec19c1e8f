/*
 * Contract for the folder operations callers need: existence, top-level files, folder search and
 * delete; DirectoryWrapper forwards each of them to System.IO.Directory.
 */
using System.Collections.Generic;

namespace VALMEBEX.Update.Common.Utilities
{
    public interface IDirectory
    {
        bool Exists(string path);

        IEnumerable<string> GetFiles(string path);

        IEnumerable<string> GetDirectories(string path, string searchPattern, bool searchSubDirectories);

        void Delete(string path, bool recursive);
    }
}
