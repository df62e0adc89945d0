/*
 * Extension helpers that reload a certificate from its raw DER bytes and return its validity start
 * (NotBefore) or end (NotAfter) in UTC, disposing the reloaded copy afterward.
 */
using System.Security.Cryptography.X509Certificates;

namespace Zalvivio.Remote.Core;

internal static class CertificateDates
{
    public static DateTime GetEffectiveDateStringAsUtc(this X509Certificate cert)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
        return certificate.NotBefore.ToUniversalTime();
    }

    public static DateTime GetExpirationDateStringAsUtc(this X509Certificate cert)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
        return certificate.NotAfter.ToUniversalTime();
    }
}
