/*
 * Extension contract with no members of its own beyond IUpdateExtension.
 */
using VALMEBEX.Update.Extensions;

namespace ReplaceBuypassRootCertificateExtension
{
    public interface IReplaceBuypassRootCertificateExtension : IUpdateExtension
    {
    }
}
