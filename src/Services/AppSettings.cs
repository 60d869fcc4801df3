using System.Text.Json;
using System.Windows.Input;

namespace NvrViewer.Services;

/// <summary>
/// The user's settings, kept as JSON in the application data folder beside the log. A missing or
/// broken file gives the defaults.
/// </summary>
public static class AppSettings
{
    private static readonly string FilePath = Path.Combine(Log.Dir, "settings.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static Data? _data;

    private sealed class Data
    {
        public string? Language { get; set; }
        public int PushShownId { get; set; }
        public bool AlwaysOnTop { get; set; }
        public ModifierKeys? HotkeyModifiers { get; set; }
        public Key? HotkeyKey { get; set; }
        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }
        public bool WindowMaximized { get; set; }
        public bool NavCollapsed { get; set; }
        public bool LiveSideCollapsed { get; set; }
        public bool StartWithWindows { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool SingleViewForcesMainStream { get; set; }
        public bool DoubleClickToSwitchView { get; set; }
        public int MosaicColumns { get; set; }
        public int StreamIndex { get; set; }
        public bool LastViewMosaic { get; set; }
        public string? SnapshotFolder { get; set; }
    }

    private static Data Current => _data ??= Read();

    private static Data Read()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch (Exception ex)
        {
            Log.Error("AppSettings", ex);
            return new();
        }
    }

    private static void Update(Action<Data> change)
    {
        change(Current);
        try
        {
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Options));
        }
        catch (Exception ex)
        {
            Log.Error("AppSettings", ex);
        }
    }

    public static string? LoadLanguage() => Current.Language;
    public static void SaveLanguage(string language) => Update(d => d.Language = language);

    public static int LoadPushShownId() => Current.PushShownId;
    public static void SavePushShownId(int id) => Update(d => d.PushShownId = id);

    public static bool LoadAlwaysOnTop() => Current.AlwaysOnTop;
    public static void SaveAlwaysOnTop(bool enabled) => Update(d => d.AlwaysOnTop = enabled);

    public static HotkeyGesture? LoadHotkey()
        => Current is { HotkeyModifiers: { } modifiers, HotkeyKey: { } key } ? new HotkeyGesture(modifiers, key) : null;

    public static void SaveHotkey(HotkeyGesture? gesture) => Update(d =>
    {
        d.HotkeyModifiers = gesture?.Modifiers;
        d.HotkeyKey = gesture?.Key;
    });

    public static (double? Left, double? Top, double? Width, double? Height, bool Maximized) LoadWindowBounds()
        => (Current.WindowLeft, Current.WindowTop, Current.WindowWidth, Current.WindowHeight, Current.WindowMaximized);

    public static void SaveWindowBounds(double left, double top, double width, double height, bool maximized) => Update(d =>
    {
        (d.WindowLeft, d.WindowTop, d.WindowWidth, d.WindowHeight, d.WindowMaximized) = (left, top, width, height, maximized);
    });

    public static bool LoadNavCollapsed() => Current.NavCollapsed;
    public static void SaveNavCollapsed(bool collapsed) => Update(d => d.NavCollapsed = collapsed);

    public static bool LoadLiveSideCollapsed() => Current.LiveSideCollapsed;
    public static void SaveLiveSideCollapsed(bool collapsed) => Update(d => d.LiveSideCollapsed = collapsed);

    public static bool LoadStartWithWindows() => Current.StartWithWindows;
    public static void SaveStartWithWindows(bool enabled) => Update(d => d.StartWithWindows = enabled);

    public static bool LoadMinimizeToTray() => Current.MinimizeToTray;
    public static void SaveMinimizeToTray(bool enabled) => Update(d => d.MinimizeToTray = enabled);

    public static bool LoadSingleViewForcesMainStream() => Current.SingleViewForcesMainStream;
    public static void SaveSingleViewForcesMainStream(bool enabled) => Update(d => d.SingleViewForcesMainStream = enabled);

    public static bool LoadDoubleClickToSwitchView() => Current.DoubleClickToSwitchView;
    public static void SaveDoubleClickToSwitchView(bool enabled) => Update(d => d.DoubleClickToSwitchView = enabled);

    public static int LoadMosaicColumns() => Current.MosaicColumns;
    public static void SaveMosaicColumns(int columns) => Update(d => d.MosaicColumns = columns);

    public static int LoadStreamIndex() => Current.StreamIndex;
    public static void SaveStreamIndex(int index) => Update(d => d.StreamIndex = index);

    public static bool LoadLastViewMosaic() => Current.LastViewMosaic;
    public static void SaveLastViewMosaic(bool mosaic) => Update(d => d.LastViewMosaic = mosaic);

    public static string? LoadSnapshotFolder() => Current.SnapshotFolder;
    public static void SaveSnapshotFolder(string? folder) => Update(d => d.SnapshotFolder = folder);
}
