using System.Data.Common;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Microsoft.Data.Sqlite;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The SQLite dialect: a <see cref="SqliteConnection"/> on a file, its catalog read from
/// <c>sqlite_master</c> and <c>pragma_table_info</c>.
/// </summary>
internal sealed class SqliteDialect : DatabaseDialect
{
    /// <summary>
    /// A column is flagged as the key only when the primary key has exactly one column. Views are
    /// included; SQLite's own tables are not.
    /// </summary>
    private const string CatalogQuery =
        """
        SELECT 'main', m.name, p.name, p.type, p.cid + 1,
               CASE WHEN p.pk = 1 AND (SELECT COUNT(*) FROM pragma_table_info(m.name) q WHERE q.pk > 0) = 1 THEN 1 ELSE 0 END
        FROM sqlite_master m
        JOIN pragma_table_info(m.name) p
        WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite\_%' ESCAPE '\'
          {0}
        ORDER BY m.name, p.cid
        """;

    /// <inheritdoc/>
    public override string DisplayName => "SQLite";

    /// <inheritdoc/>
    protected override DbConnection Create(DatabaseEndpoint endpoint, string user, string password, bool writes)
    {
        // A reading device opens the file read-only, so it can never change or create it.
        return new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = endpoint.File,
            Mode = writes ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 10,
        }.ConnectionString);
    }

    /// <inheritdoc/>
    public override string Quote(DatabaseNamePart part, DbConnection connection)
    {
        // An embedded double quote is doubled.
        return "\"" + part.Text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <inheritdoc/>
    public override async Task<DatabaseCatalog> ReadCatalogAsync(DbConnection connection, DatabaseDiscoveryPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(plan);
        using var command = connection.CreateCommand();
        // SQLite's LIKE already ignores case for ASCII; the backslash escape matches the pattern builder's.
        command.CommandText = CatalogQuery.Replace("{0}",
            plan.Tables is null ? string.Empty : "AND m.name LIKE @tables ESCAPE '\\'",
            StringComparison.Ordinal);
        command.CommandTimeout = 10;
        if (plan.Tables is not null) AddParameter(command, "tables", LikePattern(plan.Tables));
        return await ReadRowsAsync(command, plan, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected override bool IsDefaultSchema(string schema)
    {
        return string.Equals(schema, "main", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc/>
    public override async Task<(IReadOnlyList<(string Schema, string Name)> Tables, bool Truncated)> ListTablesAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT 'main', name FROM sqlite_master
                              WHERE type = 'table' AND name NOT LIKE 'sqlite\_%' ESCAPE '\'
                              ORDER BY name
                              """;
        command.CommandTimeout = 10;
        return await ReadTablesAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public override async Task<IReadOnlyList<DatabaseTableColumn>> DescribeTableAsync(DbConnection connection, DatabaseObjectName table, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(table);
        using var command = connection.CreateCommand();
        // The fourth column flags a column the database fills itself: one with a default, or the
        // single INTEGER primary key that takes the row id.
        command.CommandText =
            "SELECT name, type, CASE WHEN \"notnull\" = 0 THEN 'YES' ELSE 'NO' END,\r\n" +
            "       CASE WHEN dflt_value IS NOT NULL OR (pk = 1 AND upper(type) = 'INTEGER') THEN 1 ELSE 0 END\r\n" +
            "FROM pragma_table_info(@table" + (table.Parts.Count > 1 ? ", @schema" : string.Empty) + ")\r\n" +
            "ORDER BY cid";
        command.CommandTimeout = 10;
        AddParameter(command, "table", CatalogName(table.Last));
        if (table.Parts.Count > 1) AddParameter(command, "schema", CatalogName(table.Parts[0]));
        return await ReadColumnsAsync(command, cancellationToken).ConfigureAwait(false);
    }
}
