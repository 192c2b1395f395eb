/*
 * Lists why a configuration backup or export is refused. Causes range from a missing database or
 * export, through active recording and version mismatches, to a damaged export or a wrong
 * password.
 */
namespace Lab.Desktop.Domain.Features.Configuration.Primitives;

public enum ConfigBackupRefusalReason
{
    ConfigurationDatabaseMissing,

    BackupNotFound,

    ExportNotFound,

    ExportIsNotScheduled,

    BackupIsNotAnExport,

    RecordingActive,

    ScheduledForRestore,

    NotAConfigurationBackup,

    BackupFromAnotherVersion,

    NotAConfigurationExport,

    ExportFromAnotherVersion,

    ExportDamaged,

    ExportPasswordWrong,

    ExportCarriesNoConfiguration,

    ExportEntryOutside,

    ExportCredentialUnreadable
}
