/*
 * Takes over EF Core's opening of SQLite connections: the interceptor opens each connection itself
 * inside its connection string's lock, then tells EF to skip its own open. SqlitePoolRelease,
 * disposed by the container, clears pools for its paths under the same locks. As a result, a pool
 * clear cannot interleave with an open of that file.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Lab.Desktop.Database.History;

/// <summary>
/// Serializes opening of connections to the same sqlite file within this process,
/// and clearing of its connection pool, with one lock per connection string.
/// </summary>
[System.Diagnostics.DebuggerNonUserCode]
internal sealed class SqlitePoolGate : DbConnectionInterceptor
{
    internal static SqlitePoolGate Instance { get; } = new();

    /// <summary>
    /// Entries are never removed, so each distinct string keeps one lock for the life of the
    /// process. Comparison is ordinal, so strings that differ only in case get separate locks.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lock> Gates = new(StringComparer.Ordinal);

    /// <summary>
    /// GetOrAdd may run the factory twice under a race, but every caller receives the single stored
    /// lock.
    /// </summary>
    internal static Lock For(string connectionString)
        => Gates.GetOrAdd(connectionString, _ => new Lock());

    internal static void Open(SqliteConnection connection)
    {
        using var gate = For(connection.ConnectionString).EnterScope();
        connection.Open();
    }

    internal static void ClearPool(string connectionString)
    {
        using var gate = For(connectionString).EnterScope();
        // The new connection is never opened; it only identifies which pool to clear.
        SqliteConnection.ClearPool(new SqliteConnection(connectionString));
    }

    public override InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
    {
        // Leaves the result unchanged if something else already suppressed the open, or if the
        // connection is not SQLite.
        if (result.IsSuppressed || connection is not SqliteConnection sqlite)
        {
            return result;
        }

        Open(sqlite);
        // Suppress tells EF the connection is already open, so EF does not call Open a second
        // time.
        return InterceptionResult.Suppress();
    }

    public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked only before the lock is taken. Waiting for the lock and opening
        // both block the calling thread.
        return ValueTask.FromResult(ConnectionOpening(connection, eventData, result));
    }
}

internal sealed class SqlitePoolRelease : IDisposable
{
    private readonly string[] paths;

    /// <summary>
    /// Keeps the given array as is. With zero paths, Dispose does nothing.
    /// </summary>
    public SqlitePoolRelease(params string[] databasePaths)
    {
        paths = databasePaths;
    }

    internal static string ConnectionString(string databasePath) => $"Data Source={databasePath}";

    public void Dispose()
    {
        foreach (var path in paths)
        {
            SqlitePoolGate.ClearPool(ConnectionString(path));
        }
    }
}
