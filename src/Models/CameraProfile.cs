using NvrViewer.Resources;

namespace NvrViewer.Models;

/// <summary>One camera of the connected recorder, with its main and (optional) sub stream.</summary>
public sealed class CameraProfile : Observable
{
    private string? _customName;
    private bool _online;
    private string? _statusText;
    private bool _isInMosaic = true;

    public int Number { get; set; }

    /// <summary>The name the recorder gives the camera.</summary>
    public string Name { get; set; } = "";

    public Uri? MainStreamUri { get; set; }

    public Uri? SubStreamUri { get; set; }

    public string? MainProfileToken { get; set; }

    public string? SubProfileToken { get; set; }

    public bool Online { get => _online; set => Set(ref _online, value); }

    /// <summary>The camera's alert (no video, the decoder's error); null when all is well.</summary>
    public string? StatusText { get => _statusText; set => Set(ref _statusText, value); }

    /// <summary>The user's own name for the camera, or null to use the recorder's.</summary>
    public string? CustomName
    {
        get => _customName;
        set
        {
            if (Set(ref _customName, value))
                OnPropertyChanged(nameof(DisplayName));
        }
    }

    public string DisplayName
        => !string.IsNullOrWhiteSpace(CustomName) ? CustomName!
            : !string.IsNullOrWhiteSpace(Name) ? Name
            : string.Format(Strings.Live_CameraDefaultName, Number);

    public bool HasSubStream => SubStreamUri is not null;

    public bool IsInMosaic { get => _isInMosaic; set => Set(ref _isInMosaic, value); }

    /// <summary>Index 1 gives the sub stream where the camera has one; anything else the main stream.</summary>
    public Uri? StreamUri(int index) => index == 1 && HasSubStream ? SubStreamUri : MainStreamUri;
}
