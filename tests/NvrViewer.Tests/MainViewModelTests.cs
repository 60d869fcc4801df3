/*
 * Runs MainViewModel against the RecorderStub recorder the tests start, with the device store
 * cleared first. ConnectedViewModel adds a recorder through AddDeviceCommand and copies the stub's
 * address and credentials into it. ConnectedAgain imitates the next start: it builds a fresh view
 * model that reads the store and reconnects to the recorder connected last. Persistence is checked
 * only by reading it back through a new MainViewModel.
 */
using System.Globalization;
using NvrViewer.Models;
using NvrViewer.Resources;
using NvrViewer.Services;
using NvrViewer.ViewModels;

namespace NvrViewer.Tests;

/// <summary>The recorder list and the connection, through MainViewModel as MainWindow uses it.</summary>
public class MainViewModelTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the store is cleared before each one and
    /// recorders saved in one test do not leak into the next.
    /// </summary>
    public MainViewModelTests() => TestEnvironment.ClearStore();

    private static async Task<MainViewModel> ConnectedViewModel(RecorderStub.Recorder recorder)
    {
        var vm = new MainViewModel();
        vm.AddDeviceCommand.Execute(null);
        var device = vm.SelectedDevice!;
        var wanted = TestEnvironment.DeviceFor(recorder);
        (device.Host, device.OnvifPort, device.User, device.Password) = (wanted.Host, wanted.OnvifPort, wanted.User, wanted.Password);
        await vm.ConnectAsync(device);
        return vm;
    }

    [Fact]
    public void RecordersAreAddedEditedAndRemovedAndFoundAgain()
    {
        var vm = new MainViewModel();
        vm.AddDeviceCommand.Execute(null);
        vm.SelectedDevice!.Name = "Garage";
        vm.SelectedDevice.Host = "garage.lan";
        vm.AddDeviceCommand.Execute(null);
        vm.SelectedDevice!.Name = "Shop";
        vm.SelectedDevice.Password = "secret";

        // A second view model reads the list back from the store, which shows that the edits made
        // through the properties were saved.
        var again = new MainViewModel();
        Assert.Equal(new[] { "Garage", "Shop" }, again.Devices.Select(d => d.Name));
        Assert.Equal("garage.lan", again.Devices[0].Host);
        Assert.Equal("secret", again.Devices[1].Password);

        again.SelectedDevice = again.Devices[0];
        Assert.True(again.RemoveDeviceCommand.CanExecute(null));
        again.RemoveDeviceCommand.Execute(null);
        Assert.Equal("Shop", Assert.Single(new MainViewModel().Devices).Name);
    }

    [Fact]
    public async Task ConnectingOverOnvifPairsEachCamerasMainAndSubStream()
    {
        using var recorder = TestEnvironment.StartRecorder();
        var vm = await ConnectedViewModel(recorder);

        Assert.True(vm.IsConnected);
        Assert.Contains("NVR stand-in", vm.StatusText);
        Assert.Equal(new[] { "Camera 01", "Camera 02", "Camera 03" }, vm.Cameras.Select(c => c.DisplayName));
        var second = vm.Cameras[1];
        Assert.Equal(new Uri("rtsp://127.0.0.1:554/Streaming/Channels/201"), second.StreamUri(0));
        Assert.Equal(new Uri("rtsp://127.0.0.1:554/Streaming/Channels/202"), second.StreamUri(1));
        // The stub numbers profiles camera*100+stream, so camera 2's main and sub profiles, 201
        // and 202, end up in one CameraProfile.
        Assert.Equal(("Profile_201", "Profile_202"), (second.MainProfileToken, second.SubProfileToken));
        Assert.Same(vm.Cameras[0], vm.SelectedCamera);
        // With nothing saved, every camera is in the mosaic, in camera order.
        Assert.Equal(vm.Cameras, vm.MosaicCameras);
    }

    [Fact]
    public async Task OnvifSignsItsRequestsWithAGregorianTimeUnderAnyCulture()
    {
        // The Thai culture uses the Buddhist calendar by default, so a Created time written with
        // the current culture would fall outside the stub's five-minute window and fail the digest
        // check.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        using var recorder = TestEnvironment.StartRecorder();
        var vm = await ConnectedViewModel(recorder);

        Assert.Contains("NVR stand-in", vm.StatusText);
    }

    [Fact]
    public async Task CancellingWhileTheCamerasAreListedStopsTheListing()
    {
        using var recorder = TestEnvironment.StartRecorder();
        using var cancel = new CancellationTokenSource();
        // The handler runs inside the stub while it serves the first GetStreamUri, so the token is
        // cancelled partway through the listing.
        recorder.OnvifCalled += call => { if (call == "GetStreamUri") cancel.Cancel(); };
        using var onvif = new OnvifClient(TestEnvironment.DeviceFor(recorder));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => onvif.GetCameraProfilesAsync(cancel.Token));
    }

    [Fact]
    public async Task AnIsapiOnlyRecorderConnectsOverIsapi()
    {
        // With --isapi-only, the stub answers 404 under /onvif/, so ConnectAsync falls back to
        // ISAPI.
        using var recorder = TestEnvironment.StartRecorder("--isapi-only");
        var vm = await ConnectedViewModel(recorder);

        Assert.True(vm.IsConnected);
        Assert.Contains("ISAPI", vm.StatusText);
        Assert.Equal(new[] { 1, 2, 3 }, vm.Cameras.Select(c => c.Number));
        Assert.Equal("Camera 03", vm.Cameras[2].DisplayName);
        Assert.True(vm.Cameras[2].Online);
        // 302 is camera 3's sub stream, the same path the stub's ONVIF answer would give.
        Assert.Equal(new Uri("rtsp://127.0.0.1:554/Streaming/Channels/302"), vm.Cameras[2].StreamUri(1));
    }

    [Fact]
    public async Task AWrongPasswordConnectsNothingAndTheStatusSaysWhy()
    {
        using var recorder = TestEnvironment.StartRecorder();
        var vm = new MainViewModel();
        var device = TestEnvironment.DeviceFor(recorder, password: "wrong");

        await vm.ConnectAsync(device);

        Assert.False(vm.IsConnected);
        Assert.False(vm.IsBusy);
        Assert.Empty(vm.Cameras);
        // The status carries the ONVIF fault reason from the stub's digest check together with the
        // ISAPI error text.
        Assert.Contains("Sender not authorized", vm.StatusText);
        Assert.Contains(Strings.Isapi_NoChannels, vm.StatusText);
    }

    [Fact]
    public async Task ACameraIsRenamedAndGetsItsNameBack()
    {
        using var recorder = TestEnvironment.StartRecorder();
        var vm = await ConnectedViewModel(recorder);
        var camera = vm.Cameras[0];

        vm.RenameCamera(camera, "  Front door ");
        Assert.Equal("Front door", camera.DisplayName);
        var again = await ConnectedAgain(vm);
        Assert.Equal("Front door", again.Cameras[0].DisplayName);

        again.RenameCamera(again.Cameras[0], null);
        Assert.Equal("Camera 01", again.Cameras[0].DisplayName);
        Assert.Equal("Camera 01", (await ConnectedAgain(again)).Cameras[0].DisplayName);
    }

    [Fact]
    public async Task TheMosaicKeepsItsMembersAndOrderAcrossConnections()
    {
        using var recorder = TestEnvironment.StartRecorder();
        var vm = await ConnectedViewModel(recorder);
        int changes = 0;
        vm.MosaicCameras.CollectionChanged += (_, _) => changes++;

        vm.SetMosaicIncluded(vm.Cameras[1], false);
        // The cameras are 1, 2, 3; with 2 hidden, dragging 3 onto 1 saves the order 3, 1, 2 and
        // shows 3, 1.
        vm.ReorderMosaic(vm.Cameras[2], vm.Cameras[0]);
        Assert.Equal(new[] { 3, 1 }, vm.MosaicCameras.Select(c => c.Number));
        Assert.True(changes > 0);

        var again = await ConnectedAgain(vm);
        Assert.Equal(new[] { 3, 1 }, again.MosaicCameras.Select(c => c.Number));
        Assert.False(again.Cameras[1].IsInMosaic);

        again.SetMosaicIncluded(again.Cameras[1], true);
        // Camera 2 reappears at its saved place, after 3 and 1.
        Assert.Equal(new[] { 3, 1, 2 }, again.MosaicCameras.Select(c => c.Number));
    }

    /// <summary>A new view model, as at the next start, connected to the recorder connected last.</summary>
    private static async Task<MainViewModel> ConnectedAgain(MainViewModel previous)
    {
        var vm = new MainViewModel();
        await vm.ConnectAsync(vm.FindLastConnectedDevice()!);
        // The status text is the assertion message, so a failed reconnect says why.
        Assert.True(vm.IsConnected, vm.StatusText);
        return vm;
    }
}
