/*
 * Registers DirectoryUtility with StructureMap as the one shared implementation of
 * IDirectoryUtility.
 */
using VALMEBEX.Update.Shared.Utilities;
using StructureMap;
using StructureMap.Configuration.DSL;

namespace VALMEBEX.Update.Shared
{
    public class SharedRegistry : Registry
    {
        public SharedRegistry()
        {
            ForSingletonOf<IDirectoryUtility>().Use<DirectoryUtility>();
        }
    }
}
