using System.Text.Json;
using Lab.Desktop.Domain.Repository;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Database.Maintenance;

/// <summary>
/// Saves the live configuration database as copies in the data directory's 'backups' folder,
/// schedules one to be put back, and applies a scheduled one at the next start, before any
/// database is opened. A backup is a page-by-page copy of the database, an optional note beside
/// it, and a copy of the external assets folder, so the images travel with the configuration.
/// </summary>
/// <remarks>
/// Creating, exporting and deleting can happen at any time. Putting one back can only be scheduled,
/// because writing a database file that the application has open would corrupt it, and the restore
/// is applied at the next start. The marker file is the whole of that mechanism: scheduling writes
/// it, and the next start reads it, copies the backup over the database, and removes it. One marker
/// file means one question, so scheduling another restore before restarting simply replaces the first.
/// </remarks>
public sealed class ConfigBackupService : IBackupService
{
    /// <summary>The name of the marker file that asks for a restore at the next start.</summary>
    private const string PendingRestoreMarker = "pending-restore.json";

    /// <summary>
    /// Written after a restore once the current name has been remembered, so a name written
    /// at an earlier restore cannot be mistaken for a change since this one.
    /// </summary>
    private const string RestoreReviewMarker = "restore-review.json";

    /// <summary>The sidecar named after a database copy, holding its optional note and its origin.</summary>
    private const string NoteSidecarSuffix = ".note.json";

    private readonly IAppPaths _paths;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEngineeringLockService _engineering;
    private readonly IStationMutationBoundary _stationMutations;

    /// <param name="paths">Where the configuration database, its assets, and the backup folder are.</param>
    /// <param name="scopeFactory">Used to refuse a restore while an acquisition could be resumed with the current configuration.</param>
    /// <param name="engineering">Runs reads and mutations under the engineering lock.</param>
    /// <param name="stationMutations">Refuses a mutation while another client has the station.</param>
    public ConfigBackupService(
        IAppPaths paths,
        IServiceScopeFactory scopeFactory,
        IEngineeringLockService engineering,
        IStationMutationBoundary stationMutations)
    {
        _paths = paths;
        _scopeFactory = scopeFactory;
        _engineering = engineering;
        _stationMutations = stationMutations;
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public string BackupsDirectory => _paths.BackupsDirectory;

    /// <inheritdoc />
    public Task<ConfigBackup> CreateAsync(
        string? note = null,
        CancellationToken cancellationToken = default) =>
        _engineering.RunReadAsync(() => CreateCoreAsync(note, cancellationToken), cancellationToken);

    private async Task<ConfigBackup> CreateCoreAsync(string? note, CancellationToken cancellationToken)
    {
        if (!File.Exists(_paths.ConfigDatabasePath))
        {
            throw Refused(ConfigBackupRefusalReason.ConfigurationDatabaseMissing);
        }

        Directory.CreateDirectory(BackupsDirectory);

        var createdAt = DateTimeOffset.Now;
        var baseName = $"config-{createdAt:yyyyMMdd-HHmmss}";
        var fileName = baseName + ".db";
        // Names only have one-second resolution, so two snapshots taken in the same second get
        // '-2', '-3' and so on after the time instead of overwriting each other.
        for (var suffix = 2; File.Exists(Path.Combine(BackupsDirectory, fileName)); suffix++)
        {
            fileName = $"{baseName}-{suffix}.db";
        }
        var destinationPath = Path.Combine(BackupsDirectory, fileName);

        BackupDatabaseFile(_paths.ConfigDatabasePath, destinationPath);
        // The assets folder is named after the database copy without its '.db', so 'config-….db'
        // goes with 'config-….assets'. Delete and OccupiedBytes find it by the same rule.
        CopyDirectory(_paths.AssetsRoot, AssetsSnapshotPath(fileName));

        // The note is optional: a snapshot always carries its provenance in its own
        // name and date, so the note is only written when there is something to say.
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (note is not null)
        {
            await File.WriteAllTextAsync(
                NoteSidecarPath(destinationPath),
                JsonSerializer.Serialize(new NoteSidecar(note, createdAt), JsonOptions),
                cancellationToken);
        }

        // Only the database, the note and the assets are counted, so the size shown matches what
        // the list reports for the same backup later.
        var backup = new ConfigBackup(fileName, createdAt, OccupiedBytes(destinationPath), note,
            false, null, null);
        Changed?.Invoke(this, EventArgs.Empty);
        return backup;
    }

    /// <inheritdoc />
    public Task<ConfigExportResult> ExportAsync(
        string password,
        string? note = null,
        CancellationToken cancellationToken = default) =>
        _engineering.RunReadAsync(() => ExportCoreAsync(password, note, cancellationToken), cancellationToken);

    private Task<ConfigExportResult> ExportCoreAsync(
        string password,
        string? note,
        CancellationToken cancellationToken)
    {
        // This method is synchronous, so a cancellation is honoured here, before any work is done.
        cancellationToken.ThrowIfCancellationRequested();

        // A null password is counted as length 0, so it fails this rule with the same message
        // rather than throwing a NullReferenceException.
        if ((password ?? string.Empty).Length < 8)
        {
            throw new ArgumentException(
                $"The export password must be at least {8} characters.",
                nameof(password));
        }

        if (!File.Exists(_paths.ConfigDatabasePath))
        {
            throw Refused(ConfigBackupRefusalReason.ConfigurationDatabaseMissing);
        }

        Directory.CreateDirectory(BackupsDirectory);

        var createdAt = DateTimeOffset.Now;
        var baseName = $"config-export-{createdAt:yyyyMMdd-HHmmss}";
        var fileName = baseName + ".glabconfig";
        for (var suffix = 2; File.Exists(Path.Combine(BackupsDirectory, fileName)); suffix++)
        {
            // The same counter scheme as for snapshots: a second export in the same second becomes
            // 'config-export-…-2.glabconfig', then '-3', and so on.
            fileName = $"{baseName}-{suffix}{".glabconfig"}";
        }
        var exportPath = Path.Combine(BackupsDirectory, fileName);

        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        // The file is the database, its form images and a manifest saying what they were and what
        // was left behind; the secrets staying behind is stated there, and on the result.
        var manifest = ConfigExportFile.Write(
            exportPath, _paths.ConfigDatabasePath, _paths.AssetsRoot, password, note, createdAt);

        var backup = new ConfigBackup(fileName, createdAt, FileLength(exportPath), note, true, null, null);
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(new ConfigExportResult(backup, manifest.SecretsCarried, manifest.SecretsLeftBehind));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ConfigBackup>> ListAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(BackupsDirectory))
        {
            return [];
        }

        var backups = new List<ConfigBackup>();
        // Only '.db' and '.glabconfig' files are listed. Note sidecars, assets folders and a
        // marker all fall outside both patterns.
        foreach (var path in Directory.GetFiles(BackupsDirectory, "*.db"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            var sidecar = await ReadNoteSidecarAsync(path, cancellationToken);
            // CreatedAt comes from the backup itself rather than from the file's timestamp,
            // which a copy, a transfer between computers, or a restore can all change.
            backups.Add(new ConfigBackup(
                info.Name,
                sidecar?.CreatedAt ?? info.CreationTime,
                OccupiedBytes(path),
                sidecar?.Note,
                false,
                sidecar?.TakenBeforeRestoring,
                sidecar?.OpenedFromExport));
        }

        foreach (var path in Directory.GetFiles(BackupsDirectory, "*.glabconfig"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // Only the manifest is opened here: the file's integrity is proved when it is opened
            // to put it back, not every time the list is shown.
            var manifest = ConfigExportFile.ReadManifest(path);
            backups.Add(new ConfigBackup(
                info.Name,
                manifest?.CreatedAt ?? info.CreationTime,
                FileLength(path),
                manifest?.Note,
                true,
                null,
                null));
        }

        // Snapshots and exports are merged and ordered newest first by their recorded time, not by
        // their name.
        return [.. backups.OrderByDescending(b => b.CreatedAt)];
    }

    /// <inheritdoc />
    public Task<PendingRestore> ScheduleRestoreAsync(
        string backupFileName,
        CancellationToken cancellationToken = default) =>
        _engineering.RunMutationAsync(() => ScheduleRestoreCoreAsync(backupFileName, cancellationToken), cancellationToken);

    private async Task<PendingRestore> ScheduleRestoreCoreAsync(string backupFileName, CancellationToken cancellationToken)
    {
        // Bare names only: a name holding any path part is rejected before it can be combined with
        // the backups folder.
        var fileName = SafeFileName(backupFileName);
        var backupPath = Path.Combine(BackupsDirectory, fileName);
        if (!File.Exists(backupPath))
        {
            throw Missing(ConfigBackupRefusalReason.BackupNotFound, fileName);
        }

        // A portable export cannot be put back as it stands: it has to be opened as a copy first
        // through PrepareExportRestoreAsync, which checks the password and that copy. Saying so
        // here is what lets the caller offer the password rather than only a refusal it cannot act on.
        if (ConfigExportFile.IsExport(fileName))
        {
            throw Refused(ConfigBackupRefusalReason.ExportIsNotScheduled, fileName);
        }

        // A file that is not this application's database (missing the migration history, or
        // written by a newer version) cannot go back over a working station, so it is caught
        // here: the question cannot then be asked for a file that could never be applied.
        var refusal = BackupRefusal(backupPath, fileName);
        if (refusal is not null)
        {
            throw new ConfigBackupException(refusal);
        }

        // A restore from an unattended process would leave the process running against the
        // configuration being replaced. The caller cancels the process first; at the next start
        // it resumes against the restored configuration.
        await EnsureNothingIsRecordingAsync(cancellationToken);

        // Writing the marker replaces any earlier one, so only the last restore scheduled is
        // applied.
        var pending = await WriteRestoreMarkerAsync(fileName, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
        return pending;
    }

    /// <inheritdoc />
    public Task<PendingRestore> PrepareExportRestoreAsync(
        string exportFileName,
        string password,
        CancellationToken cancellationToken = default) =>
        _engineering.RunMutationAsync(
            () => PrepareExportRestoreCoreAsync(exportFileName, password, cancellationToken), cancellationToken);

    private async Task<PendingRestore> PrepareExportRestoreCoreAsync(
        string exportFileName,
        string password,
        CancellationToken cancellationToken)
    {
        var fileName = SafeFileName(exportFileName);
        var exportPath = Path.Combine(BackupsDirectory, fileName);
        if (!File.Exists(exportPath))
        {
            throw Missing(ConfigBackupRefusalReason.ExportNotFound, fileName);
        }

        if (!ConfigExportFile.IsExport(fileName))
        {
            throw Refused(ConfigBackupRefusalReason.BackupIsNotAnExport, fileName);
        }

        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("Type the password this export was written with.", nameof(password));
        }

        // The recording check comes before the copy is prepared, so a refusal here leaves no
        // prepared files behind.
        await EnsureNothingIsRecordingAsync(cancellationToken);

        // The export is opened as a backup of its own, in this directory, so that putting the
        // configuration back afterwards is the same operation as putting back one of the station's
        // own snapshots, and a damaged file is caught by the same refusal checks before anything
        // is scheduled.
        var openedAt = DateTimeOffset.Now;
        var baseName = $"config-{openedAt:yyyyMMdd-HHmmss}";
        var preparedName = baseName + ".db";
        // The prepared copy uses the same naming as an ordinary snapshot, so once opened it is
        // listed, restored and deleted like one.
        for (var suffix = 2; File.Exists(Path.Combine(BackupsDirectory, preparedName)); suffix++)
        {
            preparedName = $"{baseName}-{suffix}.db";
        }
        var preparedPath = Path.Combine(BackupsDirectory, preparedName);

        try
        {
            ConfigExportFile.Open(exportPath, password, preparedPath, AssetsSnapshotPath(preparedName));

            // The refusal is reported under the export's name, because that is the file the person
            // chose.
            var refusal = BackupRefusal(preparedPath, fileName);
            if (refusal is not null)
            {
                throw new ConfigBackupException(refusal);
            }

            await File.WriteAllTextAsync(
                NoteSidecarPath(preparedPath),
                JsonSerializer.Serialize(
                    new NoteSidecar("Opened from the export '" + fileName + "'.", openedAt, OpenedFromExport: fileName),
                    JsonOptions),
                cancellationToken);
        }
        catch
        {
            TryDeletePreparedCopy(preparedName);
            throw;
        }

        // The marker names the prepared '.db', not the export, so the start-up restore never has
        // to deal with an export's password.
        var pending = await WriteRestoreMarkerAsync(preparedName, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
        return pending;
    }

    /// <summary>
    /// Best-effort removal of a prepared copy's files after opening an export fails, so a refused
    /// or broken opening does not leave the copy lying in the backups folder as if it were one the
    /// person had taken.
    /// </summary>
    private void TryDeletePreparedCopy(string preparedName)
    {
        try
        {
            var dbPath = Path.Combine(BackupsDirectory, preparedName);
            File.Delete(dbPath);
            File.Delete(NoteSidecarPath(dbPath));
            var assetsPath = AssetsSnapshotPath(preparedName);
            if (Directory.Exists(assetsPath))
            {
                Directory.Delete(assetsPath, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // In use or locked down — leave it. It is this app's own file and a later list or
            // delete can still find and remove it.
        }
    }

    private async Task EnsureNothingIsRecordingAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var resumable = await scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>()
            .GetResumableAsync(cancellationToken);
        if (resumable.Count > 0)
        {
            throw Refused(ConfigBackupRefusalReason.RecordingActive);
        }
    }

    private async Task<PendingRestore> WriteRestoreMarkerAsync(string fileName, CancellationToken cancellationToken)
    {
        var pending = new PendingRestore(fileName, DateTimeOffset.Now);
        await File.WriteAllTextAsync(MarkerPath(_paths), JsonSerializer.Serialize(pending, JsonOptions), cancellationToken);
        return pending;
    }

    /// <inheritdoc />
    public PendingRestore? GetPendingRestore() => ReadMarker(_paths);

    /// <inheritdoc />
    public RestoreReviewNotice? GetRestoreReviewNotice()
    {
        try
        {
            var path = RestoreReviewPath(_paths);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<RestoreReviewNotice>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            // A damaged notice only loses a completed comparison prompt; it must not stop
            // the restored configuration from opening.
            return null;
        }
    }

    /// <inheritdoc />
    public Task DismissRestoreReviewNoticeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        File.Delete(RestoreReviewPath(_paths));
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task CancelPendingRestoreAsync(CancellationToken cancellationToken = default) =>
        _stationMutations.RunStationMutationAsync(() =>
        {
            // File.Delete does nothing when the file is missing, so cancelling with nothing
            // scheduled still succeeds and raises Changed.
            File.Delete(MarkerPath(_paths));
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }, cancellationToken);

    /// <inheritdoc />
    public Task DeleteAsync(string backupFileName, CancellationToken cancellationToken = default) =>
        _stationMutations.RunStationMutationAsync(() => DeleteCoreAsync(backupFileName), cancellationToken);

    private Task DeleteCoreAsync(string backupFileName)
    {
        var fileName = SafeFileName(backupFileName);
        // A backup that a scheduled restore points to cannot be deleted. Otherwise the next start
        // would only find that the file is missing.
        if (GetPendingRestore()?.BackupFileName.Equals(fileName, StringComparison.OrdinalIgnoreCase) == true)
        {
            throw Refused(ConfigBackupRefusalReason.ScheduledForRestore, fileName);
        }

        var path = Path.Combine(BackupsDirectory, fileName);
        // Missing files are ignored, so deleting a name that is already gone, or an export with no
        // sidecar or assets, succeeds.
        File.Delete(path);
        File.Delete(NoteSidecarPath(path));
        var assets = AssetsSnapshotPath(fileName);
        if (Directory.Exists(assets))
        {
            Directory.Delete(assets, recursive: true);
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The space the backup occupies: the copied database, its note and its copy of the assets.
    /// </summary>
    private long OccupiedBytes(string databasePath)
    {
        // A missing sidecar counts as 0, so a snapshot without a note is sized by its database and
        // assets alone.
        var total = FileLength(databasePath) + FileLength(NoteSidecarPath(databasePath));
        var assets = AssetsSnapshotPath(Path.GetFileName(databasePath));
        if (!Directory.Exists(assets))
        {
            return total;
        }
        try
        {
            foreach (var file in Directory.EnumerateFiles(assets, "*", SearchOption.AllDirectories))
            {
                total += FileLength(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A snapshot folder that cannot be read adds nothing: the backup is still there.
        }
        return total;
    }

    /// <summary>A file's length, or 0 for one that is missing or locked down.</summary>
    private static long FileLength(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0L;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>The folder next to a database copy, holding its images from that time.</summary>
    private string AssetsSnapshotPath(string backupFileName) =>
        Path.Combine(BackupsDirectory, Path.GetFileNameWithoutExtension(backupFileName) + ".assets");

    /// <summary>
    /// Applies a pending restore by copying the backup over the configuration database.
    /// It must run before any database connection is opened, because SQLite keeps its files
    /// open and replacing an open one would corrupt it.
    /// </summary>
    /// <param name="deferWhileRunIsResumable">
    /// True when something interrupted is still waiting to be resumed. Putting the configuration
    /// back then would alter it under a run that carries the old settings, so the restore is
    /// left scheduled and true comes back in the result for the caller to report.
    /// </param>
    /// <returns>
    /// What happened when a restore was scheduled, or null when there was nothing to do.
    /// </returns>
    public static PendingRestoreResult? ApplyPendingRestore(
        IAppPaths paths, bool deferWhileRunIsResumable = false)
    {
        // The marker is read before anything else: with no valid marker, the live database is
        // never touched.
        var pending = ReadMarker(paths);
        if (pending is null)
        {
            // A marker that cannot be read means nothing was asked, so there is nothing to refuse.
            TryClearMarker(paths);
            return null;
        }
        // When deferred, the marker is left in place, so the restore is tried again at the next
        // start.
        if (deferWhileRunIsResumable)
        {
            return new PendingRestoreResult(
                pending.BackupFileName, false, null,
                "The restore remains scheduled because a Process run must resume with the current configuration.",
                true,
                null);
        }

        string? preRestoreFileName = null;
        string? error;
        bool imagesNotRestored;
        bool markerNotCleared;
        try
        {
            // The name is checked again at start, because the marker is a file on disk and could
            // name a path outside the backups folder.
            var backupPath = Path.Combine(paths.BackupsDirectory, SafeFileName(pending.BackupFileName));
            if (!File.Exists(backupPath))
            {
                return RefusedAtBoot(
                    paths,
                    pending.BackupFileName,
                    ConfigBackupRefusal.For(ConfigBackupRefusalReason.BackupNotFound, pending.BackupFileName),
                    "The backup file '" + pending.BackupFileName + "' no longer exists.");
            }

            // Reading the file as a configuration database before touching the live one is what
            // makes a restore safe after the fact.
            var refusal = BackupRefusal(backupPath, pending.BackupFileName);
            if (refusal is not null)
            {
                return RefusedAtBoot(paths, pending.BackupFileName, refusal, refusal.ToString());
            }

            var configPath = paths.ConfigDatabasePath;

            // Whatever is there now becomes an ordinary snapshot, so the restore can be
            // undone with the same Restore button it was applied with.
            if (File.Exists(configPath))
            {
                Directory.CreateDirectory(paths.BackupsDirectory);
                var baseName = $"config-pre-restore-{DateTimeOffset.Now:yyyyMMdd-HHmmss}";
                preRestoreFileName = baseName + ".db";
                for (var suffix = 2;
                    File.Exists(Path.Combine(paths.BackupsDirectory, preRestoreFileName));
                    suffix++)
                {
                    preRestoreFileName = $"{baseName}-{suffix}.db";
                }
                var preRestorePath = Path.Combine(paths.BackupsDirectory, preRestoreFileName);

                // Page by page from the live file, the same way as every other snapshot, so the
                // contents of its '-wal' are included.
                BackupDatabaseFile(configPath, preRestorePath);
                File.WriteAllText(
                    NoteSidecarPath(preRestorePath),
                    JsonSerializer.Serialize(
                        new NoteSidecar(
                            "Automatic snapshot taken before restoring '" + pending.BackupFileName + "'.",
                            DateTimeOffset.Now,
                            pending.BackupFileName),
                        JsonOptions));
                CopyDirectory(paths.AssetsRoot, Path.Combine(paths.BackupsDirectory,
                    Path.GetFileNameWithoutExtension(preRestoreFileName) + ".assets"));
            }

            // Stage beside the target and rename over it, so the target is replaced in one
            // step and never exists half-copied.
            var stagedPath = configPath + ".restoring";
            File.Copy(backupPath, stagedPath, overwrite: true);

            // A connection string ADO.NET has pooled would open the old file again, and its
            // old '-wal'/'-shm' would be found beside the restored database when it is next opened.
            SqliteConnection.ClearPool(new SqliteConnection("Data Source=" + configPath));

            // The database and every SQLite side file are removed before the move, so that no
            // '-wal', '-shm' or '-journal' from the old database is left beside the restored one,
            // where it would be read as part of it when the file is next opened.
            foreach (var leftover in new[] { configPath, configPath + "-wal", configPath + "-shm", configPath + "-journal" })
            {
                File.Delete(leftover);
            }
            // The move happens only once the old files are gone. If it fails, the staged copy is
            // left as '.restoring' beside the target, and the catch below still clears the marker.
            File.Move(stagedPath, configPath);
        }
        catch (Exception ex)
        {
            // The restore failed. The marker is cleared so the same failing restore is not
            // attempted at every start, and the failure is reported to the person instead.
            var failure = ex.Message;
            var clearFailure = TryClearMarker(paths);
            if (clearFailure is not null)
            {
                failure += " " + clearFailure;
            }
            // ImagesNotRestored stays false here, because nothing was restored at all.
            return new PendingRestoreResult(pending.BackupFileName, false, null, failure, false, null)
            {
                MarkerNotCleared = clearFailure is not null
            };
        }

        error = null;
        imagesNotRestored = false;
        markerNotCleared = false;

        // This runs only after the database has been moved into place, so a failure here cannot
        // undo the restore. It is reported through ImagesNotRestored instead of the result
        // counting as failed.
        try
        {
            var backupAssets = Path.Combine(paths.BackupsDirectory,
                Path.GetFileNameWithoutExtension(SafeFileName(pending.BackupFileName)) + ".assets");
            // A backup without an assets folder leaves the current images untouched rather than
            // emptying them.
            if (Directory.Exists(backupAssets))
            {
                // The live assets are deleted before the copy, because CopyDirectory only
                // overwrites. Without the delete, images added since the backup was taken would
                // survive next to the restored configuration.
                if (Directory.Exists(paths.AssetsRoot))
                {
                    Directory.Delete(paths.AssetsRoot, recursive: true);
                }
                CopyDirectory(backupAssets, paths.AssetsRoot);
            }
        }
        catch (Exception ex)
        {
            // The configuration itself is already back; only its form images failed,
            // and the backup's copy of them is still in the backups folder.
            imagesNotRestored = true;
            error = "The configuration was restored, but its image files could not be restored with it: "
                + ex.Message
                + (preRestoreFileName is null
                    ? string.Empty
                    : " The previous images were saved beside '" + preRestoreFileName + "'.");
        }

        // Cleared last, and never allowed to throw past here: the restore has happened, so a
        // marker left behind would be applied again at the next start (restoring the same
        // backup and writing another snapshot), while reporting failure would lie about a
        // completed restore. If it cannot be deleted now, say so.
        try
        {
            File.Delete(MarkerPath(paths));
        }
        catch (Exception ex)
        {
            markerNotCleared = true;
            error = (error is null ? string.Empty : error + " ")
                + MarkerNotCleared(ex);
        }

        // The notice is written even when clearing the marker failed, because the configuration in
        // place is already the restored one.
        TryWriteRestoreReviewNotice(paths, pending.BackupFileName);
        return new PendingRestoreResult(
            pending.BackupFileName, true, preRestoreFileName, null, false, error)
        {
            ImagesNotRestored = imagesNotRestored,
            MarkerNotCleared = markerNotCleared
        };
    }

    /// <summary>
    /// A refusal at start still clears the marker, so the same refused file is not tried again at
    /// every start.
    /// </summary>
    private static PendingRestoreResult RefusedAtBoot(
        IAppPaths paths,
        string backupFileName,
        ConfigBackupRefusal refusal,
        string error)
    {
        var clearFailure = TryClearMarker(paths);
        return new PendingRestoreResult(
            backupFileName,
            false,
            null,
            clearFailure is null ? error : error + " " + clearFailure,
            false,
            null)
        {
            Refusal = refusal,
            MarkerNotCleared = clearFailure is not null
        };
    }

    /// <summary>
    /// This never throws: a failure comes back as text, so callers can append it to their report
    /// while still returning a result.
    /// </summary>
    private static string? TryClearMarker(IAppPaths paths)
    {
        try
        {
            File.Delete(MarkerPath(paths));
            return null;
        }
        catch (Exception ex)
        {
            return MarkerNotCleared(ex);
        }
    }

    private static string MarkerNotCleared(Exception ex) =>
        "The restore marker could not be cleared, so the restore may run again at the next start: "
        + ex.Message;

    /// <summary>
    /// The reason a database file is not this application's configuration, or null when it is.
    /// </summary>
    /// <remarks>
    /// The migration history is read directly rather than through the entity set, because a
    /// migration added since the backup was taken adds a column the model now expects, and the
    /// read would then fail instead of refusing. The migration history is what marks a database
    /// as one of this application's at all.
    /// </remarks>
    private static ConfigBackupRefusal? BackupRefusal(string backupPath, string fileName)
    {
        var applied = new List<string>();
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = backupPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using var connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();

            using (var exists = connection.CreateCommand())
            {
                exists.CommandText =
                    "SELECT 1 FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory'";
                if (exists.ExecuteScalar() is null)
                {
                    return NotAConfigurationBackup(fileName);
                }
            }

            using var read = connection.CreateCommand();
            read.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                applied.Add(reader.GetString(0));
            }
        }
        catch (SqliteException)
        {
            return NotAConfigurationBackup(fileName);
        }

        // A history table with no rows is treated the same as having no table at all. An empty
        // database cannot be told apart from a file that is not one of this application's.
        if (applied.Count == 0)
        {
            return NotAConfigurationBackup(fileName);
        }

        // Every migration this build knows: the ones from an older build are a subset of these,
        // so every older version of the app is covered, with no list to keep by hand.
        var known = KnownConfigMigrations();
        // A single migration this build does not know is enough to refuse the file. For example,
        // if the file has A, B and C applied and this build knows A and B, then C came from a
        // newer build.
        if (!applied.All(known.Contains))
        {
            return ConfigBackupRefusal.For(ConfigBackupRefusalReason.BackupFromAnotherVersion, fileName);
        }

        return null;
    }

    private static ConfigBackupRefusal NotAConfigurationBackup(string fileName) =>
        ConfigBackupRefusal.For(ConfigBackupRefusalReason.NotAConfigurationBackup, fileName);

    private static ConfigBackupException Refused(
        ConfigBackupRefusalReason reason, params object[] arguments) =>
        new(ConfigBackupRefusal.For(reason, arguments));

    private static ConfigBackupFileMissingException Missing(
        ConfigBackupRefusalReason reason, string fileName) =>
        new(ConfigBackupRefusal.For(reason, fileName), fileName);

    /// <summary>
    /// The migrations this build's configuration context knows, read from a context over an
    /// in-memory connection string.
    /// </summary>
    private static HashSet<string> KnownConfigMigrations()
    {
        // No database is opened here. The context is only asked which migrations are compiled into
        // this build.
        var options = new DbContextOptionsBuilder<ConfigDbContext>()
            .UseSqlite("Data Source=:memory:")
            .Options;
        using var context = new ConfigDbContext(options);
        var known = new HashSet<string>();
        foreach (var migration in context.Database.GetMigrations())
        {
            known.Add(migration);
        }
        return known;
    }

    /// <summary>
    /// The database at <paramref name="sourcePath"/>, written page by page to
    /// <paramref name="destinationPath"/>. Unlike an operating-system copy this is
    /// correct while the source has a write in flight.
    /// </summary>
    internal static void BackupDatabaseFile(string sourcePath, string destinationPath)
    {
        using var source = new SqliteConnection(SqlitePoolRelease.ConnectionString(sourcePath));
        // The source is opened through the pool gate and its own connection string, so reading it
        // here fits with the connections the application keeps on the live database.
        SqlitePoolGate.Open(source);
        using (var destination = new SqliteConnection("Data Source=" + destinationPath))
        {
            destination.Open();
            // The online backup API copies the database as one consistent image, even while
            // another connection is writing to it.
            source.BackupDatabase(destination);
        }
        // Closing the destination returns it to the pool, which would keep the file open;
        // clearing that pool releases it.
        SqliteConnection.ClearPool(new SqliteConnection("Data Source=" + destinationPath));
    }

    /// <summary>
    /// Copies a directory tree, overwriting anything already at the destination. A source
    /// that does not exist copies nothing.
    /// </summary>
    internal static void CopyDirectory(string source, string destination)
    {
        if (!Directory.Exists(source))
        {
            return;
        }
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    /// <summary>
    /// A backup identified as a bare file name inside the backups directory, whichever path
    /// separators it was written with, so nothing can be named away from it.
    /// </summary>
    private static string SafeFileName(string fileName)
    {
        var trimmed = (fileName ?? string.Empty).Trim();
        var name = Path.GetFileName(trimmed);
        // A name that changes when reduced to its last part contained a directory. A name that is
        // empty after trimming is rejected too.
        if (name.Length == 0 || name != trimmed)
        {
            throw new ArgumentException(
                "'" + fileName + "' is not a valid backup file name.", nameof(fileName));
        }
        return name;
    }

    private static string MarkerPath(IAppPaths paths) => Path.Combine(paths.DataRoot, PendingRestoreMarker);

    private static string RestoreReviewPath(IAppPaths paths) => Path.Combine(paths.DataRoot, RestoreReviewMarker);

    private static void TryWriteRestoreReviewNotice(IAppPaths paths, string backupFileName)
    {
        try
        {
            var notice = new RestoreReviewNotice(backupFileName, DateTimeOffset.Now);
            File.WriteAllText(
                RestoreReviewPath(paths),
                JsonSerializer.Serialize(notice, JsonOptions));
        }
        catch
        {
            // The restore must remain complete if the comparison prompt cannot be saved.
        }
    }

    /// <summary>The sidecar belonging to a backup: its note and its origin, in a file named after it.</summary>
    private static string NoteSidecarPath(string backupPath) => backupPath + NoteSidecarSuffix;

    private static PendingRestore? ReadMarker(IAppPaths paths)
    {
        try
        {
            var path = MarkerPath(paths);
            // A marker that is present but invalid is read as null, which ApplyPendingRestore then
            // clears.
            return File.Exists(path) ? JsonSerializer.Deserialize<PendingRestore>(File.ReadAllText(path)) : null;
        }
        catch
        {
            // A marker that cannot be read cannot be acted on either, so it is no
            // marker. Nothing is schedulable from it, which is the safe reading.
            return null;
        }
    }

    private static async Task<NoteSidecar?> ReadNoteSidecarAsync(string backupPath, CancellationToken cancellationToken)
    {
        try
        {
            var path = NoteSidecarPath(backupPath);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<NoteSidecar>(await File.ReadAllTextAsync(path, cancellationToken))
                : null;
        }
        catch
        {
            // A backup without readable provenance is still a backup.
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed record NoteSidecar(
        string Note,
        DateTimeOffset CreatedAt,
        string? TakenBeforeRestoring = null,
        string? OpenedFromExport = null);
}
