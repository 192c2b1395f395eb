/*
 * Opens unpooled PostgreSQL connections with ten-second connect and command timeouts, stripping
 * the brackets from an IPv6 host. Unquoted identifiers are folded to lower case both when names
 * are quoted into statements and when they are looked up in information_schema, so a name typed as
 * Orders finds the table orders. Strings go out with an unknown type so the server infers one from
 * the statement. Catalog, table-list and column queries run against information_schema with
 * parameters, and their commands are handed to the base class's reading helpers.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Threading;
    using System.Threading.Tasks;
    using Lab.Desktop.Domain.Components.Communication.Abstractions;
    using Lab.Desktop.Domain.Components.Communication.Configuration;
    using Lab.Desktop.Domain.Components.Communication.Discovery;
    using Npgsql;
    using NpgsqlTypes;

    /// <summary>
    /// PostgreSQL: unquoted names are lower-cased, as the server does.
    /// </summary>
    internal sealed class PostgreSqlDialect : DatabaseDialect
    {
        /// <inheritdoc/>
        public override string DisplayName => "PostgreSQL";

        /// <inheritdoc/>
        protected override DbConnection Create(DatabaseEndpoint endpoint, string user, string password, bool writes)
        {
            // An IPv6 address in brackets is passed without them.
            string host = endpoint.Server.Length >= 2 && endpoint.Server[0] == '['
                && endpoint.Server[^1] == ']' ? endpoint.Server[1..^1] : endpoint.Server;
            // Timeout is the connect timeout and CommandTimeout the default statement timeout,
            // both in seconds. With pooling off, closing the connection ends the session itself.
            return new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = endpoint.EffectivePort,
                Database = endpoint.Database,
                Username = user,
                Password = password,
                Timeout = 10,
                CommandTimeout = 10,
                Pooling = false,
                ApplicationName = ApplicationName,
            }.ConnectionString);
        }

        /// <inheritdoc/>
        public override string Quote(DatabaseNamePart part, DbConnection connection)
        {
            // Every name is double-quoted, so the server keeps the case chosen here. An unquoted
            // MyTable becomes "mytable", a quoted one keeps its case, and an embedded quote
            // doubles, so a"b becomes "a""b".
            string name = part.IsQuoted ? part.Text : part.Text.ToLowerInvariant();
            return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        /// <inheritdoc/>
        public override bool ReadsPlainAs(string name)
        {
            // True only for a plain name already in lower case: orders is read as written, while
            // the server would fold Orders to orders.
            return DatabaseObjectName.IsPlain(name) && string.Equals(name, name.ToLowerInvariant(), StringComparison.Ordinal);
        }

        /// <inheritdoc/>
        public override void AddKeyParameter(DbCommand command, string name, string value)
        {
            ArgumentNullException.ThrowIfNull(command);
            // Sent untyped, so the server gives it the type the statement needs.
            command.Parameters.Add(new NpgsqlParameter("@" + name, NpgsqlDbType.Unknown) { Value = value });
        }

        /// <inheritdoc/>
        public override bool IsTimeout(Exception failure)
        {
            // The server's cancellation state counts as a timeout; any other failure falls back to
            // the base check.
            return failure is PostgresException server && server.SqlState == CancelledState || base.IsTimeout(failure);
        }

        /// <inheritdoc/>
        public override async Task<DatabaseCatalog> ReadCatalogAsync(
            DbConnection connection,
            DatabaseDiscoveryPlan plan,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(plan);
            await using DbCommand command = connection.CreateCommand();
            // The {0} slot takes either nothing, which lists every table, or a case-insensitive
            // LIKE filter that uses backslash as its escape character.
            command.CommandText = CatalogQuery.Replace("{0}", plan.Tables is null ? string.Empty : "AND lower(c.table_name::text) LIKE lower(@tables) ESCAPE '\\'", StringComparison.Ordinal);
            command.CommandTimeout = 10;
            if (plan.Tables is not null)
            {
                // The parameter is added only when the filter has put @tables into the statement.
                command.Parameters.Add(new NpgsqlParameter("@tables", NpgsqlDbType.Text) { Value = LikePattern(plan.Tables) });
            }
            return await ReadRowsAsync(command, plan, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        protected override bool IsDefaultSchema(string schema)
        {
            // The comparison is case-sensitive, matching the lower-case name the server stores.
            return string.Equals(schema, "public", StringComparison.Ordinal);
        }

        /// <inheritdoc/>
        public override void AddValueParameter(DbCommand command, string name, object value)
        {
            ArgumentNullException.ThrowIfNull(command);
            // A string is sent untyped, so the server gives it the type the statement needs.
            if (value is string text)
            {
                command.Parameters.Add(new NpgsqlParameter("@" + name, NpgsqlDbType.Unknown) { Value = text });
                return;
            }
            // Values that are not strings keep the base class's typing.
            base.AddValueParameter(command, name, value);
        }

        /// <inheritdoc/>
        public override async Task<(IReadOnlyList<(string Schema, string Name)> Tables, bool Truncated)> ListTablesAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            await using DbCommand command = connection.CreateCommand();
            // Only base tables outside the two system schemas are listed, ordered by schema and
            // then name. The casts turn both name columns into text.
            command.CommandText = """
                SELECT table_schema::text, table_name::text FROM information_schema.tables
                WHERE table_type = 'BASE TABLE' AND table_schema NOT IN ('pg_catalog', 'information_schema')
                ORDER BY table_schema, table_name
                """;
            command.CommandTimeout = 10;
            return await ReadTablesAsync(command, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override async Task<IReadOnlyList<DatabaseTableColumn>> DescribeTableAsync(
            DbConnection connection,
            DatabaseObjectName table,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(table);
            // The query's fourth column is 1 when the server supplies a value anyway, through a
            // default, an identity or a generated column. is_nullable comes back as YES or NO
            // text.
            await using DbCommand command = connection.CreateCommand();
            string schema = table.Parts.Count > 1 ? "table_schema = @schema" : "table_schema = current_schema()";
            // current_schema() is the first existing schema in the search path, which is where an
            // unqualified insert with no mapping will land.
            command.CommandText = $"""
                SELECT column_name::text, data_type::text, is_nullable::text,
                       CASE WHEN column_default IS NOT NULL OR is_identity = 'YES' OR is_generated <> 'NEVER' THEN 1 ELSE 0 END
                FROM information_schema.columns
                WHERE {schema} AND table_name = @table
                ORDER BY ordinal_position
                """;
            command.CommandTimeout = 10;
            // Unquoted names are lower-cased first, as the server stores them.
            command.Parameters.Add(new NpgsqlParameter("@table", NpgsqlDbType.Text) { Value = CatalogName(table.Last) });
            // The schema is bound only for a qualified name, matching the @schema condition chosen
            // above; current_schema() needs no parameter.
            if (table.Parts.Count > 1)
            {
                command.Parameters.Add(new NpgsqlParameter("@schema", NpgsqlDbType.Text) { Value = CatalogName(table.Parts[0]) });
            }
            return await ReadColumnsAsync(command, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        protected override string CatalogName(DatabaseNamePart part)
        {
            // Folds names the way the server does when storing them: an unquoted Orders is looked
            // up as orders, while a quoted Orders stays Orders.
            return part.IsQuoted ? part.Text : part.Text.ToLowerInvariant();
        }

        private const string CancelledState = "57014";
        /// <summary>
        /// The subquery marks a column as key only when its table's primary key has exactly one
        /// column. HAVING COUNT(*) = 1 drops composite keys, so all their columns read 0, and MIN
        /// picks the single column's name. Views are included, system schemas are excluded, and
        /// rows are sorted by schema, table and ordinal.
        /// </summary>
        private const string CatalogQuery = """
            SELECT c.table_schema, c.table_name, c.column_name, c.data_type, c.ordinal_position,
                   CASE WHEN k.column_name IS NULL THEN 0 ELSE 1 END
            FROM information_schema.columns c
            JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name
            LEFT JOIN (
                SELECT ku.table_schema, ku.table_name, MIN(ku.column_name::text) AS column_name
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage ku
                  ON ku.constraint_schema = tc.constraint_schema AND ku.constraint_name = tc.constraint_name
                 AND ku.table_schema = tc.table_schema AND ku.table_name = tc.table_name
                WHERE tc.constraint_type = 'PRIMARY KEY'
                GROUP BY ku.table_schema, ku.table_name
                HAVING COUNT(*) = 1
            ) k ON k.table_schema = c.table_schema AND k.table_name = c.table_name AND k.column_name = c.column_name::text
            WHERE t.table_type IN ('BASE TABLE', 'VIEW')
              AND c.table_schema NOT IN ('pg_catalog', 'information_schema')
              {0}
            ORDER BY c.table_schema, c.table_name, c.ordinal_position
            """;
    }
}
