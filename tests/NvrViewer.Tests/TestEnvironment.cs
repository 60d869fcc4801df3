using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NvrViewer.Models;
using RecorderStub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NvrViewer.Tests;

/// <summary>Keeps the tests' files out of the user's folders and gives them a recorder stand-in.</summary>
internal static class TestEnvironment
{
    public const string User = "admin";
    public const string Password = "p@ss:w/rd";

    [ModuleInitializer]
    internal static void RedirectApplicationData()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nvrviewer-tests-" + Environment.ProcessId)).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Environment.SetEnvironmentVariable("APPDATA", folder);
    }

    /// <summary>Forgets every saved recorder, so that each test starts with an empty list.</summary>
    public static void ClearStore()
    {
        Directory.CreateDirectory(Log.Dir);
        File.Delete(Path.Combine(Log.Dir, "devices.json"));
    }

    /// <summary>The checkout's top folder, found from the test assembly's place in tests/NvrViewer.Tests/bin.</summary>
    public static string RepositoryRoot { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static Recorder StartRecorder(params string[] extra)
        => Recorder.Start(["--port", FreePort().ToString(), "--user", User, "--password", Password, "--cameras", "3", .. extra]);

    public static NvrDevice DeviceFor(Recorder recorder, string password = Password)
        => new() { Name = "Stand-in", Host = "127.0.0.1", OnvifPort = recorder.Port, User = User, Password = password };
}
