using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>The operator's words for a backup's note.</summary>
public static class ConfigBackupNoteText
{
    /// <summary>
    /// What a backup row says of it: a safety snapshot taken before a restore and a database
    /// opened from an export say so through <paramref name="text"/>, naming the file; any other
    /// backup shows the note it was taken with.
    /// </summary>
    public static string Of(ConfigBackup backup, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(text);
        if (!string.IsNullOrEmpty(backup.TakenBeforeRestoring))
        {
            return text["BackupNote_TakenBeforeRestoring", backup.TakenBeforeRestoring].Value;
        }
        if (!string.IsNullOrEmpty(backup.OpenedFromExport))
        {
            return text["BackupNote_OpenedFromExport", backup.OpenedFromExport].Value;
        }
        return backup.Note;
    }
}
