/*
 * Contract for deleting one file by path; FileWrapper forwards it to File.Delete.
 */
namespace VALMEBEX.Update.Common.Utilities
{
    public interface IFile
    {
        void Delete(string path);
    }
}
