using System.Security.Cryptography.X509Certificates;
using NvrViewer.Models;

namespace NvrViewer.Services;

/// <summary>
/// Trust on first use for HTTPS recorders, which mostly carry self-signed certificates: the first
/// certificate seen is pinned on the device, and from then on only that one is accepted.
/// </summary>
public static class CertificatePinning
{
    public static bool Validate(NvrDevice device, X509Certificate2? certificate)
    {
        if (certificate is null)
            return false;

        if (string.IsNullOrEmpty(device.CertificateThumbprint))
        {
            device.CertificateThumbprint = certificate.Thumbprint;
            Log.Write($"Certificado HTTPS fijado para '{device.Name}' ({device.Host}): {certificate.Thumbprint}");
            return true;
        }

        return string.Equals(device.CertificateThumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase);
    }
}
