using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logs;

/// <summary>
/// The localized presentation name of each log severity. The severity enum never renders as text
/// directly; this class holds the key mapping in one place so every place that names a level
/// agrees about what it displays.
/// </summary>
internal static class LogSeverityNames
{
    /// <summary>
    /// The localized display name for a log severity; any severity other than Warning and Error
    /// reads as Information.
    /// </summary>
    public static string For(LogSeverity severity, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The cast yields the localized value; the localizer decides what it returns for a missing
        // key.
        return (string)text[Key(severity)];
    }

    /// <summary>
    /// Any severity besides Warning and Error, including values added later, falls back to the
    /// Information key.
    /// </summary>
    private static string Key(LogSeverity severity) => severity switch
    {
        LogSeverity.Warning => "Level_Warning",
        LogSeverity.Error => "Level_Error",
        _ => "Level_Information",
    };
}
