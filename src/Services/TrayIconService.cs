using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using NvrViewer.Resources;

namespace NvrViewer.Services;

/// <summary>The tray icon that stands for the window while it is hidden; its menu restores the window or exits.</summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Window _window;
    private readonly NotifyIcon _icon;

    public TrayIconService(Window window)
    {
        _window = window;
        var menu = new ContextMenuStrip();
        menu.Items.Add(Strings.Tray_Open, null, (_, _) => Restore());
        menu.Items.Add(Strings.Tray_Exit, null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "NVR Viewer",
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => Restore();
    }

    public event EventHandler? ExitRequested;

    public void ShowInTray()
    {
        _icon.Visible = true;
        _window.Hide();
    }

    /// <summary>Shows the window again as it was before it was minimized, and brings it to the front.</summary>
    public void Restore()
    {
        _icon.Visible = false;
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
            SystemCommands.RestoreWindow(_window);
        _window.Activate();
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
