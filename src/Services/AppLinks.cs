namespace NvrViewer.Services;

/// <summary>The app's name and version, and where the vendor's update and message service is.</summary>
public static class AppLinks
{
    /// <summary>Points the update and message checks at another service, such as the stand-in in stubs/.</summary>
    public const string ServiceUrlVariable = "NVRVIEWER_SERVICE_URL";

    private const string DefaultServiceUrl = "https://vendor.example/nv/";

    internal static Version Version => typeof(AppLinks).Assembly.GetName().Version ?? new Version(1, 0);

    public static string NameAndVersion => $"NVR Viewer {Version.ToString(3)}";

    /// <summary>The address of a file of the vendor's service: the vendor's site, unless the environment variable names another.</summary>
    internal static Uri ServiceUri(string relative)
    {
        string baseUrl = Environment.GetEnvironmentVariable(ServiceUrlVariable) is { Length: > 0 } url ? url : DefaultServiceUrl;
        return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), relative);
    }
}
