/*
 * Contract for taking the last segment of a path, whether a file name or a folder name.
 */
namespace VALMEBEX.Update.Common.Utilities
{
    public interface IPath
    {
        string GetFileName(string path);
    }
}
