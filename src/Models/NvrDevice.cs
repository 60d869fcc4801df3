using System.Text.Json.Serialization;

namespace NvrViewer.Models;

/// <summary>
/// A recorder in the list: how to reach it, and what the viewer keeps for it (camera names, the
/// mosaic's order and the cameras left out of it). Saved as JSON by DeviceStore.
/// </summary>
public sealed class NvrDevice : Observable
{
    private string _name = "";
    private string _host = "";
    private string _user = "";
    private string _password = "";
    private int _onvifPort = 80;
    private bool _useHttps;
    private string? _certificateThumbprint;
    private DateTime? _lastConnectedUtc;

    public string Name { get => _name; set => Set(ref _name, value); }

    public string Host { get => _host; set => Set(ref _host, value); }

    public string User { get => _user; set => Set(ref _user, value); }

    public string Password { get => _password; set => Set(ref _password, value); }

    /// <summary>HTTP port of the recorder's ONVIF service, which ISAPI shares.</summary>
    public int OnvifPort { get => _onvifPort; set => Set(ref _onvifPort, value); }

    public bool UseHttps { get => _useHttps; set => Set(ref _useHttps, value); }

    /// <summary>Thumbprint of the HTTPS certificate pinned on first use; null until then.</summary>
    public string? CertificateThumbprint { get => _certificateThumbprint; set => Set(ref _certificateThumbprint, value); }

    /// <summary>When the viewer last connected to this recorder; the newest one is reconnected at start.</summary>
    public DateTime? LastConnectedUtc { get => _lastConnectedUtc; set => Set(ref _lastConnectedUtc, value); }

    /// <summary>The user's names for cameras, by camera number.</summary>
    public Dictionary<int, string> CameraNames { get; set; } = new();

    /// <summary>Camera numbers in the mosaic's order.</summary>
    public List<int> MosaicOrder { get; set; } = new();

    /// <summary>Numbers of the cameras left out of the mosaic.</summary>
    public List<int> MosaicHidden { get; set; } = new();

    /// <summary>The ONVIF device service address.</summary>
    [JsonIgnore]
    public string ServiceUrl => $"{(UseHttps ? "https" : "http")}://{Host}:{OnvifPort}/onvif/device_service";
}
