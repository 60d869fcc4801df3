using System.Net.Http;

namespace NvrViewer.Services;

/// <summary>Asks the vendor's service for the latest version, and tells it that the app is in use.</summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>True when the service offers a version newer than this one; false, and logged, when the check fails.</summary>
    public static async Task<bool> IsUpdateAvailableAsync()
    {
        try
        {
            string latest = (await Http.GetStringAsync(AppLinks.ServiceUri("version.txt"))).Trim();
            return Version.Parse(latest) > AppLinks.Version;
        }
        catch (Exception ex)
        {
            Log.Error(nameof(IsUpdateAvailableAsync), ex);
            return false;
        }
    }

    /// <summary>The usage ping: the app's version, nothing about the user. A failure is only logged.</summary>
    public static async Task RegisterUsageAsync()
    {
        try
        {
            using var response = await Http.GetAsync(AppLinks.ServiceUri($"usage?version={AppLinks.Version.ToString(3)}"));
        }
        catch (Exception ex)
        {
            Log.Error(nameof(RegisterUsageAsync), ex);
        }
    }
}
