/*
 * Keeps the recorder list loaded from DeviceStore and writes it back after adds, removals, camera
 * renames, mosaic edits and property changes of the recorders it subscribes to. ConnectAsync drops
 * the previous connection, fetches cameras over ONVIF or else ISAPI, applies that recorder's saved
 * names and mosaic membership, and fills Cameras. SyncMosaic then derives MosaicCameras from
 * Cameras. IsBusy rejects overlapping connects and, together with SelectedDevice, decides whether
 * ConnectCommand is enabled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using NvrViewer.Models;
using NvrViewer.Resources;
using NvrViewer.Services;

namespace NvrViewer.ViewModels;

/// <summary>
/// The main window's state: the recorder list, the connection, the cameras of the connected
/// recorder and the mosaic. Everything the user sets per recorder is saved through DeviceStore.
/// </summary>
public sealed class MainViewModel : Observable
{
    private NvrDevice? _selectedDevice;
    private NvrDevice? _connectedDevice;
    private CameraProfile? _selectedCamera;
    private int _streamIndex;
    private bool _isBusy;
    private string _statusText = "";

    public MainViewModel()
    {
        Devices = new ObservableCollection<NvrDevice>(DeviceStore.LoadAll());
        foreach (NvrDevice device in Devices)
            device.PropertyChanged += OnDevicePropertyChanged;
        AddDeviceCommand = new RelayCommand(AddDevice, () => true);
        RemoveDeviceCommand = new RelayCommand(RemoveSelectedDevice, () => SelectedDevice is not null);
        // The returned task is discarded, so the command returns at once; connection failures are
        // caught inside ConnectAsync and reach the user through StatusText.
        ConnectCommand = new RelayCommand(() => _ = ConnectAsync(SelectedDevice!), () => SelectedDevice is not null && !IsBusy);
        SelectedDevice = Devices.FirstOrDefault();
    }

    public ObservableCollection<NvrDevice> Devices { get; }

    public ObservableCollection<CameraProfile> Cameras { get; } = new();

    /// <summary>The cameras the mosaic shows, in its order. The same collection for the view model's whole life.</summary>
    public ObservableCollection<CameraProfile> MosaicCameras { get; } = new();

    public RelayCommand AddDeviceCommand { get; }

    public RelayCommand RemoveDeviceCommand { get; }

    public RelayCommand ConnectCommand { get; }

    /// <summary>Raised when the camera or the stream that the single view shows changes.</summary>
    public event EventHandler? LivePreviewInvalidated;

    public NvrDevice? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (!Set(ref _selectedDevice, value)) return;
            RemoveDeviceCommand.RaiseCanExecuteChanged();
            ConnectCommand.RaiseCanExecuteChanged();
        }
    }

    public NvrDevice? ConnectedDevice
    {
        get => _connectedDevice;
        private set
        {
            // IsConnected is computed from ConnectedDevice, so its change notification has to be
            // raised here by hand.
            if (Set(ref _connectedDevice, value))
                OnPropertyChanged(nameof(IsConnected));
        }
    }

    public bool IsConnected => ConnectedDevice is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
                ConnectCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public CameraProfile? SelectedCamera
    {
        get => _selectedCamera;
        set
        {
            if (Set(ref _selectedCamera, value))
                LivePreviewInvalidated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>0 for the main stream, 1 for the sub stream.</summary>
    public int StreamIndex
    {
        get => _streamIndex;
        set
        {
            if (Set(ref _streamIndex, value))
                LivePreviewInvalidated?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetStatus(string text) => StatusText = text;

    public NvrDevice? FindLastConnectedDevice()
        => Devices.Where(d => d.LastConnectedUtc is not null).MaxBy(d => d.LastConnectedUtc);

    /// <summary>
    /// Connects to the recorder over ONVIF and, where that fails, over ISAPI, and lists its
    /// cameras with the names and the mosaic saved for it. The status line tells the outcome.
    /// </summary>
    public async Task ConnectAsync(NvrDevice device)
    {
        // A second call while one is running returns at once without touching the status;
        // ConnectCommand is also disabled through IsBusy.
        if (IsBusy) return;
        IsBusy = true;
        // The old connection is dropped before the attempt, so a failed connect leaves nothing
        // connected rather than the previous recorder.
        Disconnect();
        SetStatus(string.Format(Strings.Status_Connecting, device.Name));
        try
        {
            List<CameraProfile> cameras;
            string source;
            try
            {
                using var onvif = new OnvifClient(device);
                source = await onvif.GetDeviceInformationAsync();
                cameras = await onvif.GetCameraProfilesAsync();
            }
            catch (Exception onvifError)
            {
                Log.Write($"ONVIF falló con {device.Name} ({device.Host}): {onvifError.Message}");
                try
                {
                    using var isapi = new IsapiClient(device);
                    cameras = await isapi.GetChannelsAsync();
                    source = "ISAPI";
                }
                catch (Exception isapiError)
                {
                    Log.Write($"ISAPI falló con {device.Name} ({device.Host}): {isapiError.Message}");
                    // Both error messages go into the status; the finally below still clears
                    // IsBusy after this return.
                    SetStatus(string.Format(Strings.Status_ConnectFailed, device.Name, onvifError.Message, isapiError.Message));
                    return;
                }
            }

            foreach (CameraProfile camera in cameras)
            {
                // Names and mosaic membership are keyed by camera number. A camera with no saved
                // name gets null, so the recorder's name shows, and any camera not in MosaicHidden
                // joins the mosaic, including cameras seen for the first time.
                camera.CustomName = device.CameraNames.GetValueOrDefault(camera.Number);
                camera.IsInMosaic = !device.MosaicHidden.Contains(camera.Number);
                Cameras.Add(camera);
            }

            // ConnectedDevice must be set before SyncMosaic, which reads the saved order from it;
            // while it is null an empty order would be used.
            ConnectedDevice = device;
            device.LastConnectedUtc = DateTime.UtcNow;
            SyncMosaic();
            SelectedCamera = Cameras.FirstOrDefault();
            Log.Write($"Conectado a {device.Name} ({device.Host}) por {source}: {cameras.Count} cámaras");
            SetStatus(string.Format(Strings.Status_Connected, device.Name, source, cameras.Count));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Gives the camera the user's name, or back the recorder's with null or blank.</summary>
    public void RenameCamera(CameraProfile camera, string? name)
    {
        // Example: "  Front door " is stored as "Front door"; null, "" or only spaces clear the
        // custom name.
        camera.CustomName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        if (ConnectedDevice is not { } device) return;
        if (camera.CustomName is null)
            device.CameraNames.Remove(camera.Number);
        else
            device.CameraNames[camera.Number] = camera.CustomName;
        Save();
    }

    public void SetMosaicIncluded(CameraProfile camera, bool included)
    {
        camera.IsInMosaic = included;
        if (ConnectedDevice is not { } device) return;
        // Removing first and adding only when excluded keeps at most one entry per number,
        // whatever the previous state.
        device.MosaicHidden.Remove(camera.Number);
        if (!included)
            device.MosaicHidden.Add(camera.Number);
        SyncMosaic();
        Save();
    }

    /// <summary>Puts the dragged camera where the target is in the mosaic's order.</summary>
    public void ReorderMosaic(CameraProfile dragged, CameraProfile target)
    {
        if (ConnectedDevice is not { } device || ReferenceEquals(dragged, target)) return;
        // The order covers every camera, hidden ones included, so a hidden camera keeps its place
        // and comes back there when it is included again.
        List<CameraProfile> order = MosaicOrdering.Order(Cameras, device.MosaicOrder);
        // The target's index is taken before the dragged camera is removed. With the order 1, 2,
        // 3, dragging 3 onto 1 gives index 0 and the order 3, 1, 2. Dragging 1 onto 3 gives index
        // 2; inserting into 2, 3 then gives 2, 3, 1, so a camera moved forward lands after its
        // target.
        int targetIndex = order.IndexOf(target);
        // If either camera is missing from the order, nothing is saved; the removal only touched
        // this local list.
        if (!order.Remove(dragged) || targetIndex < 0) return;
        order.Insert(targetIndex, dragged);
        device.MosaicOrder = order.Select(c => c.Number).ToList();
        SyncMosaic();
        Save();
    }

    private void Disconnect()
    {
        ConnectedDevice = null;
        SelectedCamera = null;
        Cameras.Clear();
        MosaicCameras.Clear();
    }

    /// <summary>
    /// Brings MosaicCameras in line with the saved order and membership by moving, inserting and
    /// removing items, so that tiles which stay keep playing.
    /// </summary>
    private void SyncMosaic()
    {
        var wanted = MosaicOrdering.Order(Cameras, ConnectedDevice?.MosaicOrder ?? new List<int>())
            .Where(c => c.IsInMosaic).ToList();
        // After step i, the first i+1 tiles match wanted, and tiles that are no longer wanted
        // drift past the end. Example: with tiles 1, 2, 3 and wanted 3, 1, camera 3 moves from 2
        // to 0, giving 3, 1, 2; camera 1 is already at 1; the trim below removes 2.
        for (int i = 0; i < wanted.Count; i++)
        {
            int current = MosaicCameras.IndexOf(wanted[i]);
            if (current < 0)
                MosaicCameras.Insert(i, wanted[i]);
            else if (current != i)
                MosaicCameras.Move(current, i);
        }

        while (MosaicCameras.Count > wanted.Count)
            MosaicCameras.RemoveAt(MosaicCameras.Count - 1);
    }

    private void AddDevice()
    {
        var device = new NvrDevice { Name = Strings.Devices_NewName };
        // Subscribing here, as the constructor does for loaded recorders, makes later edits to the
        // new recorder save the list.
        device.PropertyChanged += OnDevicePropertyChanged;
        Devices.Add(device);
        SelectedDevice = device;
        Save();
    }

    private void RemoveSelectedDevice()
    {
        if (SelectedDevice is not { } device) return;
        device.PropertyChanged -= OnDevicePropertyChanged;
        if (ReferenceEquals(device, ConnectedDevice))
            Disconnect();
        Devices.Remove(device);
        SelectedDevice = Devices.FirstOrDefault();
        Save();
    }

    /// <summary>
    /// Any change to any subscribed recorder rewrites the whole list through DeviceStore.
    /// </summary>
    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e) => Save();

    private void Save() => DeviceStore.SaveAll(Devices);
}
