/*
 * Extends the common IDirectoryUtility contract with one boolean-returning method taking a
 * directory and files to exclude.
 */
using VALMEBEX.Update.Common.Utilities;

namespace VALMEBEX.Update.Shared.Utilities
{
    public interface IDirectoryUtility : Common.Utilities.IDirectoryUtility
    {
        bool TruncateDirectoryDeleteEmptyDirectories(string directory, params string[] excludeFiles);
    }
}
