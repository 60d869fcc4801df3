/*
 * Talks to an ONVIF device with SOAP 1.2 requests. Each public call builds a request body and
 * passes it to CallAsync. CallAsync wraps the body in an envelope from BuildEnvelope, which adds a
 * fresh WS-Security password digest, posts it through the one shared HttpClient, and returns the
 * first Body child or throws NvrException. GetCameraProfilesAsync first resolves the media service
 * address, which is cached in _mediaServiceUrl. It then lists the profiles, groups them by video
 * source into cameras with main and sub streams, and asks for a stream URI for each. Responses are
 * read by local element name only, so the namespace prefixes a device chooses do not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NvrViewer.Models;
using NvrViewer.Resources;

namespace NvrViewer.Services;

/// <summary>
/// ONVIF 客户端：WS-Security UsernameToken 摘要认证 + HTTP POST 的 SOAP 1.2。
/// 所有请求共用一个 HttpClient。
/// </summary>
public sealed class OnvifClient : IDisposable
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";   // Device 服务
    private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";    // Media 服务
    private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";

    private readonly NvrDevice _device;
    private readonly HttpClient _http;
    /// <summary>
    /// Null until the first successful GetMediaServiceUrlAsync call, after which every later call
    /// reuses it without asking the device again.
    /// </summary>
    private string? _mediaServiceUrl;

    public OnvifClient(NvrDevice device)
    {
        _device = device;

        // 服务端证书交给按设备配置的校验
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => CertificatePinning.Validate(device, cert),
        };

        // The 15 second timeout surfaces in CallAsync as a TaskCanceledException without caller
        // cancellation, which it reports as a connection timeout.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    // ============================================================
    //  公共 API
    // ============================================================

    /// <summary>
    /// 取设备厂商、型号、序列号，非空的几项用 " · " 拼成一行。
    /// </summary>
    public async Task<string> GetDeviceInformationAsync(CancellationToken ct = default)
    {
        var body = new XElement(Tds + "GetDeviceInformation");
        var response = await CallAsync(_device.ServiceUrl, body, ct);
        var manufacturer = Value(response, "Manufacturer");
        var model = Value(response, "Model");
        var serial = Value(response, "SerialNumber");
        // Blank fields are dropped, so a device that reports only a model returns just that model
        // with no stray separators.
        return string.Join(" · ", new[] { manufacturer, model, serial }.Where(static s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// 枚举媒体配置，并把同一摄像头的主/子码流配对。
    /// ONVIF 的配置对象不区分"主码流"和"子码流" —— 一路摄像头只是并列的几份
    /// 配置。这里按视频源归组，面积最大的当主码流，次大的当子码流。
    /// </summary>
    public async Task<List<CameraProfile>> GetCameraProfilesAsync(CancellationToken ct = default)
    {
        var mediaUrl = await GetMediaServiceUrlAsync(ct);
        var body = new XElement(Trt + "GetProfiles");
        // The profiles request goes to the media address from GetCapabilities, not to the device's
        // own service URL.
        var response = await CallAsync(mediaUrl, body, ct);

        var profileElements = response.Descendants()
            .Where(e => e.Name.LocalName == "Profiles")
            .ToList();

        // An empty profile list is an error, but profiles that ParseProfile rejects for lacking a
        // token are silently skipped.
        if (profileElements.Count == 0)
            throw new NvrException(Strings.Onvif_NoProfiles);

        // 按视频源配对：否则多通道设备会把每个通道的主、子码流拆成两台摄像头
        var bySource = profileElements
            .Select(ParseProfile)
            .Where(static p => p is not null)
            .Select(static p => p!)
            .ToList()
            .GroupBy(p => p.SourceToken)
            // 同一视频源的几份配置名字也可能不一致，取最小的名字排序
            .OrderBy(g => g.Min(p => p.Name), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var result = new List<CameraProfile>();
        // Numbers follow the order of the sorted groups, starting at 1.
        var n = 1;
        foreach (var group in bySource)
        {
            // The area is computed as long so that large width times height products cannot
            // overflow int. For example, 1920x1080 gives 2073600 and 640x480 gives 307200, so the
            // 1920x1080 profile becomes main.
            var members = group.OrderByDescending(static p => (long)p.Width * p.Height).ToList();

            // 面积最大的当主码流，次大的当子码流
            var main = members[0];
            // A third or later profile from the same source is ignored.
            var sub = members.Count > 1 ? members[1] : null;

            var camera = new CameraProfile
            {
                Number = n++,
                // 主、子码流名称的公共前缀即通道名
                Name = CommonName(main.Name, sub?.Name) ?? main.Name,
                MainProfileToken = main.Token,
                SubProfileToken = sub?.Token,
            };

            // Stream URIs are fetched one after another, so a device with many cameras makes one
            // round trip per stream.
            camera.MainStreamUri = await TryGetStreamUriAsync(mediaUrl, main.Token, ct);

            if (sub is not null)
                camera.SubStreamUri = await TryGetStreamUriAsync(mediaUrl, sub.Token, ct);

            // Only the main stream decides whether the camera counts as online; a missing sub
            // stream URI does not.
            camera.Online = camera.MainStreamUri is not null;
            camera.StatusText = camera.MainStreamUri is null ? Strings.Live_NoVideoUri : null;

            result.Add(camera);
        }

        return result;
    }

    /// <summary>
    /// 单个 GetStreamUri，请求 RTSP 上的 RTP 单播地址。
    /// 除调用方取消外，任何失败都当作这一配置没有地址。
    /// </summary>
    private async Task<Uri?> TryGetStreamUriAsync(string mediaUrl, string profileToken, CancellationToken ct)
    {
        try
        {
            var body = new XElement(Trt + "GetStreamUri",
                new XElement(Trt + "StreamSetup",
                    new XElement(Tt + "Stream", "RTP-Unicast"),
                    new XElement(Tt + "Transport", new XElement(Tt + "Protocol", "RTSP"))),
                new XElement(Trt + "ProfileToken", profileToken));
            var response = await CallAsync(mediaUrl, body, ct);
            var u = Value(response, "Uri");
            // A malformed URI string makes the Uri constructor throw, which the filter below turns
            // into null.
            return string.IsNullOrWhiteSpace(u) ? null : new Uri(u);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    // ============================================================
    //  内部
    // ============================================================

    private async Task<string> GetMediaServiceUrlAsync(CancellationToken ct)
    {
        if (_mediaServiceUrl is not null)
            return _mediaServiceUrl;

        var body = new XElement(Tds + "GetCapabilities", new XElement(Tds + "Category", "Media"));
        var response = await CallAsync(_device.ServiceUrl, body, ct);
        // Takes the first Media element anywhere in the response and then its direct XAddr child.
        var xAddr = response.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Media")?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "XAddr")?
            .Value.Trim();

        // Throwing in the conditional leaves the cache null, so a later call asks the device
        // again.
        _mediaServiceUrl = string.IsNullOrWhiteSpace(xAddr)
            ? throw new NvrException(Strings.Onvif_NoMediaService)
            : xAddr;
        return _mediaServiceUrl;
    }

    private static RawProfile? ParseProfile(XElement profile)
    {
        // The profile token attribute is matched by local name, whatever its namespace. A profile
        // without one cannot be requested, so it returns null and is dropped.
        var token = profile.Attributes().FirstOrDefault(static a => a.Name.LocalName == "token")?.Value;
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var name = Value(profile, "Name");
        var sourceConfig = profile.Elements().FirstOrDefault(static e => e.Name.LocalName == "VideoSourceConfiguration");
        var sourceToken = sourceConfig is null ? "" : Value(sourceConfig, "SourceToken");

        var encoderConfig = profile.Elements().FirstOrDefault(static e => e.Name.LocalName == "VideoEncoderConfiguration");
        var resolution = encoderConfig?.Elements().FirstOrDefault(static e => e.Name.LocalName == "Resolution");
        // A missing resolution makes Value return an empty string, TryParse fails, and the size
        // stays 0, so such a profile sorts last in its group.
        int.TryParse(Value(resolution, "Width"), out var width);
        int.TryParse(Value(resolution, "Height"), out var height);

        // 没有视频源配置的画面通道，各自成组
        if (string.IsNullOrWhiteSpace(sourceToken))
            sourceToken = token;

        // A blank name falls back to the token so that later sorting and CommonName always get a
        // non-empty string.
        return new RawProfile(token, string.IsNullOrWhiteSpace(name) ? token : name, sourceToken, width, height);
    }

    /// <summary>
    /// 取主、子码流名称的最长公共前缀（不分大小写）并去掉尾部分隔符，作为通道名。
    /// 公共前缀太短没有意义（例如只剩一个数字）时返回 null，由调用方改用主码流名称。
    /// </summary>
    private static string? CommonName(string main, string? sub)
    {
        if (sub is null) return null;
        var i = 0;
        // Compares case-insensitively character by character and stops at the first mismatch or at
        // the end of the shorter name.
        while (i < main.Length && i < sub.Length && char.ToLowerInvariant(main[i]) == char.ToLowerInvariant(sub[i]))
            i++;
        // For example, "Cam01 Main" and "Cam01 Sub" share the prefix "Cam01 ", which trims to
        // "Cam01". For "1_Main" and "1_Sub", the prefix "1_" trims to "1", which is under three
        // characters and gives null.
        var prefix = main[..i].TrimEnd(' ', '-', '_', ':', '(').Trim();
        return prefix.Length < 3 ? null : prefix;
    }

    /// <summary>
    /// 发一次 ONVIF SOAP 请求，返回 SOAP Body 里的第一个元素。
    /// </summary>
    private async Task<XElement> CallAsync(string url, XElement body, CancellationToken ct)
    {
        var envelope = BuildEnvelope(body);
        // The envelope is sent unformatted, so no extra whitespace is added around the signed
        // header values.
        using var content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");

        HttpResponseMessage httpResponse;
        try
        {
            httpResponse = await _http.PostAsync(url, content, ct);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reaching this filter with the token not cancelled means the HttpClient timeout
            // fired, not the caller.
            throw new NvrException(string.Format(Strings.Conn_Timeout, _device.Host, _device.OnvifPort), ex);
        }
        catch (HttpRequestException ex)
        {
            throw new NvrException(string.Format(Strings.Onvif_ConnectFailed, _device.Host, _device.OnvifPort, ex.Message), ex);
        }

        // Disposes the response on every path below, including the exceptions.
        using (httpResponse)
        {
        // The body is read before the status check so that a SOAP Fault carried in an error
        // response can be reported.
        var text = await httpResponse.Content.ReadAsStringAsync(ct);

        if (!httpResponse.IsSuccessStatusCode)
        {
            // SOAP Fault 通常走 500，里面带了真正的错误
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new NvrException(Strings.Onvif_Unauthorized);

            // Uses the first Text element anywhere in the document, which in a SOAP 1.2 Fault is
            // the Reason text. If nothing parses, the generic status message is used.
            var faultReason = TryGetXml(text)?.Descendants().FirstOrDefault(static e => e.Name.LocalName == "Text")?.Value;
            throw new NvrException(faultReason is not null
                ? string.Format(Strings.Onvif_RequestRejected, faultReason)
                : string.Format(Strings.Conn_HttpStatus, (int)httpResponse.StatusCode, httpResponse.StatusCode, url));
        }

        var root = (TryGetXml(text) ?? throw new NvrException(string.Format(Strings.Conn_InvalidXml, url))).Root;
        // Body is found by local name under the root, and only its first child is returned.
        var bodyElement = root?.Elements().FirstOrDefault(static e => e.Name.LocalName == "Body")
            ?.Elements().FirstOrDefault();

        // 成功状态码下 Body 里仍可能是 Fault
        if (bodyElement?.Name.LocalName == "Fault")
        {
            var detail = bodyElement.Descendants().FirstOrDefault(static e => e.Name.LocalName == "Text")?.Value
                         ?? Strings.Onvif_NoFaultDetail;
            throw new NvrException(string.Format(Strings.Onvif_RequestRejected, detail));
        }

        // A well-formed envelope with an empty Body is still treated as a failure.
        return bodyElement ?? throw new NvrException(string.Format(Strings.Onvif_EmptyResponse, url));
        }
    }

    private XElement BuildEnvelope(XElement body)
    {
        // A new nonce and timestamp are made for every request, so each envelope carries its own
        // digest.
        var nonce = RandomNumberGenerator.GetBytes(16);
        // The format is always 24 ASCII characters with milliseconds and a Z suffix. The digest
        // hashes exactly this string, so it must match the Created element.
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var digest = ComputePasswordDigest(nonce, created, _device.Password);

        return new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "wsse", Wsse.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "wsu", Wsu.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "tds", Tds.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "trt", Trt.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "tt", Tt.NamespaceName),
            new XElement(Soap + "Header",
                new XElement(Wsse + "Security",
                    new XAttribute(Soap + "mustUnderstand", "1"),
                    new XElement(Wsse + "UsernameToken",
                        new XElement(Wsse + "Username", _device.User),
                        new XElement(Wsse + "Password", digest,
                            new XAttribute("Type", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest")),
                        new XElement(Wsse + "Nonce", Convert.ToBase64String(nonce),
                            new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary")),
                        new XElement(Wsu + "Created", created)))),
            new XElement(Soap + "Body", body));
    }

    /// <summary>
    /// WS-Security 密码摘要：Base64( SHA1(Nonce + Created + Password) )
    /// nonce 取原始 16 字节，created 取 UTF-8，密码取 UTF-8。
    /// 这是 WS-Security UsernameToken Profile 规定的算法。
    /// </summary>
    private static string ComputePasswordDigest(byte[] nonce, string created, string password)
    {
        var createdBytes = Encoding.UTF8.GetBytes(created);
        var passwordBytes = Encoding.UTF8.GetBytes(password);

        // The buffer layout is the nonce, then the created bytes, then the password bytes. With a
        // 16-byte nonce and the 24-byte timestamp, the password starts at offset 40.
        var buffer = new byte[nonce.Length + createdBytes.Length + passwordBytes.Length];
        Buffer.BlockCopy(nonce, 0, buffer, 0, nonce.Length);
        Buffer.BlockCopy(createdBytes, 0, buffer, nonce.Length, createdBytes.Length);
        Buffer.BlockCopy(passwordBytes, 0, buffer, nonce.Length + createdBytes.Length, passwordBytes.Length);

        return Convert.ToBase64String(SHA1.HashData(buffer));
    }

    /// <summary>错误页或截断的响应不是 XML，解析失败当作没有 XML。</summary>
    private static XDocument? TryGetXml(string text)
    {
        // Any parse exception is swallowed, so callers only see null and choose their own error
        // message.
        try { return XDocument.Parse(text); }
        catch { return null; }
    }

    /// <summary>按本地名抓子元素的值，先找直接子元素，再找所有后代。</summary>
    private static string Value(XElement? parent, string localName)
    {
        if (parent is null) return "";
        // Direct children win over deeper matches. This matters when a response nests another
        // element with the same local name, such as a Name inside a sub-configuration.
        return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim()
            ?? parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim()
            ?? "";
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    private sealed record RawProfile(string Token, string Name, string SourceToken, int Width, int Height);
}
