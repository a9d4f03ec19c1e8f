/*
 * Contract for reading whether the client runs in translate mode.
 */
namespace VALMEBEX.Update.Common.Framework
{
    public interface IClientRegistryProvider
    {
        bool IsInTranslateMode { get; }
    }
}
