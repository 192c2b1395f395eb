using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Lab.Desktop.Database;

/// <summary>
/// Opens every SQLite connection under a lock per connection string, the same lock
/// <see cref="ClearPool"/> takes, so a pool is never cleared while a connection on it is opening.
/// </summary>
[DebuggerNonUserCode]
internal sealed class SqlitePoolGate : DbConnectionInterceptor
{
    /// <summary>The lock for <paramref name="connectionString"/>, created on first use.</summary>
    internal static Lock For(string connectionString)
        => Gates.GetOrAdd(connectionString, _ => new Lock());

    /// <summary>Opens <paramref name="connection"/> under its gate.</summary>
    internal static void Open(SqliteConnection connection)
    {
        // Lock instances are never removed, so each distinct connection string keeps its lock for
        // the process lifetime.
        using (For(connection.ConnectionString).EnterScope())
        {
            connection.Open();
        }
    }

    /// <summary>Clears the pool of <paramref name="connectionString"/> under its gate.</summary>
    internal static void ClearPool(string connectionString)
    {
        using (For(connectionString).EnterScope())
        {
            // ClearPool only needs a connection carrying the string to find its pool; this one is
            // never opened.
            SqliteConnection.ClearPool(new SqliteConnection(connectionString));
        }
    }

    /// <inheritdoc />
    public override InterceptionResult ConnectionOpening(DbConnection connection,
        ConnectionEventData eventData, InterceptionResult result)
    {
        // Respects an earlier interceptor that already suppressed the open, and leaves non-SQLite
        // connections to the normal path.
        if (result.IsSuppressed || connection is not SqliteConnection sqliteConnection)
            return result;

        Open(sqliteConnection);
        // Suppress tells EF Core the connection is already open, so it does not open it a second
        // time outside the gate.
        return InterceptionResult.Suppress();
    }

    /// <inheritdoc />
    public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection,
        ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
    {
        // Checks cancellation once up front; the open itself runs synchronously under the lock and
        // cannot be cancelled partway.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(ConnectionOpening(connection, eventData, result));
    }

    /// <summary>The single shared instance.</summary>
    internal static SqlitePoolGate Instance { get; } = new();

    /// <summary>
    /// Ordinal comparison: strings differing only in case get separate locks, matching pool keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lock> Gates = new(StringComparer.Ordinal);
}
