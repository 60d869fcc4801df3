/*
 * Serves a temporary folder over HTTP on the loopback and points AppLinks' service URL variable at
 * it. UpdateChecker and PushService then read version.txt and messages.json from that folder.
 * Every requested path is recorded, so usage reports can be asserted. The tests also check how
 * each service behaves when nothing answers, and how PushService picks a message language from the
 * chosen culture.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using NvrViewer.Resources;
using NvrViewer.Services;

namespace NvrViewer.Tests;

/// <summary>A folder served over HTTP on 127.0.0.1, standing where the vendor's service would.</summary>
public sealed class ServedFolder : IDisposable
{
    private readonly HttpListener _listener = new();

    public ServedFolder()
    {
        Directory.CreateDirectory(Folder);
        int port = TestEnvironment.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The service URL ends in /nv, but files are looked up by the last path segment only.
        Environment.SetEnvironmentVariable(AppLinks.ServiceUrlVariable, $"http://127.0.0.1:{port}/nv");
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Requests.Enqueue(context.Request.Url!.PathAndQuery);
                // Path.GetFileName drops the path, so /nv/version.txt reads version.txt from
                // Folder.
                string file = Path.Combine(Folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file))
                    context.Response.OutputStream.Write(File.ReadAllBytes(file));
                context.Response.Close();
            }
        });
    }

    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>
    /// A new GUID per instance keeps each test's served files apart.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "nvrviewer-vendor-" + Guid.NewGuid());

    public void Dispose()
    {
        // Clearing the variable also undoes a URL that a test set by hand while this folder was in
        // use.
        Environment.SetEnvironmentVariable(AppLinks.ServiceUrlVariable, null);
        _listener.Close();
    }
}

/// <summary>The update check and the vendor's messages, against a served copy of their files.</summary>
public class VendorServiceTests
{
    [Fact]
    public async Task AnUpdateIsFoundOnlyWhenTheServedVersionIsNewerAndUsageIsSent()
    {
        // The using block closes the listener before the unreachable address is tried.
        using (var service = new ServedFolder())
        {
            Version own = typeof(AppLinks).Assembly.GetName().Version!;
            await UpdateChecker.RegisterUsageAsync();
            Assert.Contains($"/nv/usage?version={own.ToString(3)}", service.Requests);

            File.WriteAllText(Path.Combine(service.Folder, "version.txt"), $"{own.Major + 1}.0.0\n");
            Assert.True(await UpdateChecker.IsUpdateAvailableAsync());

            File.WriteAllText(Path.Combine(service.Folder, "version.txt"), own.ToString());
            Assert.False(await UpdateChecker.IsUpdateAvailableAsync());
        }

        Environment.SetEnvironmentVariable(AppLinks.ServiceUrlVariable, "http://127.0.0.1:1/");
        // An unreachable service reports no update; the update check does not throw.
        Assert.False(await UpdateChecker.IsUpdateAvailableAsync());
        Environment.SetEnvironmentVariable(AppLinks.ServiceUrlVariable, null);
    }

    [Fact]
    public async Task MessagesAreReadFromTheServedJsonInTheirLanguageAndFailuresReachTheCaller()
    {
        using var service = new ServedFolder();
        File.Copy(Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "VendorService", "messages.json"),
            Path.Combine(service.Folder, "messages.json"));

        PushMessage message = Assert.Single(await PushService.FetchAsync());
        Assert.Equal((1, 20260101L, 20991231L), (message.Id, message.From, message.To));
        Assert.StartsWith("Mensaje", PushService.MessageFor(message, "es"));
        Assert.StartsWith("Sample", PushService.MessageFor(message, "en"));
        // A language missing from the message gives an empty string.
        Assert.Equal("", PushService.MessageFor(message, "de"));

        // A failed fetch is not swallowed: MainWindow's CheckPushAsync catches and logs it.
        Environment.SetEnvironmentVariable(AppLinks.ServiceUrlVariable, "http://127.0.0.1:1/");
        // ThrowsAnyAsync also accepts exceptions derived from HttpRequestException.
        await Assert.ThrowsAnyAsync<HttpRequestException>(PushService.FetchAsync);
    }

    [Fact]
    public void TheLanguageFollowsTheChosenCultureAndFallsBackToEnglish()
    {
        try
        {
            Strings.Culture = CultureInfo.GetCultureInfo("es-ES");
            // A regional culture yields its neutral language code, while an unsupported one falls
            // back to English.
            Assert.Equal("es", PushService.CurrentLanguage());
            Strings.Culture = CultureInfo.GetCultureInfo("ja");
            Assert.Equal("en", PushService.CurrentLanguage());
        }
        finally
        {
            // Resetting to null restores the default culture for the tests that follow.
            Strings.Culture = null;
        }
    }
}
