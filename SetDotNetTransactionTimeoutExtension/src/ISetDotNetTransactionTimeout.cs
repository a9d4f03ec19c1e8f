/*
 * An IUpdateExtension subtype for this extension that adds no further members.
 */
using VALMEBEX.Update.Extensions;

namespace SetDotNetTransactionTimeoutExtension
{
    public interface ISetDotNetTransactionTimeout : IUpdateExtension
    {
    }
}
