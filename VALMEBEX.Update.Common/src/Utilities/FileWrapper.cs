/*
 * IFile implementation that forwards Delete directly to System.IO.File.Delete.
 */
using System.IO;

namespace VALMEBEX.Update.Common.Utilities
{
    public class FileWrapper : IFile
    {
        public void Delete(string path)
        {
            File.Delete(path);
        }
    }
}
