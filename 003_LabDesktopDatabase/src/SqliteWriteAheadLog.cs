using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Lab.Desktop.Database;

/// <summary>
/// Enable write-ahead logging on every connection as it opens.
/// </summary>
internal sealed class SqliteWriteAheadLog : DbConnectionInterceptor
{
    /// <summary>The single shared instance.</summary>
    internal static SqliteWriteAheadLog Instance { get; } = new();

    /// <inheritdoc />
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        => Apply(connection);

    /// <inheritdoc />
    public override Task ConnectionOpenedAsync(DbConnection connection,
        ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        // Synchronous by nature of the pragma; no separate async code path required.
        Apply(connection);
        return Task.CompletedTask;
    }

    private static void Apply(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // WAL mode is stored in the database file, so repeating it on each open is harmless and
        // also covers a freshly created file.
        cmd.CommandText = "PRAGMA journal_mode=WAL;";
        cmd.ExecuteNonQuery();
    }
}
