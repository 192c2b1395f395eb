using System.Collections.Concurrent;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History.Repositories;

/// <summary>
/// Copies sealed run files out of and into the acquisitions folder. A file chosen for import is
/// only ever read: its receipt is kept here until the filed copy exists, and written into that copy.
/// </summary>
internal sealed class RunFilePortability(IAppPaths paths) : IRunFilePortability
{
    /// <summary>The tables every run file declares, whatever its version.</summary>
    private static readonly string[] RunTables = ["Histories", "Acquisitions", "GroupSnapshots", "ChannelSnapshots"];

    /// <summary>Receipts stamped for a source file, written into its copy when it is filed.</summary>
    private readonly ConcurrentDictionary<string, RunImportReceipt> _pendingReceipts = new(StringComparer.OrdinalIgnoreCase);

    public Task ExportConsistentCopyAsync(string databaseFileName, string destinationFilePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sourcePath = Path.Combine(paths.AcquisitionsDirectory, Path.GetFileName(databaseFileName));
        // The online backup copies one consistent image even while the run is being written.
        Maintenance.ConfigBackupService.BackupDatabaseFile(sourcePath, destinationFilePath);
        return Task.CompletedTask;
    }

    public async Task<DaqHistory> ValidateAndReadImportCandidateAsync(string sourceFilePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourceFilePath) || new FileInfo(sourceFilePath).Length == 0)
            throw new GlabImportException(GlabImportRefusalReason.FileEmptyOrUnreadable);

        var connectionString = ReadOnly(sourceFilePath);
        try
        {
            await using (var connection = new SqliteConnection(connectionString))
            {
                await connection.OpenAsync(cancellationToken);
                if (!string.Equals(await ScalarAsync(connection, "PRAGMA integrity_check", cancellationToken) as string, "ok", StringComparison.Ordinal))
                    throw new GlabImportException(GlabImportRefusalReason.RunFileUnreadable);

                foreach (var table in RunTables)
                {
                    if (await ScalarAsync(connection, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name", cancellationToken, table) is null)
                        throw new GlabImportException(GlabImportRefusalReason.NotARunFile);
                }

                // A migration this build does not know was written by a newer version.
                var known = KnownRunMigrations();
                if (await ScalarAsync(connection, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name", cancellationToken, "__EFMigrationsHistory") is null)
                    throw new GlabImportException(GlabImportRefusalReason.NotARunFile);
                await using var read = connection.CreateCommand();
                read.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory";
                await using var reader = await read.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    if (!known.Contains(reader.GetString(0)))
                        throw new GlabImportException(GlabImportRefusalReason.NewerOrIncompatibleVersion);
                }
            }

            // The file is read through the model without migrating it, so nothing is written.
            await using var context = new DaqDbContext(new DbContextOptionsBuilder<DaqDbContext>().UseSqlite(connectionString).Options);
            var histories = await context.Histories.AsNoTracking().AsSingleQuery()
                .Include(h => h.Groups).Include(h => h.Channels)
                .Take(2).ToListAsync(cancellationToken);
            // The header is required and immutable: exactly one.
            if (histories.Count != 1)
                throw new GlabImportException(GlabImportRefusalReason.RunFileUnreadable);

            var receipts = await context.ImportReceipts.AsNoTracking().Take(2).ToListAsync(cancellationToken);
            if (receipts.Count > 1 || receipts.Any(r => string.IsNullOrWhiteSpace(r.ReceivedFileName)))
                throw new GlabImportException(GlabImportRefusalReason.RunFileUnreadable);

            return histories[0];
        }
        catch (SqliteException ex)
        {
            throw new GlabImportException(GlabImportRefusalReason.RunFileUnreadable, ex);
        }
        finally
        {
            SqliteConnection.ClearPool(new SqliteConnection(connectionString));
        }
    }

    public Task StampImportReceiptAsync(string sourceFilePath, DateTimeOffset importedAt, string receivedFileName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The source stays untouched; the receipt travels into the copy PublishImportedCopyAsync files.
        _pendingReceipts[Path.GetFullPath(sourceFilePath)] = new RunImportReceipt
        {
            ImportedAt = importedAt,
            ReceivedFileName = string.IsNullOrWhiteSpace(receivedFileName) ? Path.GetFileName(sourceFilePath) : receivedFileName,
        };
        return Task.CompletedTask;
    }

    public async Task<string> PublishImportedCopyAsync(string sourceFilePath, string baseName, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(paths.AcquisitionsDirectory);
        var fileName = baseName + ".db";
        for (var suffix = 2; File.Exists(Path.Combine(paths.AcquisitionsDirectory, fileName)); suffix++)
            fileName = $"{baseName}-{suffix}.db";
        var filedPath = Path.Combine(paths.AcquisitionsDirectory, fileName);
        // Copied to a sibling temporary first, so a half-written file never carries a filed name.
        var temporaryPath = Path.Combine(paths.AcquisitionsDirectory, "~" + Guid.NewGuid().ToString("N")[..12] + ".tmp");
        try
        {
            Maintenance.ConfigBackupService.BackupDatabaseFile(sourceFilePath, temporaryPath);
            if (_pendingReceipts.TryRemove(Path.GetFullPath(sourceFilePath), out var receipt))
            {
                await using var context = new DaqDbContext(new DbContextOptionsBuilder<DaqDbContext>()
                    .UseSqlite(new SqliteConnectionStringBuilder { DataSource = temporaryPath, Pooling = false }.ToString()).Options);
                // The copy is brought to this version's schema first, so a file from an earlier
                // version has the receipt table.
                await context.Database.MigrateAsync(cancellationToken);
                // One receipt per file: a file imported before carries its earlier receipt, replaced here.
                context.ImportReceipts.RemoveRange(await context.ImportReceipts.ToListAsync(cancellationToken));
                context.ImportReceipts.Add(receipt);
                await context.SaveChangesAsync(cancellationToken);
            }
            File.Move(temporaryPath, filedPath);
            return fileName;
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static string ReadOnly(string path) => new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = SqliteOpenMode.ReadOnly,
        Pooling = false,
    }.ToString();

    private static async Task<object?> ScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, string? name = null)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (name is not null) command.Parameters.AddWithValue("$name", name);
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    private static HashSet<string> KnownRunMigrations()
    {
        using var context = new DaqDbContext(new DbContextOptionsBuilder<DaqDbContext>().UseSqlite("Data Source=:memory:").Options);
        return [.. context.Database.GetMigrations()];
    }
}
