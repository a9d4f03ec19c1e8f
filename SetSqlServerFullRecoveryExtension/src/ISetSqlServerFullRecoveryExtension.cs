/*
 * Contract for this extension, identical in its members to IUpdateExtension.
 */
using VALMEBEX.Update.Extensions;

namespace SetSqlServerFullRecoveryExtension
{
    public interface ISetSqlServerFullRecoveryExtension : IUpdateExtension
    {
    }
}
