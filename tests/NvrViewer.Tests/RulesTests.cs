/*
 * Checks small rules that the jobs rely on, each with local data and no recorder. These are
 * trust-on-first-use certificate pinning, a camera's display name and stream fallback, the
 * mosaic's camera order, and reading a broken device store.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NvrViewer.Models;
using NvrViewer.Services;
using NvrViewer.ViewModels;

namespace NvrViewer.Tests;

/// <summary>The rules under the jobs: certificate pinning, camera names and streams, the mosaic's order, the store.</summary>
public class RulesTests
{
    private static X509Certificate2 SelfSigned(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity runs from a day before to a day after now, so the certificate is current
        // whenever the test runs.
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    [Fact]
    public void PinningTrustsTheFirstCertificateAndThenOnlyThatOne()
    {
        var device = new NvrDevice { UseHttps = true };
        using var first = SelfSigned("recorder");
        using var other = SelfSigned("impostor");

        // The first check on a device with no pin stores that certificate's thumbprint and passes.
        Assert.True(CertificatePinning.Validate(device, first));
        Assert.Equal(first.Thumbprint, device.CertificateThumbprint);
        Assert.True(CertificatePinning.Validate(device, first));
        Assert.False(CertificatePinning.Validate(device, other));
        // A missing certificate is refused, and neither refusal replaces the stored pin.
        Assert.False(CertificatePinning.Validate(device, null));
        Assert.Equal(first.Thumbprint, device.CertificateThumbprint);
    }

    [Fact]
    public void ACameraFallsBackToItsRecordersNameThenANumberedOne()
    {
        var camera = new CameraProfile { Number = 7, Name = "Yard", MainStreamUri = new Uri("rtsp://h/701") };
        Assert.Equal("Yard", camera.DisplayName);
        camera.Name = "";
        // With an empty name, the display name comes from the localized format filled with the
        // camera number.
        Assert.Equal(string.Format(NvrViewer.Resources.Strings.Live_CameraDefaultName, 7), camera.DisplayName);

        // Without a sub stream, asking for it gives the main one.
        Assert.False(camera.HasSubStream);
        Assert.Equal(camera.MainStreamUri, camera.StreamUri(1));
    }

    [Fact]
    public void MosaicOrderingPutsListedNumbersFirstAndKeepsTheRest()
    {
        var cameras = Enumerable.Range(1, 4).Select(n => new CameraProfile { Number = n }).ToList();
        // Listed numbers come first in list order, 3 then 1; 9 matches no camera and is skipped;
        // the rest keep their order, 2 then 4.
        Assert.Equal(new[] { 3, 1, 2, 4 }, MosaicOrdering.Order(cameras, [3, 9, 1]).Select(c => c.Number));
    }

    [Fact]
    public void ABrokenStoreGivesAnEmptyList()
    {
        TestEnvironment.ClearStore();
        File.WriteAllText(Path.Combine(Log.Dir, "devices.json"), "{ not json");
        // Malformed JSON in devices.json gives an empty device list, and constructing the view
        // model does not throw.
        Assert.Empty(new MainViewModel().Devices);
    }
}
