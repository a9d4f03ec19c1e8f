/*
 * Provides directory operations for the update code. Most calls forward unchanged to an injected
 * common directory utility. One method truncates a directory tree itself through injected
 * directory, path and file wrappers. That truncation walks subdirectories recursively and deletes
 * files and emptied folders. It reports whether anything was left behind, so each level decides
 * whether to delete its child.
 */
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.Update.Common.DataObjects;
using VALMEBEX.Update.Common.Utilities;

namespace VALMEBEX.Update.Shared.Utilities
{
    /// <summary>
    /// Implements both the Shared and the Common IDirectoryUtility interfaces, so one instance
    /// serves code that expects either.
    /// </summary>
    public class DirectoryUtility : IDirectoryUtility, VALMEBEX.Update.Common.Utilities.IDirectoryUtility
    {
        private readonly IDirectory directoryWrapper;
        private readonly IPath path;
        private readonly IFile fileWrapper;
        /// <summary>
        /// Target of every delegating member; TruncateDirectoryDeleteEmptyDirectories is the only
        /// member that does not use it.
        /// </summary>
        private readonly VALMEBEX.Update.Common.Utilities.IDirectoryUtility commonUtility;

        public DirectoryUtility(IDirectory directoryWrapper, IPath path, IFile fileWrapper, VALMEBEX.Update.Common.Utilities.IDirectoryUtility commonUtility)
        {
            this.directoryWrapper = directoryWrapper;
            this.path = path;
            this.fileWrapper = fileWrapper;
            this.commonUtility = commonUtility;
        }

        public DirectoryVersionInfo GetLatestDirectory(string parentDirectory, string directoryBaseName)
        {
            return commonUtility.GetLatestDirectory(parentDirectory, directoryBaseName);
        }

        public void DeleteAllExceptLatestDirectory(string parentDirectory, string directoryBaseName)
        {
            commonUtility.DeleteAllExceptLatestDirectory(parentDirectory, directoryBaseName);
        }
        
        public IEnumerable<DirectoryVersionInfo> GetAllDirectoryVersions(string parentDirectory, string directoryBaseName)
        {
            return commonUtility.GetAllDirectoryVersions(parentDirectory, directoryBaseName);
        }

        /// <summary>
        /// Returns true only when the directory existed, no file was kept by excludeFiles, no
        /// backup folder was skipped and every subdirectory was fully removed; a missing directory
        /// returns false.
        /// </summary>
        public bool TruncateDirectoryDeleteEmptyDirectories(string directory, params string[] excludeFiles)
        {
            bool fileExclusionFinished = false;
            bool dirsExclusionFinished = false;
            bool finishedTruncating = true;

            if (directoryWrapper.Exists(directory))
            {
                var files = directoryWrapper.GetFiles(directory).ToList();
                var origFileCount = files.Count;
                // Compares the bare file name with excludeFiles by exact, case-sensitive equality,
                // so "Keep.txt" does not protect "keep.txt".
                files.RemoveAll(file => excludeFiles.Contains(path.GetFileName(file)));
                // Any excluded file makes the result false. For example, with a.exe and keep.txt
                // and excludeFiles {keep.txt}, a.exe is deleted, keep.txt stays, and the parent
                // keeps this folder.
                fileExclusionFinished = origFileCount == files.Count;

                // OrderBy sorts false before true, so files ending in ".exe" (case-sensitive) are
                // deleted first; [a.dll, b.exe] becomes [b.exe, a.dll].
                files = files.OrderBy(file => !file.EndsWith(".exe")).ToList();
                files.ForEach(file => fileWrapper.Delete(file));
                var dirs = directoryWrapper.GetDirectories(directory, "*", false).ToList();
                var origDirsCount = dirs.Count;
                // Folders whose names end in "backup" are left untouched, in any letter case and
                // with or without a trailing backslash; this also matches names such as
                // "oldbackup".
                dirs.RemoveAll(x => x.ToLower().EndsWith("backup") || x.ToLower().EndsWith(@"backup\"));
                dirsExclusionFinished = origDirsCount == dirs.Count;
                foreach (var dir in dirs)
                {
                    // A child is deleted with its contents only when its own truncation reports
                    // nothing left; otherwise it stays and this level reports false too.
                    if (TruncateDirectoryDeleteEmptyDirectories(dir, excludeFiles))
                    {
                        directoryWrapper.Delete(dir, true);
                    }
                    else
                    {
                        finishedTruncating = false;
                    }
                }
            }

            return finishedTruncating && fileExclusionFinished && dirsExclusionFinished;
        }

        public void TruncateDirectory(string directory, params string[] excludeFiles)
        {
            commonUtility.TruncateDirectory(directory, excludeFiles);
        }

        public void Copy(string sourceDirName, string destDirName, bool skipExisting = false)
        {
            commonUtility.Copy(sourceDirName, destDirName, skipExisting);
        }

        public void CopyFiles(string sourceDirectory, string destinationDirectory)
        {
            commonUtility.CopyFiles(sourceDirectory, destinationDirectory);
        }

        public void DeleteAllUpdateDirectories(string parentDirectory, string directoryBaseName)
        {
            commonUtility.DeleteAllUpdateDirectories(parentDirectory, directoryBaseName);
        }

        public bool HasWriteAccess(string directoryPath)
        {
            return commonUtility.HasWriteAccess(directoryPath);
        }

        public bool HasSubDirectories(string directoryPath, IList<string> allowedDirectories)
        {
            return commonUtility.HasSubDirectories(directoryPath, allowedDirectories);
        }

        public bool HasLockedFiles(string directory)
        {
            return commonUtility.HasLockedFiles(directory);
        }

        public bool IsSameOrSubDirectory(string parentDir, string subDir)
        {
            return commonUtility.IsSameOrSubDirectory(parentDir, subDir);
        }

        public void LockDirectoryForExecute(string directory)
        {
            commonUtility.LockDirectoryForExecute(directory);
        }

        public void UnlockDirectoryForExecute(string directory)
        {
            commonUtility.UnlockDirectoryForExecute(directory);
        }

        public void SetFullPrivilegesToDirectory(string directory)
        {
            commonUtility.SetFullPrivilegesToDirectory(directory);
        }
    }
}
