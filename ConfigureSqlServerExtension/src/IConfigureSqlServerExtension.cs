/*
 * Names this extension's contract; it adds no members beyond IUpdateExtension.
 */
using VALMEBEX.Update.Extensions;

namespace ConfigureSqlServerExtension
{
    public interface IConfigureSqlServerExtension : IUpdateExtension
    {
    }
}
