using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History.Repositories;

internal sealed class DaqAcquisitionStoreFactory(IAppPaths paths) : IDaqAcquisitionStoreFactory
{
    public async Task<DaqAcquisitionStoreHandle> CreateForDefinitionAsync(string name,
        CancellationToken cancellationToken = default)
    {
        // Every invalid file-name character becomes a split point, so "a/b" gives the stem "a_b"
        // and a run of invalid characters gives a run of underscores.
        var stem = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        // Eight hex digits of a fresh Guid keep two runs of one definition started in the same
        // second from sharing a file.
        var uniqueSuffix = Guid.NewGuid().ToString("N")[..8];
        var fileName = $"{stem}_{DateTime.Now:yyyyMMdd_HHmmss}_{uniqueSuffix}.db";

        // The file is created and migrated here, before the handle exists, so a returned handle
        // always points at a database with its tables.
        var context = await OpenContextAsync(fileName, cancellationToken);

        return new DaqAcquisitionStoreHandle
        {
            Store = new DaqAcquisitionStore(context),
            DatabaseFileName = fileName
        };
    }

    public async Task<IDaqAcquisitionStore> OpenAsync(string databaseFileName,
        CancellationToken cancellationToken = default)
    {
        // Only existing files are opened; migrating a missing path would create an empty database
        // instead of refusing.
        var path = Path.Combine(paths.AcquisitionsDirectory, databaseFileName);
        if (!File.Exists(path))
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(ProcedureRefusalReason.RunFileMissing));

        return new DaqAcquisitionStore(await OpenContextAsync(databaseFileName, cancellationToken));
    }

    public async Task<bool> IsRunDatabaseAsync(string databaseFileName,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(paths.AcquisitionsDirectory, databaseFileName);
        // An absent or zero-length file is rejected before SQLite is asked, so the read-only open
        // never meets a file it would have to create.
        if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;

        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false // Connection is disposed immediately; don't linger a pool.
        }.ToString();

        try
        {
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Histories', 'Acquisitions')";
            var count = await command.ExecuteScalarAsync(cancellationToken);
            // Both tables must be present; a database holding only one of them is not a run
            // database.
            return Convert.ToInt64(count) == 2;
        }
        catch (SqliteException)
        {
            return false; // An .db file we cannot query is not a run database.
        }
    }

    public Task DeleteAsync(string databaseFileName, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(paths.AcquisitionsDirectory, databaseFileName);

        // The run database is left in WAL journal mode, and a WAL file must be in
        // the same directory as its database. Close the pooled connections first,
        // or Windows refuses to delete the files they still hold open.
        SqlitePoolGate.ClearPool($"Data Source={path}");

        // The sidecar files are deleted as well, so a later database with the same name cannot
        // pick up a stale WAL.
        foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
            if (File.Exists(file))
                File.Delete(file);

        return Task.CompletedTask;
    }

    // The database and its schema are one unit: these are recorded acquisitions, so the
    // path and the tables must arrive together. Applies pending migrations on open —
    // that is how a run database created before the columns now modelled gains them.
    private async Task<DaqDbContext> OpenContextAsync(string fileName, CancellationToken cancellationToken)
    {
        // The directory is created on every open, so the first run on a machine needs no setup
        // step.
        Directory.CreateDirectory(paths.AcquisitionsDirectory);
        var path = Path.Combine(paths.AcquisitionsDirectory, fileName);

        var options = new DbContextOptionsBuilder<DaqDbContext>()
                      .UseSqlite($"Data Source={path}")
                      .AddInterceptors(SqliteWriteAheadLog.Instance, SqlitePoolGate.Instance)
                      .Options;

        var context = new DaqDbContext(options);
        // Migration runs before the context is handed out, so no store ever queries a database
        // whose schema is behind the model.
        await context.Database.MigrateAsync(cancellationToken);

        return context;
    }
}
