/*
 * StructureMap registry that binds each common interface to one implementation, so a container
 * built with it resolves the registry reader, clock, file-system wrappers and directory utility.
 */
using StructureMap;
using VALMEBEX.Update.Common.Framework;
using VALMEBEX.Update.Common.Utilities;

namespace VALMEBEX.Update.Common
{
    public class CommonRegistry : Registry
    {
        public CommonRegistry()
        {
            For<IClientRegistryProvider>().Use<ClientRegistryProvider>();
            For<IClock>().Use<Clock>();
            For<IDirectory>().Use<DirectoryWrapper>();
            For<IPath>().Use<PathWrapper>();
            For<IFile>().Use<FileWrapper>();
            For<IDirectoryUtility>().Use<DirectoryUtility>();
        }
    }
}
