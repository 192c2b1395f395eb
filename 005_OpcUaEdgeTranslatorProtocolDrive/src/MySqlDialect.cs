/*
 * Connects to MySQL and reads its catalog, filling in the hooks of DatabaseDialect for the
 * database driver. Create turns an endpoint and credentials into a MySqlConnection. The catalog,
 * table listing and column description methods each build one INFORMATION_SCHEMA query with a ten
 * second timeout and hand the command to the base class readers. The catalog and table listing are
 * bound to the connected database through DATABASE(). Names are quoted with backticks, and the
 * newest row condition reads its maximum through a derived table.
 */
using System.Data.Common;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using MySqlConnector;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

///   <summary>
///     The MySQL dialect : a <see cref="MySqlConnection" />, its catalog read from <c>INFORMATION_SCHEMA</c>.
/// </summary>
internal sealed class MySqlDialect : DatabaseDialect
{
    /// <summary>
    /// The last column is 1 only for a column that is the sole member of its table's PRIMARY key.
    /// HAVING COUNT(*) = 1 drops composite keys, so a table keyed on two columns marks none. The
    /// {0} marker takes the optional table filter that ReadCatalogAsync inserts.
    /// </summary>
    private const string CatalogQuery =
        """
        SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.ORDINAL_POSITION,
               CASE WHEN k.COLUMN_NAME IS NULL THEN 0 ELSE 1 END
        FROM INFORMATION_SCHEMA.COLUMNS c
        JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
        LEFT JOIN (
            SELECT ku.TABLE_SCHEMA, ku.TABLE_NAME, MIN(ku.COLUMN_NAME) AS COLUMN_NAME
            FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE ku
            WHERE ku.CONSTRAINT_NAME = 'PRIMARY' AND ku.TABLE_SCHEMA = DATABASE()
            GROUP BY ku.TABLE_SCHEMA, ku.TABLE_NAME
            HAVING COUNT(*) = 1
        ) k ON k.TABLE_SCHEMA = c.TABLE_SCHEMA AND k.TABLE_NAME = c.TABLE_NAME AND k.COLUMN_NAME = c.COLUMN_NAME
        WHERE t.TABLE_TYPE IN ('BASE TABLE', 'VIEW')
          AND c.TABLE_SCHEMA = DATABASE()
          {0}
        ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION
        """;

    ///   <inheritdoc />
    public override string DisplayName => "MySQL";

    ///   <inheritdoc />
    protected override DbConnection Create(DatabaseEndpoint endpoint,
        string user,
        string password,
        bool writes)
    {
        // A bracketed IPv6 address is unwrapped, the connection string taking the bare address.
        var host = endpoint.Server is ['[', .., ']'] ? endpoint.Server[1..^1] : endpoint.Server;
        // Missing credentials become empty strings, and both the connect and command timeouts are
        // ten seconds.
        var builder = new MySqlConnector.MySqlConnectionStringBuilder
        {
            Server = host,
            Port = (uint)endpoint.EffectivePort,
            Database = endpoint.Database,
            UserID = user ?? string.Empty,
            Password = password ?? string.Empty,
            ConnectionTimeout = 10u,
            DefaultCommandTimeout = 10u,
            Pooling = false,
            ApplicationName = ApplicationName
        };
        return new MySqlConnection(builder.ConnectionString);
    }

    ///   <inheritdoc />
    public override string Quote(DatabaseNamePart part, DbConnection connection)
    {
        // A backtick inside the name is doubled, so a`b becomes `a``b`. The connection is not
        // consulted.
        return "`" + part.Text.Replace("`", "``", StringComparison.Ordinal) + "`";
    }

    ///   <summary>
    ///     The condition selecting the row with the newest date, its maximum read through a derived table
    ///     addressed as <c>AS latest</c>.
    ///   </summary>
    public override string NewestRowCondition(string quotedTable, string quotedDateColumn)
    {
        // For table `t` and column `d` this yields `d` = (SELECT newest FROM (SELECT MAX(`d`) AS
        // newest FROM `t`) AS latest). The derived table matters when the condition filters an
        // UPDATE or DELETE of that same table, because MySQL refuses a plain subquery on the table
        // being changed.
        return $"{quotedDateColumn} = " +
               $"(SELECT newest FROM (SELECT MAX({quotedDateColumn}) AS newest FROM {quotedTable}) AS latest)";
    }

    ///   <inheritdoc />
    public override bool IsTimeout(Exception failure)
    {
        // A command timeout is recognised by the client's own error code, and any other failure is
        // left to the base check.
        return failure is MySqlException { ErrorCode: MySqlErrorCode.CommandTimeoutExpired } ||
               base.IsTimeout(failure);
    }

    ///   <inheritdoc />
    public override async Task<DatabaseCatalog> ReadCatalogAsync(DbConnection connection,
        DatabaseDiscoveryPlan plan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(plan);
        using var command = connection.CreateCommand();
        // With no table filter the marker is removed and every table and view in the connected
        // database is read. With a filter, the name is matched case-insensitively against the
        // LikePattern result, which is passed as a parameter rather than written into the text.
        command.CommandText = CatalogQuery.Replace("{0}",
            plan.Tables is null ? string.Empty : "AND LOWER(c.TABLE_NAME) LIKE LOWER(@tables)",
            StringComparison.Ordinal);
        command.CommandTimeout = 10;
        if (plan.Tables is not null) AddParameter(command, "tables", LikePattern(plan.Tables));
        return await ReadRowsAsync(command, plan, cancellationToken).ConfigureAwait(false);
    }

    ///   <inheritdoc />
    protected override bool IsDefaultSchema(string schema)
    {
        // Every schema counts as the default because the catalog is already limited to the
        // connected database.
        return true;
    }

    ///   <inheritdoc />
    public override async Task<(IReadOnlyList<(string Schema, string Name)> Tables, bool Truncated)>
        ListTablesAsync(DbConnection connection,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var command = connection.CreateCommand();
        // Unlike the catalog, this lists base tables only and leaves views out.
        command.CommandText = """
                              SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES
                              WHERE TABLE_TYPE = 'BASE TABLE' AND TABLE_SCHEMA = DATABASE()
                              ORDER BY TABLE_NAME
                              """;
        command.CommandTimeout = 10;
        return await ReadTablesAsync(command, cancellationToken).ConfigureAwait(false);
    }

    ///   <inheritdoc />
    public override async Task<IReadOnlyList<DatabaseTableColumn>> DescribeTableAsync(DbConnection connection,
        DatabaseObjectName table,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(table);
        using var command = connection.CreateCommand();

        // The schema is named only when the table's own name lists more than one part ; a table named without
        // one is read in the connected database.
        var schemaFilter = table.Parts.Count > 1 ? "TABLE_SCHEMA = @schema" : "TABLE_SCHEMA = DATABASE()";
        // The fourth column is 1 when the database supplies the value itself, through a default,
        // auto increment or a generated expression.
        command.CommandText =
            "SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE,\r\n" +
            "       CASE WHEN COLUMN_DEFAULT IS NOT NULL OR EXTRA LIKE '%auto_increment%' OR EXTRA LIKE '%GENERATED%' THEN 1 ELSE 0 END\r\n" +
            "FROM INFORMATION_SCHEMA.COLUMNS\r\n" + $"WHERE {schemaFilter} AND TABLE_NAME = @table\r\n" +
            "ORDER BY ORDINAL_POSITION";
        command.CommandTimeout = 10;
        // For a name of parts db and tbl, @table is tbl and @schema is db. With three or more
        // parts, only the first and last are used.
        AddParameter(command, "table", CatalogName(table.Last));
        if (table.Parts.Count > 1) AddParameter(command, "schema", CatalogName(table.Parts[0]));
        return await ReadColumnsAsync(command, cancellationToken).ConfigureAwait(false);
    }
}
