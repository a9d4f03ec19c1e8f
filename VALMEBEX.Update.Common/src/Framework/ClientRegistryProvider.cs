using Microsoft.Win32;

namespace VALMEBEX.Update.Common.Framework
{
    /// <summary>
    /// Reads the client's settings under HKEY_CURRENT_USER\Software\VALMEBEX\Update.
    /// </summary>
    public class ClientRegistryProvider : IClientRegistryProvider
    {
        public bool IsInTranslateMode
        {
            // The DWORD TranslateMode set to 1 turns translate mode on; absent means off.
            get { return 1.Equals(Registry.GetValue(@"HKEY_CURRENT_USER\Software\VALMEBEX\Update", "TranslateMode", 0)); }
        }
    }
}
