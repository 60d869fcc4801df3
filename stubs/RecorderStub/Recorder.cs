// Plain stand-in for the network video recorder: a device, not rebuilt here. It answers on
// 127.0.0.1 the ONVIF calls that OnvifClient makes (checking the WS-Security password digest and
// that its Created time is now) and the ISAPI routes that IsapiClient reads (behind HTTP Basic
// authentication), with answers built from its command line:
//   --port N (8080)  --user NAME (admin)  --password TEXT (12345)  --cameras N (4)
//   --isapi-only     no ONVIF: /onvif/ answers 404
//   --rtsp           also serve the streams: Debian's rtsp-server-perl takes clients on port 554,
//                    and per camera two ffmpeg processes push a generated test picture to it, the
//                    main and the sub stream at the sizes of StreamSizes, at the paths named above
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace RecorderStub;

public sealed class Recorder : IDisposable
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
    private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
    private static readonly XNamespace Isapi = "http://www.isapi.org/ver20/XMLSchema";

    /// <summary>Width and height of the main (stream 1) and sub (stream 2) stream of every camera.</summary>
    public static readonly (int Width, int Height)[] StreamSizes = [(640, 360), (320, 180)];

    private const int RtspSourcePort = 5545;

    private readonly HttpListener _listener = new();
    private readonly List<Process> _rtspProcesses = new();
    private string _user = "admin";
    private string _password = "12345";

    public int Port { get; private set; } = 8080;
    public int Cameras { get; private set; } = 4;
    public bool IsapiOnly { get; private set; }

    /// <summary>Raised with the name of each authorized ONVIF call, before it is answered.</summary>
    public event Action<string>? OnvifCalled;

    public static Recorder Start(string[] args)
    {
        var recorder = new Recorder();
        bool rtsp = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": recorder.Port = int.Parse(args[++i]); break;
                case "--user": recorder._user = args[++i]; break;
                case "--password": recorder._password = args[++i]; break;
                case "--cameras": recorder.Cameras = int.Parse(args[++i]); break;
                case "--isapi-only": recorder.IsapiOnly = true; break;
                case "--rtsp": rtsp = true; break;
                default: throw new ArgumentException($"unknown option {args[i]}");
            }
        }

        recorder._listener.Prefixes.Add($"http://127.0.0.1:{recorder.Port}/");
        recorder._listener.Prefixes.Add($"http://localhost:{recorder.Port}/");
        recorder._listener.Start();
        _ = recorder.ServeAsync();
        if (rtsp)
            recorder.StartStreams();
        return recorder;
    }

    private void StartStreams()
    {
        _rtspProcesses.Add(Run("rtsp-server-perl", "--clientport", "554", "--serverport", $"{RtspSourcePort}",
            "--client_listen_address", "127.0.0.1", "--source_listen_address", "127.0.0.1"));
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", RtspSourcePort);
                break;
            }
            catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(15))
            {
            }
        }

        for (int camera = 1; camera <= Cameras; camera++)
        {
            for (int stream = 1; stream <= 2; stream++)
            {
                var (width, height) = StreamSizes[stream - 1];
                _rtspProcesses.Add(Run("ffmpeg", "-nostdin", "-loglevel", "error", "-re",
                    "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate=10",
                    "-c:v", "mpeg4", "-g", "10", "-f", "rtsp",
                    $"rtsp://127.0.0.1:{RtspSourcePort}/Streaming/Channels/{camera * 100 + stream}"));
            }
        }
    }

    private static Process Run(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (string argument in arguments)
            info.ArgumentList.Add(argument);
        return Process.Start(info)!;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var (status, body, challenge) = (404, "", false);
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            string host = context.Request.Url.Host;
            if (path.StartsWith("/onvif/") && !IsapiOnly && context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream);
                (status, body) = Onvif(XDocument.Parse(reader.ReadToEnd()), host);
            }
            else if (path.StartsWith("/ISAPI/"))
            {
                challenge = !IsBasicAuthorized(context.Request.Headers["Authorization"]);
                (status, body) = challenge ? (401, "") : IsapiRoute(path);
            }
        }
        catch (Exception ex)
        {
            (status, body) = (500, Fault(ex.Message).ToString());
        }

        var response = context.Response;
        response.StatusCode = status;
        if (challenge)
            response.AddHeader("WWW-Authenticate", "Basic realm=\"RecorderStub\"");
        response.ContentType = body.Contains(Soap.NamespaceName) ? "application/soap+xml; charset=utf-8" : "application/xml; charset=utf-8";
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    // ---- ONVIF ----

    private (int, string) Onvif(XDocument request, string host)
    {
        if (!IsDigestValid(request))
            return (400, Fault("Sender not authorized").ToString());

        XElement? call = request.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
        OnvifCalled?.Invoke(call?.Name.LocalName ?? "");
        XElement? answer = call?.Name.LocalName switch
        {
            "GetDeviceInformation" => new XElement(Tds + "GetDeviceInformationResponse",
                new XElement(Tds + "Manufacturer", "NVR stand-in"),
                new XElement(Tds + "Model", "RecorderStub"),
                new XElement(Tds + "FirmwareVersion", "1.0"),
                new XElement(Tds + "SerialNumber", $"STUB-{Port}"),
                new XElement(Tds + "HardwareId", "1")),
            "GetCapabilities" => new XElement(Tds + "GetCapabilitiesResponse",
                new XElement(Tds + "Capabilities",
                    new XElement(Tt + "Media", new XElement(Tt + "XAddr", $"http://{host}:{Port}/onvif/media_service")))),
            "GetProfiles" => new XElement(Trt + "GetProfilesResponse",
                Enumerable.Range(1, Cameras).SelectMany(camera => Enumerable.Range(1, 2).Select(stream => Profile(camera, stream)))),
            "GetStreamUri" => StreamUri(call, host),
            _ => null,
        };
        return answer is null
            ? (400, Fault($"Action not supported: {call?.Name.LocalName}").ToString())
            : (200, Envelope(answer).ToString());
    }

    private static XElement Profile(int camera, int stream)
        => new(Trt + "Profiles", new XAttribute("token", $"Profile_{camera * 100 + stream}"),
            new XElement(Tt + "Name", $"Camera {camera:00} {(stream == 1 ? "Main" : "Sub")}"),
            new XElement(Tt + "VideoSourceConfiguration", new XAttribute("token", $"VideoSourceConfig_{camera}"),
                new XElement(Tt + "SourceToken", $"VideoSource_{camera}")),
            new XElement(Tt + "VideoEncoderConfiguration", new XAttribute("token", $"VideoEncoder_{camera * 100 + stream}"),
                new XElement(Tt + "Resolution",
                    new XElement(Tt + "Width", StreamSizes[stream - 1].Width),
                    new XElement(Tt + "Height", StreamSizes[stream - 1].Height))));

    private XElement? StreamUri(XElement call, string host)
    {
        string token = call.Elements().FirstOrDefault(e => e.Name.LocalName == "ProfileToken")?.Value ?? "";
        if (!int.TryParse(token.Replace("Profile_", ""), out int id) || id / 100 < 1 || id / 100 > Cameras || id % 100 is < 1 or > 2)
            return null;
        return new XElement(Trt + "GetStreamUriResponse",
            new XElement(Trt + "MediaUri", new XElement(Tt + "Uri", $"rtsp://{host}:554/Streaming/Channels/{id}")));
    }

    /// <summary>
    /// WS-Security UsernameToken: Base64(SHA1(nonce + created + password)) with the configured user,
    /// and a Created time within five minutes of the recorder's clock.
    /// </summary>
    private bool IsDigestValid(XDocument request)
    {
        string Text(string name) => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        if (Text("Username") != _user || Text("Nonce") == ""
            || !DateTime.TryParse(Text("Created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime created)
            || (DateTime.UtcNow - created).Duration() > TimeSpan.FromMinutes(5))
            return false;
        byte[] nonce = Convert.FromBase64String(Text("Nonce"));
        byte[] hash = SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(Text("Created")), .. Encoding.UTF8.GetBytes(_password)]);
        return Convert.ToBase64String(hash) == Text("Password");
    }

    private static XElement Envelope(XElement body)
        => new(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "tds", Tds.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "trt", Trt.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "tt", Tt.NamespaceName),
            new XElement(Soap + "Body", body));

    private static XElement Fault(string reason)
        => Envelope(new XElement(Soap + "Fault",
            new XElement(Soap + "Code", new XElement(Soap + "Value", "soap:Sender")),
            new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason))));

    // ---- ISAPI ----

    private bool IsBasicAuthorized(string? header)
        => header is not null && header.StartsWith("Basic ")
           && Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) == $"{_user}:{_password}";

    private (int, string) IsapiRoute(string path)
    {
        var channels = Enumerable.Range(1, Cameras);
        XElement? answer = path switch
        {
            "/ISAPI/ContentMgmt/InputProxy/channels" => new XElement(Isapi + "InputProxyChannelList",
                channels.Select(n => new XElement(Isapi + "InputProxyChannel",
                    new XElement(Isapi + "id", n), new XElement(Isapi + "name", $"Camera {n:00}")))),
            "/ISAPI/ContentMgmt/InputProxy/channels/status" => new XElement(Isapi + "InputProxyChannelStatusList",
                channels.Select(n => new XElement(Isapi + "InputProxyChannelStatus",
                    new XElement(Isapi + "id", n), new XElement(Isapi + "online", "true")))),
            _ => null,
        };
        return answer is null ? (404, "") : (200, answer.ToString());
    }

    public void Dispose()
    {
        _listener.Close();
        foreach (Process process in _rtspProcesses)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }

        _rtspProcesses.Clear();
    }
}
