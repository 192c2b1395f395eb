using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>The operator's words for a refused backup, restore or export.</summary>
public static class ConfigBackupRefusalText
{
    /// <summary>The refusal through <paramref name="text"/> (key <c>BackupRefusal_&lt;Reason&gt;</c>), its
    /// arguments filling the placeholders; the refusal's own sentence where the text has no such key.</summary>
    public static string For(ConfigBackupRefusal refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);
        var localized = text[$"BackupRefusal_{refusal.Reason}", [.. refusal.Arguments]];
        return localized.ResourceNotFound ? refusal.ToString() : localized.Value;
    }

    /// <summary>The words for the refusal the exception (or its base exception) carries; its message otherwise.</summary>
    public static string Of(Exception exception, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return (RefusalOf(exception) ?? RefusalOf(exception.GetBaseException())) is { } refusal
            ? For(refusal, text)
            : exception.Message;
    }

    private static ConfigBackupRefusal? RefusalOf(Exception exception) => exception switch
    {
        ConfigBackupException refused => refused.Refusal,
        ConfigBackupFileMissingException missing => missing.Refusal,
        _ => null,
    };
}
