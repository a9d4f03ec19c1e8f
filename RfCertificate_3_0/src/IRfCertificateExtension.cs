/*
 * Declares this extension's type; all its members are inherited from IUpdateExtension.
 */
using VALMEBEX.Update.Extensions;

namespace RfCertificate_3_0
{
    public interface IRfCertificateExtension : IUpdateExtension
    {
    }
}
