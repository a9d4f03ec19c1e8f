/*
 * Contract for this extension; every member comes unchanged from IUpdateExtension.
 */
using VALMEBEX.Update.Extensions;

namespace FestCertificatesExtension
{
    public interface IFestCertificatesExtension : IUpdateExtension
    {
    }
}
