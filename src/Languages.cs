namespace NvrViewer;

/// <summary>User-selectable interface languages.</summary>
public sealed record LanguageOption(string Key, string DisplayName);

/// <summary>Languages supported by the UI (the built-in English strings act as the fallback).</summary>
public static class Languages
{
    /// <summary>
    /// Keys are two-letter ISO 639-1 codes. Each DisplayName is in its own language, so users can
    /// find theirs whatever the current UI language.
    /// </summary>
    public static readonly LanguageOption[] All =
    {
        new("en", "English"),
        new("es", "Español"),
        new("fr", "Français"),
        new("de", "Deutsch"),
        new("it", "Italiano"),
        new("pt", "Português"),
        new("nl", "Nederlands"),
        new("ru", "Русский"),
        new("ko", "한국어"),
        new("zh", "中文"),
    };
}
