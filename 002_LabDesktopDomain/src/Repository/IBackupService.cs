namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// Settings → Backup and restore: snapshots of the config database, portable exports for
/// another machine, and a restore that is armed now and applied on the next start.
/// </summary>
public interface IBackupService
{
    /// <summary>
    /// Raised without arguments; listeners re-read ListAsync and GetPendingRestore rather than
    /// expecting details in the event.
    /// </summary>
    event EventHandler Changed;

    /// <summary>Where snapshots live — the "where do these live on disk?" line, and the confirm copy, read it from here instead of repeating <see cref="IAppPaths.BackupsDirectory"/>'s own construction.</summary>
    string BackupsDirectory { get; }

    /// <summary>Snapshot the live database now, with an optional <paramref name="note"/>.</summary>
    Task<ConfigBackup> CreateAsync(string note = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Write a portable <c>.glcfg</c> for another machine, its secrets protected under
    /// <paramref name="password"/>. The result counts the secrets carried and those left behind.
    /// </summary>
    Task<ConfigExportResult> ExportAsync(string password, string note = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Start a restore FROM a <c>.glcfg</c> export rather than a backup of this database:
    /// open it with <paramref name="password"/> and hand its database over to the next launch.
    /// </summary>
    Task<PendingRestore> PrepareExportRestoreAsync(string exportFileName, string password,
        CancellationToken cancellationToken = default);

    /// <summary>The snapshots the panel lists.</summary>
    Task<IReadOnlyList<ConfigBackup>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Arm a restore naming the chosen snapshot. Applying it happens on the next start;
    /// nothing about the running process or the existing database file changes now.
    /// </summary>
    Task<PendingRestore> ScheduleRestoreAsync(string backupFileName, CancellationToken cancellationToken = default);

    /// <summary>What a restore already waiting for the next start is about, or <c>null</c> when nothing is waiting.</summary>
    PendingRestore GetPendingRestore();

    /// <summary>
    /// Settings' restore review notice. Defaults to <c>null</c> so a fake that only ever
    /// reports the pending restore keeps compiling as it is; the real service overrides it.
    /// </summary>
    RestoreReviewNotice GetRestoreReviewNotice() => null;

    /// <summary>
    /// Dismiss Settings' restore review notice. Defaults to a completed no-op, so a fake that
    /// never tracks dismissal compiles as it is; the real service overrides it.
    /// </summary>
    Task DismissRestoreReviewNoticeAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>Take back a scheduled restore, so the next start keeps the current database.</summary>
    Task CancelPendingRestoreAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete one snapshot from the backups folder. <paramref name="backupFileName"/> must be a bare file name with the backup prefix — the view layer never passes a raw dialog row's name through here unchecked.
    /// </summary>
    Task DeleteAsync(string backupFileName, CancellationToken cancellationToken = default);
}
