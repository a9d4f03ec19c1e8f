/*
 * IPath implementation that forwards to Path.GetFileName, which returns the part after the last
 * separator.
 */
using System.IO;

namespace VALMEBEX.Update.Common.Utilities
{
    public class PathWrapper : IPath
    {
        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }
    }
}
