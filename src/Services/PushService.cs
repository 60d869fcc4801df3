using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using NvrViewer.Resources;

namespace NvrViewer.Services;

/// <summary>A message from the vendor, shown once between From and To (yyyyMMdd), with its text per language.</summary>
public sealed record PushMessage(int Id, long From, long To, Dictionary<string, string> Texts);

/// <summary>Reads the vendor's messages from its service.</summary>
public static class PushService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The message list; failures are left to the caller.</summary>
    public static async Task<IReadOnlyList<PushMessage>> FetchAsync()
        => await Http.GetFromJsonAsync<List<PushMessage>>(AppLinks.ServiceUri("messages.json")) ?? new List<PushMessage>();

    /// <summary>The two-letter language in effect: the chosen one, else the system's, when the app has it; else English.</summary>
    public static string CurrentLanguage()
    {
        string language = (Strings.Culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        return Languages.All.Any(l => l.Key == language) ? language : "en";
    }

    /// <summary>The message's text in the language; empty where it has none.</summary>
    public static string MessageFor(PushMessage message, string language)
        => message.Texts?.GetValueOrDefault(language) ?? "";
}
