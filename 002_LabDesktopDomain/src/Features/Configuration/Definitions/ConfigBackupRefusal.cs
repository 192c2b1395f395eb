using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Domain.Features.Configuration.Definitions;

/// <summary>
/// Why a configuration archive refuses, and the facts the sentence names. The archive's
/// domain answer is the reason; <see cref="Exception.Message"/> on the exception that carries
/// it renders these as an English sentence.
/// </summary>
public sealed record ConfigBackupRefusal(
    ConfigBackupRefusalReason Reason,
    IReadOnlyList<object> Arguments)
{
    /// <summary>
    /// The arguments fill the sentence's {0}, {1}... in order; a reason whose sentence names {0}
    /// needs at least one argument.
    /// </summary>
    public static ConfigBackupRefusal For(ConfigBackupRefusalReason reason, params object[] arguments)
    {
        return new ConfigBackupRefusal(reason, arguments);
    }

    public override string ToString()
    {
        // Copies to a fresh array because string.Format takes object[] and Arguments is only a
        // list.
        object[] padded = Arguments.Select(argument => argument).ToArray();
        // Invariant culture keeps numbers and dates in the sentence the same on every machine. If
        // there are fewer arguments than placeholders, string.Format throws FormatException; extra
        // arguments are ignored.
        return string.Format(CultureInfo.InvariantCulture, Sentence(Reason), padded);
    }

    private static string Sentence(ConfigBackupRefusalReason reason)
    {
        // Any reason not listed, including one added later, lands on the damaged-credential
        // sentence, so a new reason must be given its own case.
        return reason switch
        {
            ConfigBackupRefusalReason.ConfigurationDatabaseMissing =>
                "The configuration database does not exist yet.",
            ConfigBackupRefusalReason.BackupNotFound =>
                "No backup named '{0}' exists.",
            ConfigBackupRefusalReason.ExportNotFound =>
                "No export named '{0}' exists.",
            ConfigBackupRefusalReason.ExportIsNotScheduled =>
                "'{0}' is a configuration export for another machine. It carries its stored passwords sealed " +
                "under the password chosen when it was written, so it is restored from Settings, Backups, " +
                "where that password can be typed.",
            ConfigBackupRefusalReason.BackupIsNotAnExport =>
                "'{0}' is a configuration backup, not an export: it is restored without a password.",
            ConfigBackupRefusalReason.RecordingActive =>
                "A recording is active. Stop it before scheduling a configuration restore.",
            ConfigBackupRefusalReason.ScheduledForRestore =>
                "'{0}' is scheduled to be restored. Cancel the pending restore first.",
            ConfigBackupRefusalReason.NotAConfigurationBackup =>
                "'{0}' is not a Fentatia Lab configuration backup and cannot be restored.",
            ConfigBackupRefusalReason.BackupFromAnotherVersion =>
                "'{0}' is not a configuration backup this version of Fentatia Lab can restore. It may belong to another " +
                "database, or to a newer version of the application.",
            ConfigBackupRefusalReason.NotAConfigurationExport =>
                "'{0}' is not a Fentatia Lab configuration export.",
            ConfigBackupRefusalReason.ExportFromAnotherVersion =>
                "'{0}' was written by another version of Fentatia Lab and cannot be opened here.",
            ConfigBackupRefusalReason.ExportDamaged =>
                "'{0}' is damaged and cannot be opened.",
            ConfigBackupRefusalReason.ExportPasswordWrong =>
                "That password does not open this export. It is the password chosen on the machine the export was " +
                "written on, and there is no way to recover it here.",
            ConfigBackupRefusalReason.ExportCarriesNoConfiguration =>
                "'{0}' carries no configuration.",
            ConfigBackupRefusalReason.ExportEntryOutside =>
                "'{0}' contains an entry outside the export.",
            _ =>
                "'{0}' is damaged: one of the credentials it carries could not be read.",
        };
    }
}
