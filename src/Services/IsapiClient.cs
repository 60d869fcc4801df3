using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using NvrViewer.Models;
using NvrViewer.Resources;

namespace NvrViewer.Services;

/// <summary>
/// Alternative discovery channel that talks to the NVR's native ISAPI
/// interface over HTTP instead of ONVIF/SOAP. Some NVR models do not
/// expose ONVIF server at all, so ISAPI is a fallback to show all
/// required camera channels.
/// </summary>
public sealed class IsapiClient : IDisposable
{
    // RTSP streams are served on this port regardless of the control/ONVIF port.
    private const int RtspPort = 554;

    private readonly NvrDevice _device;
    private readonly HttpClient _http;

    public IsapiClient(NvrDevice device)
    {
        _device = device;

        // The HTTP control port is OnvifPort, while RTSP URIs always use the fixed RtspPort.
        var baseUri = new Uri($"{(device.UseHttps ? "https" : "http")}://{device.Host}:{device.OnvifPort}");

        // Both schemes are registered for the same URI so the handler can answer whichever
        // challenge the recorder sends.
        var creds = new CredentialCache
        {
            { baseUri, "Digest", new NetworkCredential(device.User, device.Password) },
            { baseUri, "Basic", new NetworkCredential(device.User, device.Password) },
        };

        // With PreAuthenticate off, credentials are sent only after a 401 challenge. Certificate
        // acceptance is decided entirely by CertificatePinning.
        var handler = new HttpClientHandler
        {
            Credentials = creds,
            PreAuthenticate = false,
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => CertificatePinning.Validate(device, cert),
        };

        _http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.ExpectContinue = false;
    }

    /// <summary>
    /// Retrieves the list of channels from the NVR. Tries, in order:
    /// IP-camera inputs (InputProxy), streaming channels and finally video inputs.
    /// </summary>
    public async Task<List<CameraProfile>> GetChannelsAsync(CancellationToken ct = default)
    {
        // Each route returns an empty list on any failure except cancellation, so the next route
        // is tried. The order sets which names and numbers win when several routes would succeed.
        var channels = await TryGetInputProxyChannelsAsync(ct);
        if (channels.Count == 0)
            channels = await TryGetStreamingChannelsAsync(ct);
        if (channels.Count == 0)
            channels = await TryGetVideoInputChannelsAsync(ct);

        if (channels.Count == 0)
            throw new NvrException(Strings.Isapi_NoChannels);

        // Status must be applied after discovery, because it matches channels by Number. Channels
        // missing from the status reply keep their current Online value.
        await ApplyOnlineStatusAsync(channels, ct);

        foreach (var camera in channels)
        {
            // Channel 3 yields main stream 301 and sub stream 302.
            camera.MainStreamUri = BuildRtspUri(camera.Number, 1);
            camera.SubStreamUri = BuildRtspUri(camera.Number, 2);
        }

        // Routes return channels in XML document order, so sort to give callers a stable order.
        return channels.OrderBy(c => c.Number).ToList();
    }

    /// <summary>
    /// Builds the RTSP URI of a channel stream following the standard
    /// convention: streamID = (channel × 100) + stream (1 = main, 2 = sub).
    /// </summary>
    private Uri BuildRtspUri(int channelNumber, int stream)
        => new($"rtsp://{_device.Host}:{RtspPort}/Streaming/Channels/{channelNumber * 100 + stream}");

    private async Task<List<CameraProfile>> TryGetInputProxyChannelsAsync(CancellationToken ct)
    {
        var result = new List<CameraProfile>();
        var doc = await TryGetXmlAsync("/ISAPI/ContentMgmt/InputProxy/channels", ct);
        if (doc?.Root is null)
            return result;

        foreach (var node in Elements(doc.Root, "InputProxyChannel"))
        {
            if (int.TryParse(Value(node, "id"), out int id))
                result.Add(new CameraProfile { Number = id, Name = Value(node, "name") });
        }

        return result;
    }

    private async Task<List<CameraProfile>> TryGetStreamingChannelsAsync(CancellationToken ct)
    {
        var result = new List<CameraProfile>();
        var doc = await TryGetXmlAsync("/ISAPI/Streaming/channels", ct);
        if (doc?.Root is null)
            return result;

        foreach (var node in Elements(doc.Root, "StreamingChannel"))
        {
            if (!int.TryParse(Value(node, "id"), out int id))
                continue;

            // For example, id 101 gives channel 1, stream 1. Id 102 is a sub stream and is
            // skipped. Ids below 100 give channel 0 and are also skipped.
            int channel = id / 100;
            int stream = id % 100;
            if (channel == 0 || stream != 1)
                continue; // keep only the main stream of each channel

            result.Add(new CameraProfile { Number = channel, Name = Value(node, "channelName") });
        }

        return result;
    }

    private async Task<List<CameraProfile>> TryGetVideoInputChannelsAsync(CancellationToken ct)
    {
        var result = new List<CameraProfile>();
        var doc = await TryGetXmlAsync("/ISAPI/System/Video/inputs/channels", ct);
        if (doc?.Root is null)
            return result;

        foreach (var node in Elements(doc.Root, "VideoInputChannel"))
        {
            if (int.TryParse(Value(node, "id"), out int id))
                result.Add(new CameraProfile { Number = id, Name = Value(node, "name") });
        }

        return result;
    }

    /// <summary>
    /// Marks each channel as online/offline using the IP-camera status
    /// endpoint (available on some models). Silently
    /// ignored if the endpoint does not exist.
    /// </summary>
    private async Task ApplyOnlineStatusAsync(List<CameraProfile> channels, CancellationToken ct)
    {
        var doc = await TryGetXmlAsync("/ISAPI/ContentMgmt/InputProxy/channels/status", ct);
        if (doc?.Root is null)
            return;

        foreach (var node in Elements(doc.Root, "InputProxyChannelStatus"))
        {
            if (!int.TryParse(Value(node, "id"), out int id))
                continue;

            // If several channels share a number, only the first one is updated.
            var camera = channels.FirstOrDefault(c => c.Number == id);
            if (camera is null)
                continue;

            string online = Value(node, "online");
            // A missing or empty element leaves Online unchanged. Any value other than "true"
            // (case-insensitive) marks the channel offline.
            if (!string.IsNullOrEmpty(online))
                camera.Online = online.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    private async Task<XDocument> GetXmlAsync(string url, CancellationToken ct)
    {
        using var response = await SendAsync(url, ct);
        string body = await response.Content.ReadAsStringAsync(ct);

        try
        {
            return XDocument.Parse(body);
        }
        catch (Exception ex)
        {
            // An empty or non-XML body also ends here.
            throw new NvrException(string.Format(Strings.Conn_InvalidXml, url), ex);
        }
    }

    /// <summary>
    /// Like <see cref="GetXmlAsync"/> but returns null if the endpoint fails,
    /// so callers can try several optional endpoints.
    /// </summary>
    private async Task<XDocument?> TryGetXmlAsync(string url, CancellationToken ct)
    {
        // Cancellation still propagates, so a user cancel stops the whole discovery instead of
        // falling through to the next route.
        try
        {
            return await GetXmlAsync(url, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(string url, CancellationToken ct)
    {
        HttpResponseMessage response;
        // A TaskCanceledException without caller cancellation comes from the 15-second client
        // timeout.
        try
        {
            response = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new NvrException(
                string.Format(Strings.Conn_Timeout, _device.Host, _device.OnvifPort), ex);
        }
        catch (HttpRequestException ex)
        {
            throw new NvrException(
                string.Format(Strings.Isapi_ConnectFailed, _device.Host, _device.OnvifPort, ex.Message), ex);
        }

        if (response.IsSuccessStatusCode)
            return response;

        // The status is read before disposing, since a failed response is never handed back to the
        // caller.
        var status = response.StatusCode;
        response.Dispose();

        throw status switch
        {
            HttpStatusCode.Unauthorized => new NvrException(
                Strings.Isapi_Unauthorized),
            HttpStatusCode.Forbidden => new NvrException(
                Strings.Isapi_Forbidden),
            HttpStatusCode.NotFound => new NvrException(
                string.Format(Strings.Isapi_NotFound, url)),
            _ => new NvrException(
                string.Format(Strings.Conn_HttpStatus, (int)status, status, url)),
        };
    }

    /// <summary>
    /// Namespace-agnostic search by local element name.
    /// </summary>
    private static IEnumerable<XElement> Elements(XElement parent, string localName)
        => parent?.Descendants().Where(e => e.Name.LocalName == localName) ?? Array.Empty<XElement>();

    /// <summary>
    /// Text of the first direct child (or descendant) with the local name.
    /// </summary>
    private static string Value(XElement parent, string localName)
    {
        if (parent is null)
            return "";

        // A direct child is preferred, so a same-named element nested deeper cannot shadow it.
        var child = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)
                    ?? parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);

        // A missing element yields "", so int.TryParse fails and the caller skips that node.
        return child?.Value.Trim() ?? "";
    }

    public void Dispose() => _http.Dispose();
}
