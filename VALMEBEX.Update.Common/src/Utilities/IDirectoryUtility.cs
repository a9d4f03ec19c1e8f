/*
 * Contract for the update-folder work that DirectoryUtility does: finding versioned folders named
 * base name plus version, removing old ones or all of them, emptying, copying and probing folders,
 * and granting or denying rights to the Everyone group.
 */
using System.Collections.Generic;
using VALMEBEX.Update.Common.DataObjects;

namespace VALMEBEX.Update.Common.Utilities
{
    public interface IDirectoryUtility
    {
        /// <summary>
        /// Gives null when no direct sub-folder of the parent has the base name followed by a
        /// parsable version.
        /// </summary>
        DirectoryVersionInfo GetLatestDirectory(string parentDirectory, string directoryBaseName);

        void DeleteAllExceptLatestDirectory(string parentDirectory, string directoryBaseName);

        IEnumerable<DirectoryVersionInfo> GetAllDirectoryVersions(string parentDirectory, string directoryBaseName);

        void TruncateDirectory(string directory, params string[] excludeFiles);

        void Copy(string sourceDirName, string destDirName, bool skipExisting = false);

        void CopyFiles(string sourceDirectory, string destinationDirectory);

        void DeleteAllUpdateDirectories(string parentDirectory, string directoryBaseName);

        bool HasWriteAccess(string directoryPath);

        bool HasSubDirectories(string directoryPath, IList<string> allowedDirectories);

        bool HasLockedFiles(string directory);

        bool IsSameOrSubDirectory(string parentDir, string subDir);

        void LockDirectoryForExecute(string directory);

        void UnlockDirectoryForExecute(string directory);

        void SetFullPrivilegesToDirectory(string directory);
    }
}
