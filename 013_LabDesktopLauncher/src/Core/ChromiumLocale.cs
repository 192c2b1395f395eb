namespace Lab.Desktop.Launcher.Core;

/// <summary>Maps an interface language code to the locale name Chromium's <c>--lang</c> switch takes.</summary>
internal static class ChromiumLocale
{
    /// <summary>Chromium's name for each language it ships under another name than the station's code.</summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "en-US",
        ["pt-BR"] = "pt-BR",
        ["de-DE"] = "de",
        ["fr"] = "fr",
        ["fr-CA"] = "fr",
        ["it-IT"] = "it",
        ["es"] = "es",
        ["es-MX"] = "es-419",
        ["zh-CN"] = "zh-CN",
        ["ja-JP"] = "ja",
        ["ko-KR"] = "ko",
    };

    /// <summary>The Chromium locale for the code; an unknown code (the pseudo-culture too) gives en-US.</summary>
    public static string For(string? interfaceLanguage) =>
        interfaceLanguage is not null && Names.TryGetValue(interfaceLanguage.Trim(), out var name) ? name : "en-US";
}
