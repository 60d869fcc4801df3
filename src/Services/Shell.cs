using System.Diagnostics;

namespace NvrViewer.Services;

/// <summary>Opens links in the user's browser.</summary>
public static class Shell
{
    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error(nameof(OpenUrl), ex);
        }
    }
}
