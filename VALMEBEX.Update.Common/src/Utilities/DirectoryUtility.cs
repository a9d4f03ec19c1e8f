/*
 * Finds, prunes, empties, copies and probes folders on disk, and sets Everyone access rules on
 * them. The methods keep no state: latest-folder lookup and both delete methods rescan the parent
 * through GetAllDirectoryVersions, so each call sees the disk as it is at that moment. The three
 * access methods share ChangeEveryoneRule, which reads a folder's ACL, edits it and writes it
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using VALMEBEX.Update.Common.DataObjects;

namespace VALMEBEX.Update.Common.Utilities
{
    /// <summary>
    /// Update folders are the sub-folders of a parent folder named by a base name followed by a
    /// version, such as "Client1.2.0.0".
    /// </summary>
    public class DirectoryUtility : IDirectoryUtility
    {
        public IEnumerable<DirectoryVersionInfo> GetAllDirectoryVersions(string parentDirectory, string directoryBaseName)
        {
            var versions = new List<DirectoryVersionInfo>();
            foreach (var directory in Directory.GetDirectories(parentDirectory, directoryBaseName + "*"))
            {
                Version version;
                if (Version.TryParse(Path.GetFileName(directory).Substring(directoryBaseName.Length), out version))
                {
                    versions.Add(new DirectoryVersionInfo(directory, version));
                }
            }
            return versions;
        }

        public DirectoryVersionInfo GetLatestDirectory(string parentDirectory, string directoryBaseName)
        {
            return GetAllDirectoryVersions(parentDirectory, directoryBaseName).OrderByDescending(info => info.Version).FirstOrDefault();
        }

        public void DeleteAllExceptLatestDirectory(string parentDirectory, string directoryBaseName)
        {
            var latest = GetLatestDirectory(parentDirectory, directoryBaseName);
            // Every folder whose version equals the latest is kept; with no folders the filter
            // never runs, so a null latest is never dereferenced.
            foreach (var info in GetAllDirectoryVersions(parentDirectory, directoryBaseName).Where(info => info.Version != latest.Version))
            {
                Directory.Delete(info.DirectoryPath, true);
            }
        }

        public void DeleteAllUpdateDirectories(string parentDirectory, string directoryBaseName)
        {
            foreach (var info in GetAllDirectoryVersions(parentDirectory, directoryBaseName))
            {
                Directory.Delete(info.DirectoryPath, true);
            }
        }

        /// <summary>
        /// Deletes every file below the folder whose name is not excluded; the folders stay.
        /// </summary>
        public void TruncateDirectory(string directory, params string[] excludeFiles)
        {
            // Excluded names are matched case-sensitively against the bare file name at any depth;
            // sub-folders stay even when they end up empty.
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Where(file => !excludeFiles.Contains(Path.GetFileName(file))))
            {
                File.Delete(file);
            }
        }

        public void Copy(string sourceDirName, string destDirName, bool skipExisting = false)
        {
            Directory.CreateDirectory(destDirName);
            foreach (var file in Directory.GetFiles(sourceDirName))
            {
                var destination = Path.Combine(destDirName, Path.GetFileName(file));
                // With skipExisting true, a file already at the destination is left as it is;
                // otherwise it is overwritten.
                if (!skipExisting || !File.Exists(destination))
                {
                    File.Copy(file, destination, true);
                }
            }
            foreach (var directory in Directory.GetDirectories(sourceDirName))
            {
                Copy(directory, Path.Combine(destDirName, Path.GetFileName(directory)), skipExisting);
            }
        }

        public void CopyFiles(string sourceDirectory, string destinationDirectory)
        {
            // Copies only top-level files, overwriting existing ones; unlike Copy, this method
            // requires the destination folder to exist already.
            foreach (var file in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), true);
            }
        }

        public bool HasWriteAccess(string directoryPath)
        {
            try
            {
                // Writes and then removes an empty, randomly named file; any exception, including
                // one from a missing folder, yields false.
                var file = Path.Combine(directoryPath, Path.GetRandomFileName());
                File.WriteAllText(file, string.Empty);
                File.Delete(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool HasSubDirectories(string directoryPath, IList<string> allowedDirectories)
        {
            // Each direct sub-folder's bare name is looked up in allowedDirectories; a single name
            // not found gives true, and a folder with no sub-folders gives false.
            return Directory.GetDirectories(directoryPath).Any(directory => !allowedDirectories.Contains(Path.GetFileName(directory)));
        }

        public bool HasLockedFiles(string directory)
        {
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // An exclusive read-write open fails with IOException while any other handle
                    // is open, and the first such file ends the scan with true; any other
                    // exception reaches the caller.
                    File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
                }
                catch (IOException)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsSameOrSubDirectory(string parentDir, string subDir)
        {
            // The trailing separator blocks partial-name matches: C:\App\ is not a prefix of
            // C:\Application\ but is a prefix of C:\App\Bin\. Relative paths resolve against the
            // current directory.
            var parent = Path.GetFullPath(parentDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var sub = Path.GetFullPath(subDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return sub.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
        }

        public void LockDirectoryForExecute(string directory)
        {
            ChangeEveryoneRule(directory, FileSystemRights.ExecuteFile, AccessControlType.Deny, true);
        }

        public void UnlockDirectoryForExecute(string directory)
        {
            // Rebuilds the same Everyone deny-execute rule that LockDirectoryForExecute adds, so
            // RemoveAccessRule strips that denial.
            ChangeEveryoneRule(directory, FileSystemRights.ExecuteFile, AccessControlType.Deny, false);
        }

        public void SetFullPrivilegesToDirectory(string directory)
        {
            ChangeEveryoneRule(directory, FileSystemRights.FullControl, AccessControlType.Allow, true);
        }

        private static void ChangeEveryoneRule(string directory, FileSystemRights rights, AccessControlType type, bool add)
        {
            var security = Directory.GetAccessControl(directory);
            // The rule targets the Everyone group and is inherited by sub-folders and files;
            // nothing changes on disk until SetAccessControl writes the edited ACL back.
            var rule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, type);
            if (add)
            {
                security.AddAccessRule(rule);
            }
            else
            {
                security.RemoveAccessRule(rule);
            }
            Directory.SetAccessControl(directory, security);
        }
    }
}
