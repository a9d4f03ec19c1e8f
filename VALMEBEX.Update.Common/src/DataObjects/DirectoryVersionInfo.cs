using System;

namespace VALMEBEX.Update.Common.DataObjects
{
    /// <summary>
    /// An update folder: its path and the version that follows the base name in its name.
    /// </summary>
    public class DirectoryVersionInfo
    {
        public DirectoryVersionInfo(string directoryPath, Version version)
        {
            DirectoryPath = directoryPath;
            Version = version;
        }

        public string DirectoryPath { get; private set; }

        public Version Version { get; private set; }
    }
}
