using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Lab.Desktop.Database.History;

/// <summary>
/// SQLite's LIKE folds A-Z only. Registering a function that upper-cases full Unicode
/// on every opened connection lets queries fold accented characters as well.
/// </summary>
internal sealed class SqliteCaseFold : DbConnectionInterceptor
{
    internal const string SqlName = "fold_case";

    internal static SqliteCaseFold Instance { get; } = new();

    /// <summary>
    /// Evaluated in .NET only where EF cannot translate the call; it uses the same fold as the SQL
    /// function.
    /// </summary>
    internal static string Fold(string value)
        => value.ToUpperInvariant();

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        => Register(connection);

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        Register(connection);
        return Task.CompletedTask;
    }

    private static void Register(DbConnection connection)
    {
        // Other providers are left untouched, so fold_case exists only on SQLite connections.
        if (connection is SqliteConnection sqlite)
        {
            // Null stays null, matching SQL semantics; isDeterministic lets SQLite use the
            // function in indexes and constant folding.
            sqlite.CreateFunction<string?, string?>(SqlName, value => value?.ToUpperInvariant(), isDeterministic: true);
        }
    }
}
