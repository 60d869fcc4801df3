/*
 * Code-behind for the main viewer window: it ties the MainViewModel to the controls, plays live
 * RTSP video either as one camera or as a mosaic of tiles, and keeps window, tray, hotkey,
 * language and snapshot settings in AppSettings. The constructor wires events, SourceInitialized
 * hooks the native window procedure and registers the saved global hotkey, and OnLoaded restores
 * saved options, reconnects to the last device and starts the update and push checks. The single
 * view owns one decoder in _liveDecoder, and _liveGeneration lets it drop status callbacks from
 * decoders that have been replaced. The mosaic keeps one decoder per loaded VideoPanel in _mosaic,
 * creating it when a tile loads and disposing it when the tile unloads. TryPromoteMosaicDecoder
 * moves a playing tile's decoder into the single view so switching views does not reconnect.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using NvrViewer.Controls;
using NvrViewer.Models;
using NvrViewer.Resources;
using NvrViewer.Services;
using NvrViewer.ViewModels;

namespace NvrViewer;

public partial class MainWindow : Window
{
    // ---- comprobación de actualizaciones y mensajes push ----

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Created by StartPeriodicChecks and runs at Background dispatcher priority, so each tick
    /// repeats the update and push checks every CheckInterval.
    /// </summary>
    private DispatcherTimer? _checkTimer;

    /// <summary>Una vez hay actualización disponible no se vuelve a anunciar en esta sesión.</summary>
    private bool _updateAvailable;

    /// <summary>Si hay un aviso pendiente por no poder registrar el atajo, se muestra en lugar de la pista al refrescar.</summary>
    private string? _hotkeyWarning;

    /// <summary>
    /// Created in the constructor and disposed only on a real exit in OnClosing; hiding to the tray
    /// and restoring go through it.
    /// </summary>
    private readonly TrayIconService _tray;
    /// <summary>
    /// Set by the tray's exit command and by the language restart so OnClosing closes the window
    /// instead of hiding it to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Updated on every state change that is not a minimize, so while minimized or hidden it still
    /// records whether the window was maximized before; SaveWindowBounds saves that as the
    /// maximized flag.
    /// </summary>
    private bool _maximizedBeforeMinimize;
    /// <summary>
    /// True while SetFullScreen has taken the window to a borderless maximized state; Escape only
    /// leaves full screen while this is set.
    /// </summary>
    private bool _fullScreen;
    /// <summary>
    /// State and style captured on entering full screen and put back on leaving it.
    /// </summary>
    private WindowState _stateBeforeFullScreen;
    private WindowStyle _styleBeforeFullScreen;
    /// <summary>
    /// Null until SourceInitialized attaches it to the system menu, which is why SetAlwaysOnTop,
    /// called earlier from the constructor, reaches it with a null-conditional call.
    /// </summary>
    private SystemMenuToggle? _alwaysOnTopMenu;
    /// <summary>
    /// True only while OnLoaded sets LanguageCombo from settings, so the selection handler skips
    /// that change and does not offer a restart.
    /// </summary>
    private bool _initializingLanguageCombo;
    /// <summary>
    /// Decoder of the single-camera view; StopLivePreview detaches and disposes it, and
    /// RestartLivePreview or TryPromoteMosaicDecoder replace it.
    /// </summary>
    private RtspDecoder? _liveDecoder;
    /// <summary>
    /// Stream index in use before the single view forced the main stream; OnViewModeChanged selects
    /// it again on return to the mosaic and then sets this back to null.
    /// </summary>
    private int? _preSingleStreamIndex;

    /// <summary>
    /// Registered as a dependency property so it can be bound and notifies changes; 0 means
    /// automatic layout and 2 to 5 are fixed column counts.
    /// </summary>
    public static readonly DependencyProperty MosaicColumnsProperty = DependencyProperty.Register(
        nameof(MosaicColumns), typeof(int), typeof(MainWindow), new PropertyMetadata(0));

    /// <summary>
    /// 0 in automatic layout; with fixed columns UpdateMosaicLayout sets it to the rows needed for
    /// every mosaic camera.
    /// </summary>
    public static readonly DependencyProperty MosaicRowsProperty = DependencyProperty.Register(
        nameof(MosaicRows), typeof(int), typeof(MainWindow), new PropertyMetadata(0));

    /// <summary>
    /// Computed by UpdateMosaicLayout; NaN is the value used whenever no positive height can be
    /// worked out.
    /// </summary>
    public static readonly DependencyProperty MosaicGridHeightProperty = DependencyProperty.Register(
        nameof(MosaicGridHeight), typeof(double), typeof(MainWindow), new PropertyMetadata(double.NaN));

    public int MosaicColumns
    {
        get => (int)GetValue(MosaicColumnsProperty);
        set => SetValue(MosaicColumnsProperty, value);
    }

    public int MosaicRows
    {
        get => (int)GetValue(MosaicRowsProperty);
        set => SetValue(MosaicRowsProperty, value);
    }

    public double MosaicGridHeight
    {
        get => (double)GetValue(MosaicGridHeightProperty);
        set => SetValue(MosaicGridHeightProperty, value);
    }

    /// <summary>
    /// Once an update has been found the flag stays true, so later timer ticks return at once and
    /// the dialog appears at most once per session, even if the user declines it.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        if (_updateAvailable)
        {
            return;
        }

        // The flag is stored before the dialog, so declining does not lead to the question being
        // asked again on the next tick.
        _updateAvailable = await UpdateChecker.IsUpdateAvailableAsync();
        if (!_updateAvailable)
        {
            return;
        }

        Log.Write("Actualización disponible");
        if (AppDialog.Confirm(this, Strings.Update_Title, Strings.Update_Message))
        {
            // Only a confirmed dialog opens the product page.
            Shell.OpenUrl("https://vendor.example/nv");
        }
    }

    /// <summary>
    /// Shows each pending push message at most once: its id must be above the last shown id saved
    /// in settings and today must lie within its From–To range, both ends included.
    /// </summary>
    private async Task CheckPushAsync()
    {
        try
        {
            IReadOnlyList<PushMessage> messages = await PushService.FetchAsync();
            // Today is packed as the eight-digit integer year·10000 + month·100 + day, so ordinary
            // integer comparison with From and To follows calendar order.
            long today = long.Parse(DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            string language = PushService.CurrentLanguage();
            int shownId = AppSettings.LoadPushShownId();

            // Messages are handled in the order the service returns them, and shownId rises with
            // each accepted one, so a later message with a lower id is skipped.
            foreach (PushMessage message in messages)
            {
                if (message.Id <= shownId || today < message.From || today > message.To)
                {
                    continue;
                }

                // marcar como visto antes de mostrar, para no repetirlo si el aviso está pendiente al cerrar.
                shownId = message.Id;
                // The id is saved before the text check, so a message with no text for the current
                // language still counts as shown and is never retried.
                AppSettings.SavePushShownId(shownId);

                string body = PushService.MessageFor(message, language);
                if (string.IsNullOrWhiteSpace(body))
                {
                    continue;
                }

                // Log line written only for messages that are actually displayed.
                Log.Write($"Mensaje push mostrado (id={message.Id})");
                AppDialog.Info(this, body);
            }
        }
        catch (Exception ex)
        {
            // el aviso es opcional: fallar en silencio para no molestar al usuario.
            Log.Error(nameof(CheckPushAsync), ex);
        }
    }

    /// <summary>
    /// Called once from OnLoaded after the first checks, so the first timer tick comes one
    /// CheckInterval later.
    /// </summary>
    private void StartPeriodicChecks()
    {
        _checkTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = CheckInterval };
        // The async lambda runs as an event handler with no caller to observe errors, so any
        // exception from either check is caught and logged here.
        _checkTimer.Tick += async (_, _) =>
        {
            try
            {
                await CheckUpdatesAsync();
                await CheckPushAsync();
            }
            catch (Exception ex)
            {
                Log.Error(nameof(StartPeriodicChecks), ex);
            }
        };
        _checkTimer.Start();
    }

    // ---- estado de la pestaña "En directo" ----

    private readonly Dictionary<CameraProfile, FloatingCameraWindow> _floatingWindows = new();

    /// <summary>Vista en mosaico activa: un decodificador RTSP por cámara visible. Solo se crean al entrar en la pestaña y se liberan al salir.</summary>
    private readonly Dictionary<VideoPanel, (RtspDecoder Decoder, Action<string> OnStatus)> _mosaic = new();

    /// <summary>
    /// Attached to the window handle in SourceInitialized; the hotkey box unregisters it while
    /// capturing and re-registers it afterwards.
    /// </summary>
    private readonly GlobalHotkey _hotkey = new();
    /// <summary>
    /// DataContext of the window; its PropertyChanged, LivePreviewInvalidated and MosaicCameras
    /// events drive the live views.
    /// </summary>
    private readonly MainViewModel _vm = new();
    /// <summary>
    /// The live side column starts expanded; OnLoaded may collapse it from settings, and
    /// SetFullScreen reads this flag when it restores the column width.
    /// </summary>
    private bool _liveSideExpanded = true;
    private bool _navExpanded = true;

    /// <summary>
    /// Widths given to NavColumn by SetNavExpanded; collapsed leaves room for icons only, since the
    /// labels are hidden.
    /// </summary>
    private const double NavExpandedWidth = 212;
    private const double NavCollapsedWidth = 60;
    /// <summary>
    /// Widths given to LiveSideColumn; full screen overrides them with 0 and restores whichever
    /// applies on leaving.
    /// </summary>
    private const double LiveSideExpandedWidth = 300;
    private const double LiveSideCollapsedWidth = 44;

    public MainWindow()
    {
        // The named elements must exist before RestoreWindowBounds and SetAlwaysOnTop, which
        // touches AlwaysOnTopIcon.
        InitializeComponent();
        RestoreWindowBounds();
        // save is false because the value has just been read from settings.
        SetAlwaysOnTop(AppSettings.LoadAlwaysOnTop(), save: false);
        DataContext = _vm;

        // Restarts the single view when the view model reports that the live preview needs
        // refreshing, except during a tile click that reuses the tile's decoder or while the
        // mosaic is showing.
        _vm.LivePreviewInvalidated += (_, _) =>
        {
            if (_suppressLivePreviewInvalidated)
            {
                return;
            }

            if (MosaicViewPanel.Visibility == Visibility.Visible)
            {
                return; // en mosaico no hay vista de cámara sola que reiniciar.
            }

            RestartLivePreview();
        };
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        // Adding, removing or reordering mosaic cameras changes the row count and the fixed-column
        // height.
        _vm.MosaicCameras.CollectionChanged += (_, _) => UpdateMosaicLayout();

        _tray = new TrayIconService(this);
        _tray.ExitRequested += OnTrayExitRequested;
        Closing += OnClosing;
        // Window bounds are also saved when the Windows session ends, together with a log of the
        // reason.
        System.Windows.Application.Current.SessionEnding += (_, e) =>
        {
            Log.Write($"Sesión de Windows terminando ({e.ReasonSessionEnding})");
            SaveWindowBounds();
        };

        KeyDown += OnWindowKeyDown;
        StateChanged += OnWindowStateChanged;

        // The native handle only exists from SourceInitialized on, so the window procedure hook,
        // the system-menu item and the global hotkey are set up here.
        SourceInitialized += (_, _) =>
        {
            WindowChromeHelper.ApplyDarkTitleBar(this);

            // Without an HwndSource the hook, menu item and hotkey are all skipped.
            if (PresentationSource.FromVisual(this) is not HwndSource source)
            {
                return;
            }

            source.AddHook(OnWndProc);
            _alwaysOnTopMenu = SystemMenuToggle.Attach(source.Handle, Strings.Action_AlwaysOnTop);
            // Topmost was already set from settings in the constructor, so the new menu item
            // starts with the matching check mark.
            _alwaysOnTopMenu?.SetChecked(Topmost);

            _hotkey.Attach(source.Handle);
            RegisterSavedHotkey();
        };

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Handles three native messages: a show request from another instance, the always-on-top
    /// system-menu command and the global hotkey. It returns zero in every case and marks only
    /// those messages as handled.
    /// </summary>
    private nint OnWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (SingleInstance.IsShowRequest(msg))
        {
            _tray.Restore();
            handled = true;
        }
        else if (SystemMenuToggle.IsCommand(msg, wParam))
        {
            SetAlwaysOnTop(!Topmost);
            handled = true;
        }
        else if (GlobalHotkey.IsHotkeyMessage(msg, wParam))
        {
            _tray.Restore();
            // The hotkey also switches to the Live section, which starts the live view through
            // OnNavSectionChecked.
            NavLiveItem.IsChecked = true;
            handled = true;
        }

        return nint.Zero;
    }

    private void OnAlwaysOnTopClick(object sender, RoutedEventArgs e) => SetAlwaysOnTop(!Topmost);

    /// <summary>
    /// Keeps Topmost, the system-menu check mark and the pin icon in step; the icon gets the accent
    /// brush when pinned and otherwise falls back to its style's colour.
    /// </summary>
    private void SetAlwaysOnTop(bool enabled, bool save = true)
    {
        Topmost = enabled;
        _alwaysOnTopMenu?.SetChecked(enabled);
        AlwaysOnTopIcon.Text = (string)FindResource(enabled ? "IconPinned" : "IconPin");
        if (enabled)
        {
            AlwaysOnTopIcon.Foreground = (Brush)FindResource("AccentBrush");
        }
        else
        {
            AlwaysOnTopIcon.ClearValue(TextBlock.ForegroundProperty); // vuelve al color del estilo, que al estar desactivado es tenue.
        }

        if (save)
        {
            AppSettings.SaveAlwaysOnTop(enabled);
        }
    }

    // ---- atajo de teclado valido global para mostrar la ventana ----

    private void RegisterSavedHotkey()
    {
        // A saved gesture is registered on startup; with none saved, no hotkey is active.
        if (AppSettings.LoadHotkey() is not { } gesture)
        {
            return; // sin atajo configurado.
        }

        if (!_hotkey.TryRegister(gesture))
        {
            // The warning text is shown the next time RefreshHotkeyDisplay runs, which OnLoaded
            // does after this call.
            _hotkeyWarning = string.Format(Strings.Config_HotkeyInUse, gesture);
        }
    }

    /// <summary>
    /// Turns key presses in HotkeyBox into a gesture instead of text. Escape cancels, Backspace or
    /// Delete with no modifiers removes the hotkey, and a main key with modifiers is applied. A
    /// main key lacking the required modifier shows a warning and leaves the box focused.
    /// </summary>
    private void OnHotkeyBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        Key key = HotkeyGesture.ResolveKey(e);
        ModifierKeys modifiers = Keyboard.Modifiers;

        // Tab is still captured when pressed with a required modifier, for example as part of a
        // combination.
        if (key == Key.Tab && !HotkeyGesture.HasRequiredModifier(modifiers))
        {
            return; // Tab sin modificador: dejar que mueva el foco.
        }

        // From here every key is consumed, including lone modifier presses that match none of the
        // branches below.
        e.Handled = true;

        if (key == Key.Escape)
        {
            // Losing focus runs OnHotkeyBoxLostFocus, which re-registers the saved gesture that
            // was unregistered on focus.
            Keyboard.ClearFocus();
        }
        else if (modifiers == ModifierKeys.None && (key == Key.Back || key == Key.Delete))
        {
            ApplyHotkey(null);
        }
        else if (HotkeyGesture.IsMainKey(key))
        {
            HotkeyGesture gesture = new(modifiers, key);
            if (gesture.IsValid)
            {
                ApplyHotkey(gesture);
            }
            else
            {
                // The warning stays until a valid gesture is applied or the hotkey is removed.
                _hotkeyWarning = Strings.Config_HotkeyNeedsModifier;
                RefreshHotkeyDisplay();
            }
        }
    }

    private void OnHotkeyBoxGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // With the hotkey unregistered, pressing the current combination reaches the box instead
        // of restoring the window.
        _hotkey.Unregister(); // dejar capturar la combinación sin disparar la ventana.
        RefreshHotkeyDisplay();
    }

    private void OnHotkeyBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only when nothing is registered and a gesture is saved; if ApplyHotkey has just
        // registered a new one, this is skipped.
        if (_hotkey.Registered is null && AppSettings.LoadHotkey() is { } saved)
        {
            _hotkey.TryRegister(saved); // vuelve a quedar operativa al salirse sin haber cambiado nada.
        }

        RefreshHotkeyDisplay();
    }

    private void OnHotkeyRemoveClick(object sender, RoutedEventArgs e) => ApplyHotkey(null);

    /// <summary>
    /// null removes the hotkey and the saved setting. A gesture is saved only if registration
    /// succeeds; on failure the saved setting is left as it was and a warning names the gesture in
    /// use.
    /// </summary>
    private void ApplyHotkey(HotkeyGesture? gesture)
    {
        if (gesture is null)
        {
            _hotkey.Unregister();
            AppSettings.SaveHotkey(null);
            _hotkeyWarning = null;
        }
        else if (_hotkey.TryRegister(gesture.Value))
        {
            AppSettings.SaveHotkey(gesture);
            _hotkeyWarning = null;
        }
        else
        {
            _hotkeyWarning = string.Format(Strings.Config_HotkeyInUse, gesture.Value);
        }

        // Clearing focus runs the lost-focus handler, so if nothing is registered at that moment
        // the previously saved gesture is registered again.
        Keyboard.ClearFocus();
        RefreshHotkeyDisplay();
    }

    private void RefreshHotkeyDisplay()
    {
        // While focused the box shows the capture prompt; otherwise it shows the saved gesture, or
        // the "none" text when there is no saved gesture.
        HotkeyBox.Text = HotkeyBox.IsKeyboardFocused
            ? Strings.Config_HotkeyPrompt
            : AppSettings.LoadHotkey()?.ToString() ?? Strings.Config_HotkeyNone;

        // A pending warning replaces the normal hint and is drawn with WarningBrush until some
        // action sets it back to null.
        if (_hotkeyWarning is null)
        {
            HotkeyHint.Text = Strings.Config_HotkeyHint;
            HotkeyHint.ClearValue(TextBlock.ForegroundProperty);
        }
        else
        {
            HotkeyHint.Text = _hotkeyWarning;
            HotkeyHint.Foreground = (Brush)FindResource("WarningBrush");
        }
    }

    // ---- dimensiones, posición y estado de la ventana ----

    private void RestoreWindowBounds()
    {
        // Each part may be missing; size and position are handled separately so a saved size still
        // applies when the position cannot be used.
        var (left, top, width, height, maximized) = AppSettings.LoadWindowBounds();

        // restaurar las dimensiones de la ventana, aunque la posición no se pueda recordar (ver más abajo).
        if (width is > 0 && height is > 0)
        {
            Width = width.Value;
            Height = height.Value;
        }

        // si la posición guardada ya no queda visible en ninguna pantalla (monitor desconectado, resolución
        // distinta...), se deja la posición inicial por defecto.
        if (left is double l && top is double t && IsOnScreen(l, t, Width, Height))
        {
            // Manual is required for WPF to use Left and Top instead of its default startup
            // placement.
            Left = l;
            Top = t;
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        // el estado minimizado no se restaura: lo propio es abrirse en tamaño normal.
        if (maximized)
        {
            // Set after Width and Height, so the saved size remains the normal size to return to
            // after un-maximizing.
            WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Intersects the window with the rectangle covering all monitors and requires at least 50 by
    /// 50 units of overlap. With the screen starting at 0, a 1000-wide window at left −900 keeps
    /// 100 units and passes, but at left −980 only 20 remain and it fails. No overlap gives an
    /// empty Rect, whose infinite negative width fails both tests.
    /// </summary>
    private static bool IsOnScreen(double left, double top, double width, double height)
    {
        Rect window = new(left, top, width, height);
        Rect screen = new(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        window.Intersect(screen);
        return window.Width >= 50 && window.Height >= 50;
    }

    /// <summary>
    /// Uses the live position in the normal state and RestoreBounds otherwise. Nothing is saved
    /// when the bounds are empty or have zero size.
    /// </summary>
    private void SaveWindowBounds()
    {
        // RestoreBounds recuerda el tamaño/posición de la ventana cuando esta está maximizada, no los datos actuales.
        Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // A window minimized, or hidden to the tray, from the maximized state is saved as
        // maximized so it reopens that way.
        bool maximized = WindowState == WindowState.Maximized
            || (WindowState == WindowState.Minimized && _maximizedBeforeMinimize);
        AppSettings.SaveWindowBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height, maximized);
    }

    // ---- arranque con Windows / minimizar a la bandeja del sistema ----

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Async void handler: exceptions are logged here because no caller can observe them.
        try
        {
            Log.Write("App iniciada (" + AppLinks.NameAndVersion + ")");

            // el estado de las barras laterales izquierda y derecha se restaura aquí, con los controles ya cargados.
            if (AppSettings.LoadNavCollapsed())
            {
                // The sidebar setters also write the collapsed state back to settings.
                SetNavExpanded(false);
            }

            if (AppSettings.LoadLiveSideCollapsed())
            {
                SetLiveSideExpanded(false);
            }

            // Setting IsChecked can raise each box's change handler, which only saves the same
            // value again.
            StartWithWindowsCheck.IsChecked = AppSettings.LoadStartWithWindows();
            MinimizeToTrayCheck.IsChecked = AppSettings.LoadMinimizeToTray();
            SingleViewForcesMainStreamCheck.IsChecked = AppSettings.LoadSingleViewForcesMainStream();
            DoubleClickToSwitchViewCheck.IsChecked = AppSettings.LoadDoubleClickToSwitchView();

            // Any saved value other than 2 to 5 selects the automatic option; checking an option
            // may run OnMosaicColumnsChanged, which stores the value again.
            MosaicColumns = AppSettings.LoadMosaicColumns();
            (MosaicColumns switch
            {
                2 => MosaicGrid2Option,
                3 => MosaicGrid3Option,
                4 => MosaicGrid4Option,
                5 => MosaicGrid5Option,
                _ => MosaicGridAutoOption,
            }).IsChecked = true;

            // Only the secondary stream is selected here; any other saved index leaves the default
            // option as is.
            if (AppSettings.LoadStreamIndex() == 1)
            {
                StreamSecondaryOption.IsChecked = true;
            }

            _initializingLanguageCombo = true;
            // With no saved language the current UI language is selected, which is the same
            // fallback the change handler compares against.
            LanguageCombo.SelectedValue = AppSettings.LoadLanguage() ?? PushService.CurrentLanguage();
            _initializingLanguageCombo = false;

            RefreshSnapshotFolderDisplay();
            RefreshHotkeyDisplay();

            // reconectar al último equipo usado, si lo hay.
            if (_vm.FindLastConnectedDevice() is { } device)
            {
                // Awaited so the saved view mode is applied only after the connection attempts
                // end, and the mosaic starts with a device when one connected.
                await ConnectAtStartupAsync(device);
            }

            if (AppSettings.LoadLastViewMosaic())
            {
                ViewModeMosaicOption.IsChecked = true;
            }

            // Runs in the background; the update and push checks below are awaited in order before
            // the timer starts.
            UpdateChecker.RegisterUsageAsync();
            await CheckUpdatesAsync();
            await CheckPushAsync();
            StartPeriodicChecks();
        }
        catch (Exception ex)
        {
            Log.Error(nameof(OnLoaded), ex);
        }
    }

    /// <summary>
    /// Waits between retries: after the first attempt up to four more follow, with at most 5 + 10 +
    /// 20 + 30 = 65 seconds of waiting in all.
    /// </summary>
    private static readonly int[] ReconnectDelaysSeconds = [5, 10, 20, 30];

    /// <summary>
    /// Conecta al último equipo al arrancar y, mientras no quede conectado, lo reintenta unas cuantas veces
    /// con esperas crecientes.
    /// </summary>
    private async Task ConnectAtStartupAsync(NvrDevice device)
    {
        // Each attempt goes through the view model, whose ConnectedDevice tells whether it worked.
        await _vm.ConnectAsync(device);
        foreach (int seconds in ReconnectDelaysSeconds)
        {
            if (_vm.ConnectedDevice is not null)
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(seconds));
            // After each wait the retries stop if the device connected meanwhile, the view model
            // is busy with another operation, or the device is no longer in the list.
            if (_vm.ConnectedDevice is not null || _vm.IsBusy || !_vm.Devices.Contains(device))
            {
                return;
            }

            Log.Write($"Reintentando conectar a {device.Name} ({device.Host})");
            await _vm.ConnectAsync(device);
        }
    }

    /// <summary>
    /// Minimizing hides to the tray when that option is on; any other state change records whether
    /// the window is maximized.
    /// </summary>
    private void OnWindowStateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            if (AppSettings.LoadMinimizeToTray())
            {
                HideToTray();
            }
        }
        else
        {
            _maximizedBeforeMinimize = WindowState == WindowState.Maximized;
        }
    }

    private void HideToTray()
    {
        // Bounds are saved while the window still reports its state, so the maximized flag comes
        // from _maximizedBeforeMinimize.
        SaveWindowBounds(); // guardar dimensiones y estado antes de ocultar la ventana.
        _tray.ShowInTray();
    }

    private void OnTrayExitRequested(object? sender, EventArgs e)
    {
        _exitRequested = true;
        Close();
    }

    private void OnStartWithWindowsChanged(object sender, RoutedEventArgs e)
    {
        // The preference is saved first, then StartupRegistration applies it to Windows startup.
        bool enabled = StartWithWindowsCheck.IsChecked == true;
        AppSettings.SaveStartWithWindows(enabled);
        StartupRegistration.Apply(enabled);
    }

    private void OnMinimizeToTrayChanged(object sender, RoutedEventArgs e)
        => AppSettings.SaveMinimizeToTray(MinimizeToTrayCheck.IsChecked == true);

    private void OnSingleViewForcesMainStreamChanged(object sender, RoutedEventArgs e)
        => AppSettings.SaveSingleViewForcesMainStream(SingleViewForcesMainStreamCheck.IsChecked == true);

    private void OnDoubleClickToSwitchViewChanged(object sender, RoutedEventArgs e)
        => AppSettings.SaveDoubleClickToSwitchView(DoubleClickToSwitchViewCheck.IsChecked == true);

    /// <summary>
    /// A new language is only saved and offered for a restart; nothing on screen is translated
    /// until the app starts again.
    /// </summary>
    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingLanguageCombo)
        {
            return;
        }

        string? selected = LanguageCombo.SelectedValue as string;
        // Empty selections and selections equal to the effective current language, saved or
        // default, are ignored.
        if (string.IsNullOrEmpty(selected)
            || selected == (AppSettings.LoadLanguage() ?? PushService.CurrentLanguage()))
        {
            return;
        }

        // el idioma se aplica al arrancar, sin refresco en caliente: solo aplicar el cambio y reiniciar.
        AppSettings.SaveLanguage(selected);
        Log.Write($"Idioma cambiado a '{selected}'");
        // If the restart is declined, the saved language still takes effect on the next launch.
        if (!AppDialog.Confirm(this, "NVR Viewer", Strings.Config_RestartToApply))
        {
            return;
        }

        // The single-instance hold is released before the new process starts; _exitRequested then
        // makes OnClosing close for real instead of hiding to the tray.
        SingleInstance.Release();
        Process.Start(Environment.ProcessPath!);
        _exitRequested = true;
        Close();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.SelectedDevice):
                // No selected device clears the box.
                string password = _vm.SelectedDevice?.Password ?? "";
                // Compared first because setting Password raises PasswordChanged, which would
                // write the same value back to the device.
                if (DevicePasswordInput.Password != password)
                {
                    DevicePasswordInput.Password = password; // se carga aparte, fuera del binding (ver XAML).
                }

                break;

            case nameof(MainViewModel.IsConnected):
                if (_vm.IsConnected)
                {
                    // Any successful connection switches to the Live section, which starts the
                    // video.
                    NavLiveItem.IsChecked = true;
                }

                break;
        }
    }

    /// <summary>
    /// Without an explicit exit and with tray mode on, closing is cancelled and the window hides.
    /// On a real exit, bounds are saved, the single decoder and all mosaic decoders are disposed,
    /// the hotkey is released and the tray icon is disposed.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_exitRequested && AppSettings.LoadMinimizeToTray())
        {
            e.Cancel = true;
            HideToTray();
        }
        else
        {
            Log.Write("App cerrada");
            SaveWindowBounds();
            StopLivePreview(); // libera los decodificadores RTSP antes de cerrar, no dejar sockets abiertos.
            ClearMosaic();
            _hotkey.Unregister();
            _tray.Dispose();
        }
    }

    private void OnDevicePasswordChanged(object sender, RoutedEventArgs e)
    {
        // la contraseña se sincroniza a mano: PasswordBox no admite Binding directo a Password.
        if (_vm.SelectedDevice is { } device)
        {
            // Changes only the in-memory device; nothing here writes the device list to disk.
            device.Password = DevicePasswordInput.Password;
        }
    }

    // el editor del equipo conserva siempre su altura natural y la lista es la que se estira o encoge cuando hace
    // falta. Al revés requeriría limitar el alto del editor y meter un scroll interno, y en ese hueco ni se ven
    // todos los datos de una vez ni queda bien proporcionado.
    private const double DeviceListMinHeight = 120;

    private void OnDevicesListPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Leaves at least DeviceListMinHeight for the list under its header: a 500-high panel with
        // a 40-high header lets the editor grow to 340, and the result is clamped at 0.
        double available = DevicesListPanel.ActualHeight - DevicesListHeader.ActualHeight - DeviceListMinHeight;
        DeviceEditorPanel.MaxHeight = Math.Max(0, available);
    }

    private void OnForgetCertificateClick(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedDevice is not { } device)
        {
            return;
        }

        // The stored thumbprint is cleared and the whole device list saved, so the change
        // persists.
        device.CertificateThumbprint = null;
        DeviceStore.SaveAll(_vm.Devices);

        Log.Write($"Certificado HTTPS olvidado a mano para '{device.Name}' ({device.Host})");
        _vm.SetStatus(Strings.Devices_CertificateForgotten);
    }

    // ---- Pestaña "En directo" ----

    private void StopLivePreview()
    {
        // Zoom is reset and the panel detached before the decoder is disposed.
        VideoZoom.Reset();
        Video.Detach();
        _liveDecoder?.Dispose();
        _liveDecoder = null;
    }

    /// <summary>
    /// Incremented by every restart and promotion; each status callback captures the value it
    /// started with and is dropped once they differ.
    /// </summary>
    private int _liveGeneration;
    /// <summary>
    /// True only for the duration of a tile-driven camera selection, so LivePreviewInvalidated does
    /// not reconnect the camera whose tile decoder is about to be reused.
    /// </summary>
    private bool _suppressLivePreviewInvalidated;
    /// <summary>
    /// Pointer position at the last tile mouse-down, measured relative to the window, used by the
    /// drag threshold.
    /// </summary>
    private Point _mosaicDragStart;
    /// <summary>
    /// Set once a drag starts, or on a double-click switch; the next tile click consumes it and
    /// does nothing else.
    /// </summary>
    private bool _mosaicDragging;

    /// <summary>
    /// Replaces the single-view decoder with a new connection to the selected camera on the
    /// connected device and the current stream index.
    /// </summary>
    private void RestartLivePreview()
    {
        // Incremented before the old decoder stops, so its callbacks that are already queued are
        // ignored.
        int generation = ++_liveGeneration;
        StopLivePreview();

        NvrDevice? device = _vm.ConnectedDevice;
        CameraProfile? camera = _vm.SelectedCamera;
        // No device or camera: only the hint is shown and no decoder exists.
        if (device is null || camera is null)
        {
            VideoHint.Text = Strings.Live_ChooseCamera;
            return;
        }

        // A camera with no URI for the chosen stream gets a status message and no decoder.
        Uri? stream = camera.StreamUri(_vm.StreamIndex);
        if (stream is null)
        {
            VideoHint.Text = string.Format(Strings.Live_NoStreamUri, camera.DisplayName);
            camera.StatusText = Strings.Live_NoVideo;
            return;
        }

        Uri uri = RtspDecoder.WithCredentials(stream, device.User, device.Password);
        RtspDecoder decoder = new();
        // Status is marshalled onto the window's dispatcher before it touches controls or the
        // camera.
        decoder.StatusChanged += message => Dispatcher.BeginInvoke(() =>
        {
            if (generation != _liveGeneration)
            {
                return; // el decodificador se ha sustituido en mitad, descartar su callback tardio.
            }

            bool hasMessage = !string.IsNullOrEmpty(message);
            // An error is logged only when the camera had no status before, so repeated errors log
            // once; every empty message, which means live video, logs a line.
            if (hasMessage && string.IsNullOrEmpty(camera.StatusText))
            {
                Log.Write($"{camera.DisplayName}: {message}");
            }
            else if (!hasMessage)
            {
                Log.Write($"{camera.DisplayName}: señal en vivo");
            }

            VideoHint.Text = hasMessage
                ? string.Format(Strings.Live_VideoHintMessage, camera.DisplayName, message)
                : string.Format(Strings.Live_VideoHintLive, camera.DisplayName);
            // An empty message means video is flowing and clears the camera's status.
            camera.StatusText = hasMessage ? message : null;
        });

        // Stored and attached before Start so the panel is ready for the first frames and status
        // changes.
        _liveDecoder = decoder;
        // el rotulo solo sirve cuando esta camara realmente tiene dos flujos.
        Video.StreamLabel = _vm.StreamIndex == 1 && camera.HasSubStream
            ? Strings.Live_StreamSecondary : Strings.Live_StreamPrincipal;
        Video.Attach(decoder);
        // Clears any previous error on the camera before the new attempt.
        camera.StatusText = null;
        VideoHint.Text = string.Format(Strings.Live_VideoHintOpening, camera.DisplayName);

        decoder.Start(uri);
    }

    /// <summary>
    /// Reutiliza el decodificador que ya esta reproduciendo la camara seleccionada en el mosaico, en lugar
    /// de reconectarse. Solo tiene sentido cuando el mosaico muestra la camara seleccionada y esta ya esta
    /// en directo; si no, no hay nada que conservar y la reconexion normal es lo correcto.
    /// </summary>
    private bool TryPromoteMosaicDecoder(CameraProfile camera)
    {
        // The tile is found by reference to the same CameraProfile.
        VideoPanel? panel = null;
        foreach (VideoPanel candidate in _mosaic.Keys)
        {
            if (ReferenceEquals(candidate.DataContext, camera))
            {
                panel = candidate;
                break;
            }
        }

        // Only a tile with signal is worth keeping. Removing it from _mosaic first means the
        // tile's Unloaded handler will not dispose the decoder when the mosaic is torn down.
        if (panel is null || !panel.HasSignal || !_mosaic.Remove(panel, out (RtspDecoder Decoder, Action<string> OnStatus) entry))
        {
            return false;
        }

        panel.Detach();
        // The mosaic status handler is removed so it no longer writes the tile's status.
        entry.Decoder.StatusChanged -= entry.OnStatus;

        int generation = ++_liveGeneration;
        // Disposes the previous single-view decoder; the promoted one is not in _liveDecoder yet,
        // so it survives.
        StopLivePreview();

        // Same hint and status updates as in RestartLivePreview, tied to the new generation,
        // without the log lines.
        entry.Decoder.StatusChanged += message => Dispatcher.BeginInvoke(() =>
        {
            if (generation != _liveGeneration)
            {
                return;
            }

            bool hasMessage = !string.IsNullOrEmpty(message);
            VideoHint.Text = hasMessage
                ? string.Format(Strings.Live_VideoHintMessage, camera.DisplayName, message)
                : string.Format(Strings.Live_VideoHintLive, camera.DisplayName);
            camera.StatusText = hasMessage ? message : null;
        });

        _liveDecoder = entry.Decoder;
        Video.StreamLabel = _vm.StreamIndex == 1 && camera.HasSubStream
            ? Strings.Live_StreamSecondary : Strings.Live_StreamPrincipal;
        Video.Attach(entry.Decoder);
        // The hint starts from the camera's current status, since the decoder is already running
        // and may send no new message.
        VideoHint.Text = camera.StatusText is null
            ? string.Format(Strings.Live_VideoHintLive, camera.DisplayName)
            : string.Format(Strings.Live_VideoHintMessage, camera.DisplayName, camera.StatusText);
        return true;
    }

    private void OnStreamOptionChanged(object sender, RoutedEventArgs e)
    {
        // Each stream option carries its index in Tag; anything that is not a number is ignored.
        if (sender is not RadioButton { Tag: string tag } || !int.TryParse(tag, out int index))
        {
            return;
        }

        _vm.StreamIndex = index;
        AppSettings.SaveStreamIndex(index);
        // Switching the mosaic off and on unloads and reloads every tile, so each reconnects to
        // the new stream URI.
        if (MosaicViewPanel.Visibility == Visibility.Visible)
        {
            SetMosaicActive(false);
            SetMosaicActive(true);
        }
    }

    private void OnReplayClick(object sender, RoutedEventArgs e) => RestartLivePreview();

    private void OnVideoMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // With double-click switching on, single clicks do nothing; with it off, any click in the
        // video switches to the mosaic.
        if (AppSettings.LoadDoubleClickToSwitchView() && e.ClickCount < 2)
        {
            return;
        }

        ViewModeMosaicOption.IsChecked = true;
    }

    private void OnVideoMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Used only with double-click switching on, so the switch happens on the second press.
        if (e.ClickCount < 2 || !AppSettings.LoadDoubleClickToSwitchView())
        {
            return;
        }

        ViewModeMosaicOption.IsChecked = true;
    }

    private void OnZoomResetClick(object sender, RoutedEventArgs e) => VideoZoom.Reset();

    // la alerta de una cámara recoge la pulsación para que no llegue al cuadro o a la vista de cámara,
    // que reaccionan al mismo clic cambiando de vista o de selección.
    private void OnErrorTextMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>Clic en la alerta de una cámara (en el mosaico o en la vista de cámara sola): copia el mensaje al portapapeles.</summary>
    private void OnErrorTextClick(object sender, MouseButtonEventArgs e)
    {
        // Only a TextBlock holding text copies and consumes the click.
        if (sender is not TextBlock { Text.Length: > 0 } error)
        {
            return;
        }

        e.Handled = true;
        // el portapapeles falla con cierta frecuencia (otra aplicación lo tiene tomado en ese instante, etc.), copiar
        // es algo secundario aquí y su fallo no debe tumbar la ventana.
        try
        {
            // Clipboard errors are swallowed.
            Clipboard.SetText(error.Text);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps one floating window per camera: a second request activates the existing one, and
    /// closing removes it from the dictionary.
    /// </summary>
    private void OnOpenFloatingWindowClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: CameraProfile camera } || _vm.ConnectedDevice is not { } device)
        {
            return;
        }

        if (_floatingWindows.TryGetValue(camera, out FloatingCameraWindow? existing))
        {
            existing.Activate();
            return;
        }

        // The window receives the stream index in effect when it opens, and this window as Owner.
        FloatingCameraWindow window = new(camera, device, _vm.StreamIndex) { Owner = this };
        window.Closed += (_, _) => _floatingWindows.Remove(camera);
        _floatingWindows[camera] = window;
        window.Show();
    }

    private void OnRenameCameraClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: CameraProfile camera })
        {
            return;
        }

        // Prompt returns null on cancel; any other text, including an empty string, is passed to
        // RenameCamera as is.
        string? input = AppDialog.Prompt(this, Strings.Live_RenameCameraTitle, Strings.Live_RenameCameraPrompt, camera.DisplayName);
        if (input is null)
        {
            return; // "Cancelar".
        }

        _vm.RenameCamera(camera, input);
    }

    private void OnResetCameraNameClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: CameraProfile camera })
        {
            return;
        }

        // null goes back to the camera's default name.
        _vm.RenameCamera(camera, null);
    }

    private void OnMosaicIncludedChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: CameraProfile camera } checkBox)
        {
            return;
        }

        // Unchecked and indeterminate both count as excluded.
        _vm.SetMosaicIncluded(camera, checkBox.IsChecked == true);
    }

    private void OnLogoClick(object sender, MouseButtonEventArgs e) => Shell.OpenUrl("https://vendor.example/nv");

    private void OnFenmevelLogoClick(object sender, MouseButtonEventArgs e) => Shell.OpenUrl("https://vendor.example");

    private void OnDonateClick(object sender, MouseButtonEventArgs e) => Shell.OpenUrl("https://www.paypal.com/donate/?hosted_button_id=DONATE_BUTTON_ID");

    // ---- pantalla completa ----

    private void OnFullScreenClick(object sender, RoutedEventArgs e) => SetFullScreen(!_fullScreen);

    /// <summary>
    /// Escape does something only while full screen.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (_fullScreen && e.Key == Key.Escape)
        {
            SetFullScreen(false);
        }
    }

    /// <summary>
    /// Hides the live side column, status bar and toolbar and makes the window borderless and
    /// maximized, keeping the previous style and state for the way back. Calls that do not change
    /// the mode return at once.
    /// </summary>
    private void SetFullScreen(bool enabled)
    {
        if (enabled == _fullScreen)
        {
            return;
        }

        _fullScreen = enabled;

        // en pantalla completa la columna derecha se queda a ancho 0.
        LiveSideColumn.Width = enabled ? new GridLength(0) : new GridLength(_liveSideExpanded ? LiveSideExpandedWidth : LiveSideCollapsedWidth);
        StatusBar.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        LiveToolbar.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;

        if (enabled)
        {
            _stateBeforeFullScreen = WindowState;
            _styleBeforeFullScreen = WindowStyle;
            // The style becomes None before the state changes to Maximized.
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _styleBeforeFullScreen;
            WindowState = _stateBeforeFullScreen;
        }
    }

    /// <summary>
    /// Captures the frame that the single view is currently showing.
    /// </summary>
    private void OnSaveSnapshotClick(object sender, RoutedEventArgs e)
        => SaveSnapshot(Video.Source as BitmapSource, _vm.SelectedCamera);

    /// <summary>Captura de un cuadro del mosaico desde su propio botón, a diferencia de la botonera principal (<see cref="OnSaveSnapshotClick"/>).</summary>
    private void OnMosaicTileCaptureClick(object sender, RoutedEventArgs e)
    {
        // Tile is the clicked element whose DataContext is a camera; its video panel is looked up
        // by the name TileVideo.
        if (sender is not FrameworkElement { DataContext: CameraProfile camera } tile)
        {
            return;
        }

        SaveSnapshot((tile.FindName("TileVideo") as VideoPanel)?.Source as BitmapSource, camera);
    }

    /// <summary>
    /// No frame gives a status message. Otherwise the frame is written as a new JPEG in the
    /// effective folder, created when missing, and any failure is logged and reported in the status
    /// bar.
    /// </summary>
    private void SaveSnapshot(BitmapSource? bitmap, CameraProfile? camera)
    {
        if (bitmap is null)
        {
            _vm.SetStatus(Strings.Snapshot_NoVideo);
            return;
        }

        try
        {
            string folder = EffectiveSnapshotFolder();
            string filePath = Path.Combine(folder, SnapshotFileName(camera));
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            JpegBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(filePath))
            {
                encoder.Save(stream);
            }

            Log.Write($"Captura guardada: {filePath}");
            _vm.SetStatus(string.Format(Strings.Snapshot_Saved, filePath));
        }
        catch (Exception ex)
        {
            Log.Error(nameof(OnSaveSnapshotClick), ex);
            _vm.SetStatus(string.Format(Strings.Snapshot_SaveFailed, ex.Message));
        }
    }

    /// <summary>
    /// Folder on the user's desktop, named with the localized captures folder name.
    /// </summary>
    private static string DefaultSnapshotFolder()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "NVR Viewer - " + Strings.Snapshot_FolderName);

    /// <summary>
    /// An empty or missing saved folder means the default.
    /// </summary>
    private static string EffectiveSnapshotFolder()
        => AppSettings.LoadSnapshotFolder() is { Length: > 0 } folder ? folder : DefaultSnapshotFolder();

    /// <summary>Los nombres del equipo y de la cámara son libres, se limpian los carácteres que Windows no admite en los nombres de archivo.</summary>
    private string SnapshotFileName(CameraProfile? camera)
    {
        // Without a connected device the name is empty, which the sanitizer turns into "-".
        string deviceName = SanitizeForFileName(_vm.ConnectedDevice?.Name ?? "");
        // The camera name is added only when the device has more than one camera, for example
        // "Office - Door" instead of just "Office".
        string name = _vm.Cameras.Count > 1 && camera is not null
            ? deviceName + " - " + SanitizeForFileName(camera.DisplayName)
            : deviceName;
        // The timestamp goes down to milliseconds, so quick successive captures get distinct
        // names.
        return $"{name} - {DateTime.Now:yyyyMMdd_HHmmss_fff}.jpg";
    }

    /// <summary>
    /// Replaces every character Windows forbids in file names with '_' and trims spaces; "A/B "
    /// becomes "A_B", and a blank result becomes "-".
    /// </summary>
    private static string SanitizeForFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string name = new(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return name.Trim().Length == 0 ? "-" : name.Trim();
    }

    private void RefreshSnapshotFolderDisplay()
    {
        SnapshotFolderText.Text = EffectiveSnapshotFolder();
        // The reset button is shown only when a custom folder is saved.
        ResetSnapshotFolderButton.Visibility = AppSettings.LoadSnapshotFolder() is { Length: > 0 }
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnChooseSnapshotFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog opens at the folder in use now.
            OpenFolderDialog dialog = new()
            {
                InitialDirectory = EffectiveSnapshotFolder(),
            };

            // Cancelling leaves the setting untouched.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            AppSettings.SaveSnapshotFolder(dialog.FolderName);
            Log.Write($"Carpeta de capturas cambiada a '{dialog.FolderName}'");
            RefreshSnapshotFolderDisplay();
        }
        catch (Exception ex)
        {
            Log.Error(nameof(OnChooseSnapshotFolderClick), ex);
        }
    }

    private void OnResetSnapshotFolderClick(object sender, RoutedEventArgs e)
    {
        // null clears the custom folder, so EffectiveSnapshotFolder falls back to the desktop
        // default.
        AppSettings.SaveSnapshotFolder(null);
        Log.Write("Carpeta de capturas restablecida a la ubicación por defecto");
        RefreshSnapshotFolderDisplay();
    }

    // ---- vista en mosaico (pestaña "En directo") ----

    private void ClearMosaic()
    {
        // Handlers are removed before disposal so no late status updates reach the cameras.
        foreach ((RtspDecoder decoder, Action<string> onStatus) in _mosaic.Values)
        {
            decoder.StatusChanged -= onStatus;
            decoder.Dispose();
        }

        _mosaic.Clear();
    }

    private void OnMosaicPanelLoaded(object sender, RoutedEventArgs e)
    {
        // Each tile starts its decoder when it loads.
        if (sender is VideoPanel panel)
        {
            AttachMosaicTile(panel);
        }
    }

    private void OnMosaicPanelDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Before loading, a DataContext change is ignored because Loaded will attach the tile
        // anyway.
        if (sender is not VideoPanel panel || !panel.IsLoaded)
        {
            return;
        }

        AttachMosaicTile(panel);
    }

    /// <summary>
    /// Gives a tile its own decoder for the camera in its DataContext, first disposing any decoder
    /// it held. With no camera or no connected device the tile stays empty.
    /// </summary>
    private void AttachMosaicTile(VideoPanel panel)
    {
        if (_mosaic.Remove(panel, out (RtspDecoder Decoder, Action<string> OnStatus) previous))
        {
            panel.Detach();
            previous.Decoder.StatusChanged -= previous.OnStatus;
            previous.Decoder.Dispose();
        }

        if (panel.DataContext is not CameraProfile camera)
        {
            return;
        }

        if (_vm.ConnectedDevice is not { } device)
        {
            return;
        }

        Uri? stream = camera.StreamUri(_vm.StreamIndex);
        if (stream is null)
        {
            // With no stream URI the camera only gets a status and the tile stays without a
            // decoder.
            camera.StatusText = Strings.Live_NoVideo; // sin flujo que abrir: solo se avisa en el cuadro.
            return;
        }

        Uri uri = RtspDecoder.WithCredentials(stream, device.User, device.Password);
        RtspDecoder decoder = new();
        // The callback applies only while this decoder is still the one mapped to the panel, so a
        // replaced or removed decoder cannot overwrite the status.
        Action<string> onStatus = message => Dispatcher.BeginInvoke(() =>
        {
            if (!_mosaic.TryGetValue(panel, out (RtspDecoder Decoder, Action<string> OnStatus) entry)
                || !ReferenceEquals(entry.Decoder, decoder))
            {
                return;
            }

            bool hasMessage = !string.IsNullOrEmpty(message);
            if (hasMessage && string.IsNullOrEmpty(camera.StatusText))
            {
                Log.Write($"{camera.DisplayName}: {message}");
            }
            else if (!hasMessage)
            {
                Log.Write($"{camera.DisplayName}: señal en vivo");
            }

            camera.StatusText = hasMessage ? message : null;
        });

        decoder.StatusChanged += onStatus;
        // Registered before the delayed start so StartMosaicDecoder finds it when its turn comes.
        _mosaic[panel] = (decoder, onStatus);
        // el rotulo solo sirve cuando esta camara realmente tiene dos flujos.
        panel.StreamLabel = _vm.StreamIndex == 1 && camera.HasSubStream
            ? Strings.Live_StreamSecondary : Strings.Live_StreamPrincipal;
        // The stream label and attach come before Start, as in the single view.
        panel.Attach(decoder);

        // arrancar todos los decodificadores a la vez exige mucha CPU de golpe: se escalonan de uno en uno.
        StartMosaicDecoder(panel, decoder, uri, _vm.MosaicCameras.IndexOf(camera));
    }

    /// <summary>
    /// Waits 350 ms per position in the mosaic list: position 4 waits 1400 ms, while 0, or −1 for a
    /// camera not in the list, starts at once. After the wait it starts only if the panel still
    /// maps to this decoder.
    /// </summary>
    private async void StartMosaicDecoder(VideoPanel panel, RtspDecoder decoder, Uri uri, int index)
    {
        try
        {
            if (index > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(350 * index));
            }

            if (!_mosaic.TryGetValue(panel, out (RtspDecoder Decoder, Action<string> OnStatus) entry)
                || !ReferenceEquals(entry.Decoder, decoder))
            {
                return; // el cuadro se ha descargado (cambio de vista, página...) mientras esperaba su turno.
            }

            decoder.Start(uri);
        }
        catch (Exception ex)
        {
            Log.Error(nameof(StartMosaicDecoder), ex);
        }
    }

    /// <summary>
    /// The tile is detached, and its decoder, if the map still holds it, is unsubscribed and
    /// disposed; a decoder promoted to the single view is no longer in the map and survives.
    /// </summary>
    private void OnMosaicPanelUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not VideoPanel panel)
        {
            return;
        }

        panel.Detach();
        if (_mosaic.Remove(panel, out (RtspDecoder Decoder, Action<string> OnStatus) entry))
        {
            entry.Decoder.StatusChanged -= entry.OnStatus;
            entry.Decoder.Dispose();
        }
    }

    private void OnMosaicTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Every press records the drag start and clears the drag flag.
        _mosaicDragStart = e.GetPosition(null);
        _mosaicDragging = false;

        // con "Doble clic para cambiar de vista" activo, el doble clic actúa ya al bajar el botón: se selecciona
        // la cámara y se cambia a vista de cámara de golpe.
        if (e.ClickCount < 2 || !AppSettings.LoadDoubleClickToSwitchView())
        {
            return;
        }

        if (sender is not FrameworkElement { DataContext: CameraProfile camera })
        {
            return;
        }

        _mosaicDragging = true; // el segundo clic puede traer un leve movimiento, que no debe arrancar un arrastre.
        _suppressLivePreviewInvalidated = true; // no reiniciar el vídeo: el cambio de vista reutiliza el decodificador del cuadro.
        try
        {
            // Selecting the camera with invalidation suppressed stops a reconnect, so
            // OnViewModeChanged can take over the tile's decoder.
            _vm.SelectedCamera = camera;
        }
        finally
        {
            _suppressLivePreviewInvalidated = false;
        }

        // Checking the camera option runs OnViewModeChanged, which tries TryPromoteMosaicDecoder.
        ViewModeCameraOption.IsChecked = true;
    }

    private void OnMosaicTileMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (sender is not FrameworkElement { DataContext: CameraProfile camera } tile)
        {
            return;
        }

        Point position = e.GetPosition(null);
        // A drag starts once the pointer moves 14 units in either axis: from (100,100) to
        // (110,115) starts, because Y moved 15.
        if (Math.Abs(position.X - _mosaicDragStart.X) < 14
            && Math.Abs(position.Y - _mosaicDragStart.Y) < 14)
        {
            return;
        }

        _mosaicDragging = true;
        // DoDragDrop returns only when the drag ends; the flag makes the following click do
        // nothing.
        DragDrop.DoDragDrop(tile, camera, DragDropEffects.Move);
    }

    private void OnMosaicTileClick(object sender, MouseButtonEventArgs e)
    {
        // A click that ended a drag, or followed a double-click switch, is consumed here and
        // clears the flag.
        if (_mosaicDragging)
        {
            _mosaicDragging = false;
            return;
        }

        if (sender is not FrameworkElement { DataContext: CameraProfile camera })
        {
            return;
        }

        // With double-click switching on, single clicks do nothing; otherwise a single click
        // selects the camera and switches to the single view.
        if (AppSettings.LoadDoubleClickToSwitchView() && e.ClickCount < 2)
        {
            return;
        }

        _suppressLivePreviewInvalidated = true;
        try
        {
            _vm.SelectedCamera = camera;
        }
        finally
        {
            _suppressLivePreviewInvalidated = false;
        }

        ViewModeCameraOption.IsChecked = true;
    }

    private void OnMosaicTileDrop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CameraProfile target })
        {
            return;
        }

        if (e.Data.GetData(typeof(CameraProfile)) is not CameraProfile dragged)
        {
            return;
        }

        // Both tiles must hold cameras; the view model reorders the mosaic collection, which also
        // recalculates the layout.
        _vm.ReorderMosaic(dragged, target);
    }

    /// <summary>Solo se arranca el mosaico cuando realmente se está viendo, para no consumir recursos en segundo plano.</summary>
    private void SetMosaicActive(bool active) => MosaicItems.ItemsSource = active ? _vm.MosaicCameras : null;

    // ---- distribución personalizada del mosaico ----

    private void OnMosaicColumnsChanged(object sender, RoutedEventArgs e)
    {
        // Each column option carries its count in Tag; an option without a numeric tag does
        // nothing.
        if (sender is not RadioButton { Tag: string tag } || !int.TryParse(tag, out int columns))
        {
            return;
        }

        MosaicColumns = columns;
        AppSettings.SaveMosaicColumns(columns);
        // The layout is recalculated right away because the row count and height depend on the
        // column count.
        UpdateMosaicLayout();
    }

    private void OnMosaicScrollSizeChanged(object sender, SizeChangedEventArgs e) => UpdateMosaicLayout();

    /// <summary>
    /// Ajusta filas y alto del mosaico. En automático el mosaico ocupa el alto visible; con columnas fijas,
    /// el alto sale de celdas 16:9 del ancho disponible por columna, y se hace scroll cuando no caben todas.
    /// </summary>
    private void UpdateMosaicLayout()
    {
        // Automatic layout uses no fixed rows and fills the visible height less the vertical
        // margins, or NaN when that is not positive.
        if (MosaicColumns <= 0)
        {
            MosaicRows = 0;
            double margin = MosaicItems.Margin.Top + MosaicItems.Margin.Bottom;
            double height = MosaicScroll.ActualHeight - margin;
            MosaicGridHeight = height > 0 ? height : double.NaN;
            return;
        }

        int count = _vm.MosaicCameras.Count;
        // Ceiling division: 7 cameras in 3 columns gives (7 + 2) / 3 = 3 rows.
        int rows = count == 0 ? 0 : (count + MosaicColumns - 1) / MosaicColumns;
        MosaicRows = rows;

        double horizontalMargin = MosaicItems.Margin.Left + MosaicItems.Margin.Right;
        // When the vertical scroll bar shows, its thickness is taken from the usable width.
        double scrollBarWidth = MosaicScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible
            ? (double)FindResource("ScrollBarThickness")
            : 0;
        double width = MosaicScroll.ActualWidth - horizontalMargin - scrollBarWidth;
        if (rows == 0 || width <= 0)
        {
            MosaicGridHeight = double.NaN;
            return;
        }

        double cellWidth = width / MosaicColumns;
        // Each row is 9/16 of a cell's width: 1200 units wide in 3 columns gives 400-wide cells,
        // 225 per row, and 675 for 3 rows.
        MosaicGridHeight = cellWidth * 0.5625 * rows; // 16:9 exactos (9/16 = 0.5625).
    }

    // ---- pestaña "En directo" ----

    private void OnViewModeChanged(object sender, RoutedEventArgs e)
    {
        // Tag 1 is the mosaic and any other number the single-camera view.
        if (sender is not RadioButton { Tag: string tag } || !int.TryParse(tag, out int mode))
        {
            return;
        }

        bool mosaic = mode == 1;
        SingleCameraView.Visibility = mosaic ? Visibility.Collapsed : Visibility.Visible;
        MosaicViewPanel.Visibility = mosaic ? Visibility.Visible : Visibility.Collapsed;

        // opción: la vista de una cámara fuerza el stream principal; al volver al mosaico se recupera el que había.
        bool restartPreview = false;
        // Forcing the main stream remembers the previous index. Checking the main option runs
        // OnStreamOptionChanged, which saves index 0; the mosaic is already hidden, so it does not
        // reload it.
        if (!mosaic && AppSettings.LoadSingleViewForcesMainStream() && _vm.StreamIndex != 0)
        {
            _preSingleStreamIndex = _vm.StreamIndex;
            StreamPrincipalOption.IsChecked = true; // con la URL cambiada hay que reconectar, ver más abajo.
            restartPreview = true;
        }
        else if (mosaic && _preSingleStreamIndex is { } previous)
        {
            // Coming back to the mosaic selects the remembered stream again, so its option handler
            // reloads the visible mosaic with that stream.
            _preSingleStreamIndex = null;
            (previous == 1 ? StreamSecondaryOption : StreamPrincipalOption).IsChecked = true;
        }

        Visibility singleControlsVisibility = mosaic ? Visibility.Collapsed : Visibility.Visible;
        ReplayButton.Visibility = singleControlsVisibility;
        CaptureButton.Visibility = singleControlsVisibility;
        MosaicGridTrack.Visibility = mosaic ? Visibility.Visible : Visibility.Collapsed;
        // The mosaic's tiles exist only while it is visible; hiding it unloads them and disposes
        // their decoders.
        SetMosaicActive(mosaic);

        if (mosaic)
        {
            // The single view's decoder is released whenever the mosaic is shown.
            StopLivePreview();
        }
        else
        {
            // reutiliza el decodificador que ya estaba dentro de la vista del mosaico, si es que era esta la
            // camara que ahora mismo se esta viendo (ver TryPromoteMosaicDecoder), solo si no se acaba
            // de forzar el stream principal, en cuyo caso hay que reconectarse para cambiar la URL RTSP de todas formas.
            if (restartPreview || _vm.SelectedCamera is not { } selectedCamera || !TryPromoteMosaicDecoder(selectedCamera))
            {
                // A new connection is made when the main stream was just forced, when no camera is
                // selected, or when no playing tile could be promoted.
                RestartLivePreview();
            }
        }

        // Saved so the next start opens in the same view.
        AppSettings.SaveLastViewMosaic(mosaic);
    }

    // ---- barras laterales izquierda y derecha ----

    private void OnNavSectionChecked(object sender, RoutedEventArgs e)
    {
        // Tags 0, 1 and 2 select the Devices, Live and Config sections.
        if (sender is not RadioButton { Tag: string tag } || !int.TryParse(tag, out int section))
        {
            return;
        }

        DevicesSection.Visibility = section == 0 ? Visibility.Visible : Visibility.Collapsed;
        LiveSection.Visibility = section == 1 ? Visibility.Visible : Visibility.Collapsed;
        ConfigSection.Visibility = section == 2 ? Visibility.Visible : Visibility.Collapsed;

        // Entering Live starts whichever view is visible; leaving it stops both, so no stream runs
        // while another section is shown.
        if (section == 1)
        {
            if (MosaicViewPanel.Visibility == Visibility.Visible)
            {
                SetMosaicActive(true);
            }
            else
            {
                RestartLivePreview();
            }
        }
        else
        {
            StopLivePreview();
            SetMosaicActive(false);
        }
    }

    private void OnNavToggleClick(object sender, RoutedEventArgs e) => SetNavExpanded(!_navExpanded);

    private void SetNavExpanded(bool expanded)
    {
        _navExpanded = expanded;
        // Collapsing hides the title and labels, leaving only the icons in the narrow column.
        NavColumn.Width = new GridLength(_navExpanded ? NavExpandedWidth : NavCollapsedWidth);

        Visibility labels = _navExpanded ? Visibility.Visible : Visibility.Collapsed;
        NavAppTitle.Visibility = labels;
        NavDevicesLabel.Visibility = labels;
        NavLiveLabel.Visibility = labels;
        NavConfigLabel.Visibility = labels;

        // Stored as collapsed rather than expanded, matching what OnLoaded reads back.
        AppSettings.SaveNavCollapsed(!_navExpanded);
    }

    private void OnLiveSideToggleClick(object sender, RoutedEventArgs e) => SetLiveSideExpanded(!_liveSideExpanded);

    private void SetLiveSideExpanded(bool expanded)
    {
        _liveSideExpanded = expanded;
        // Collapsed keeps only the toggle column; full screen overrides this width while active.
        LiveSideColumn.Width = new GridLength(_liveSideExpanded ? LiveSideExpandedWidth : LiveSideCollapsedWidth);

        Visibility visibility = _liveSideExpanded ? Visibility.Visible : Visibility.Collapsed;
        LiveSideHeaderText.Visibility = visibility;
        LiveSideContent.Visibility = visibility;

        // The chevron points left to collapse when expanded, and right to expand when collapsed.
        LiveSideToggleIcon.Text = (string)FindResource(_liveSideExpanded ? "IconChevronLeft" : "IconChevronRight");
        AppSettings.SaveLiveSideCollapsed(!_liveSideExpanded);
    }
}
