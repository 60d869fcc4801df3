using System.Text.Json;
using NvrViewer.Models;

namespace NvrViewer.Services;

/// <summary>
/// Keeps the recorder list, with what the viewer stores per recorder, as JSON in the application
/// data folder beside the log.
/// </summary>
public static class DeviceStore
{
    private static readonly string FilePath = Path.Combine(Log.Dir, "devices.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The saved recorders; a missing or unreadable file gives an empty list.</summary>
    public static List<NvrDevice> LoadAll()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<NvrDevice>>(File.ReadAllText(FilePath), Options) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            Log.Error(nameof(LoadAll), ex);
            return new();
        }
    }

    public static void SaveAll(IEnumerable<NvrDevice> devices)
    {
        try
        {
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(devices, Options));
        }
        catch (Exception ex)
        {
            Log.Error(nameof(SaveAll), ex);
        }
    }
}
