using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Opens connections and quotes identifiers for one database engine. Everything that differs
    /// between the engines lives in subclasses, so the reading, writing and discovery code does
    /// not ask which database it is talking to beyond this one object.
    /// </summary>
    internal abstract class DatabaseDialect
    {
        protected const string ApplicationName = "Fentatia Lab";

        /// <summary>The most tables a table listing returns.</summary>
        public const int MaximumListedTables = 500;

        /// <summary>The engine's name for display, e.g. "SQL Server" or "PostgreSQL".</summary>
        public abstract string DisplayName { get; }

        /// <summary>Creates a connection to the endpoint without opening it.</summary>
        protected abstract DbConnection Create(
            DatabaseEndpoint endpoint,
            string user,
            string password,
            bool writes);

        /// <summary>SQL for one identifier part.</summary>
        public abstract string Quote(DatabaseNamePart part, DbConnection connection);

        /// <summary>
        /// The tables the login can read — at most <see cref="MaximumListedTables"/> of them (the
        /// second result is whether more exist than were returned) — as (schema, name).
        /// </summary>
        public abstract Task<(IReadOnlyList<(string Schema, string Name)> Tables, bool Truncated)> ListTablesAsync(
            DbConnection connection,
            CancellationToken cancellationToken);

        /// <summary>
        /// The columns of one table.
        /// </summary>
        public abstract Task<IReadOnlyList<DatabaseTableColumn>> DescribeTableAsync(
            DbConnection connection,
            DatabaseObjectName table,
            CancellationToken cancellationToken);

        /// <summary>
        /// The columns of every table the plan selects, read with the given connection.
        /// </summary>
        public abstract Task<DatabaseCatalog> ReadCatalogAsync(
            DbConnection connection,
            DatabaseDiscoveryPlan plan,
            CancellationToken cancellationToken);

        /// <summary>The dialect for a database kind.</summary>
        public static DatabaseDialect For(DatabaseKind kind)
        {
            // Any kind not listed, including values added later, falls back to ODBC.
            return kind switch
            {
                DatabaseKind.SqlServer => new SqlServerDialect(),
                DatabaseKind.PostgreSql => new PostgreSqlDialect(),
                DatabaseKind.MySql => new MySqlDialect(),
                DatabaseKind.Sqlite => new SqliteDialect(),
                _ => new OdbcDialect()
            };
        }

        /// <summary>
        /// Whether a parameter's name is spelled with the "@" prefix.
        /// </summary>
        public virtual bool NamesParameters => true;

        /// <summary>
        /// Creates and opens a connection. A server that signs in with a user is refused when no
        /// user is given.
        /// </summary>
        /// <remarks>
        /// A failure while the caller's token is cancelled is reported as cancellation; any other
        /// failure is passed through <see cref="Explained"/>.
        /// </remarks>
        public async Task<DbConnection> OpenAsync(
            DatabaseEndpoint endpoint,
            string user,
            string password,
            bool writes,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(endpoint);

            // Only server engines signing in with a user need one; file databases and Windows
            // sign-in pass through with a blank user.
            if (DatabaseEndpoint.IsServer(endpoint.Kind)
                && DatabaseEndpoint.SignsInWithUser(endpoint.Kind, endpoint.WindowsSignIn)
                && String.IsNullOrWhiteSpace(user))
            {
                throw new InvalidOperationException(
                    "No database user is entered yet: type the user the station signs in with, and its password, on the device's Sign-in card.");
            }

            // Checked before Create so a cancelled caller never builds a connection that would
            // only need disposing.
            cancellationToken.ThrowIfCancellationRequested();
            // The user is trimmed so spaces typed around it are not sent as part of the login
            // name.
            var connection = Create(endpoint, user?.Trim(), password, writes);

            // WaitAsync lets the caller's token end the wait even when a driver's OpenAsync
            // does not act on it.
            var opening = Task.CompletedTask;

            try
            {
                opening = connection.OpenAsync(cancellationToken);
                // WaitAsync can throw before the open finishes, which is why the first catch tests
                // opening.IsCompleted before deciding who disposes the connection.
                await opening.WaitAsync(cancellationToken).ConfigureAwait(false);
                // Covers a driver that completes the open even though the token was cancelled
                // meanwhile; the connection is then disposed by the catch below it.
                cancellationToken.ThrowIfCancellationRequested();

                return connection;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested && !opening.IsCompleted)
            {
                // The open is still in flight; the connection is disposed once it finishes.
                opening.ContinueWith(
                    static (abandoned, state) =>
                    {
                        // Reading Exception marks a faulted open as observed, so a failure nobody
                        // awaits does not surface later as an unobserved task exception.
                        _ = abandoned.Exception; // observed here, else it surfaces as unobserved
                        ((DbConnection)state!).Dispose();
                    },
                    connection,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                throw;
            }
            catch (Exception failure) when (cancellationToken.IsCancellationRequested
                                            && failure is not OperationCanceledException)
            {
                // A failure after cancellation was requested is reported as cancellation.
                await connection.DisposeAsync().ConfigureAwait(false);

                throw new OperationCanceledException(failure.Message, failure, cancellationToken);
            }
            catch (Exception failure)
            {
                await connection.DisposeAsync().ConfigureAwait(false);

                var explained = Explained(failure, endpoint);

                if (explained is not null)
                    throw explained;

                // A bare throw keeps the engine's exception and its stack trace when the dialect
                // has nothing clearer to offer.
                throw;
            }
        }

        /// <summary>Translates an open failure into something the plant operator can act on, or <see langword="null"/> to leave it as the engine reported it.</summary>
        protected virtual Exception? Explained(Exception failure, DatabaseEndpoint endpoint)
        {
            return null;
        }

        /// <summary>Concatenates the quoted parts with a dot between them.</summary>
        public string Quote(DatabaseObjectName name, DbConnection connection)
        {
            ArgumentNullException.ThrowIfNull(name);
            return String.Join('.', name.Parts.Select(part => Quote(part, connection)));
        }

        /// <summary>
        /// Whether an unquoted name reads as itself.
        /// </summary>
        public virtual bool ReadsPlainAs(string name)
        {
            return DatabaseObjectName.IsPlain(name);
        }

        /// <summary>
        /// The condition that selects the newest row of <paramref name="quotedTable"/>, compared
        /// on <paramref name="quotedDateColumn"/>.
        /// </summary>
        public virtual string NewestRowCondition(string quotedTable, string quotedDateColumn)
        {
            // Every row sharing the maximum date matches, so ties return more than one row, and an
            // empty table or all-null dates return none.
            return $"{quotedDateColumn} = (SELECT MAX({quotedDateColumn}) FROM {quotedTable})";
        }

        /// <summary>
        /// Adds a string parameter declared as <see cref="DbType.String"/>.
        /// </summary>
        public virtual void AddKeyParameter(DbCommand command, string name, string value)
        {
            ArgumentNullException.ThrowIfNull(command);

            var parameter = command.CreateParameter();
            // Engines with NamesParameters false get the name as given, so the SQL text must spell
            // placeholders to match.
            parameter.ParameterName = NamesParameters ? "@" + name : name;
            parameter.DbType = DbType.String;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Adds a parameter; a null value is sent as <see cref="DBNull"/>.
        /// </summary>
        public virtual void AddParameter(DbCommand command, string name, object? value)
        {
            ArgumentNullException.ThrowIfNull(command);

            var parameter = command.CreateParameter();
            parameter.ParameterName = NamesParameters ? "@" + name : name;
            // A null Value is not sent as SQL NULL by ADO.NET providers, so null becomes DBNull.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Adds a write value parameter; unless an engine overrides it, the same as
        /// <see cref="AddParameter"/>.
        /// </summary>
        public virtual void AddValueParameter(DbCommand command, string name, object? value)
        {
            AddParameter(command, name, value);
        }

        /// <summary>How a catalog schema is reported.</summary>
        protected virtual string CatalogName(DatabaseNamePart part)
        {
            return part.Text;
        }

        /// <summary>Runs a command returning (schema, name) rows.</summary>
        protected static async Task<(IReadOnlyList<(string Schema, string Name)> Tables, bool Truncated)>
            ReadTablesAsync(DbCommand command, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(command);
            var tables = new List<(string Schema, string Name)>();

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The limit is checked before the add, so a 501st row only proves there are more:
                // 500 tables come back flagged truncated, and exactly 500 rows come back with
                // false.
                if (tables.Count == MaximumListedTables)
                    return (tables, true);

                tables.Add((
                    reader.IsDBNull(0) ? null! : reader.GetString(0),
                    reader.GetString(1)));
            }

            return (tables, false);
        }

        /// <summary>Runs a command returning (name, type, identity, key) rows.</summary>
        protected static async Task<IReadOnlyList<DatabaseTableColumn>> ReadColumnsAsync(
            DbCommand command,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(command);
            var columns = new List<DatabaseTableColumn>();

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Identity and key columns are the ones marked not writable, so a write never sets
                // a generated or key value.
                var identity = !reader.IsDBNull(2) && Flag(reader.GetValue(2));
                var key = !reader.IsDBNull(3) && Flag(reader.GetValue(3));

                // A null type is reported as an empty string, while the name column must never be
                // null or GetString throws.
                columns.Add(new DatabaseTableColumn(
                    reader.GetString(0),
                    reader.IsDBNull(1) ? String.Empty : reader.GetString(1),
                    !identity && !key));
            }

            return columns;
        }

        /// <summary>
        /// Engines report these flags as booleans, "YES"/"NO" text, or numbers; any other text is
        /// false, and a value that is neither text nor numeric makes Convert throw.
        /// </summary>
        private static bool Flag(object value)
        {
            return value switch
            {
                bool flag => flag,
                string text => String.Equals(text, "YES", StringComparison.OrdinalIgnoreCase)
                               || String.Equals(text, "1", StringComparison.Ordinal)
                               || String.Equals(text, "true", StringComparison.OrdinalIgnoreCase),
                _ => Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0
            };
        }

        /// <summary>
        /// Whether the failure is a <see cref="TimeoutException"/>, itself or as its inner exception.
        /// </summary>
        public virtual bool IsTimeout(Exception failure)
        {
            return failure is TimeoutException
                   || failure.InnerException is TimeoutException;
        }

        /// <summary>Whether the failure means the connection itself is gone.</summary>
        public virtual bool LostConnection(Exception failure, DbConnection connection)
        {
            ArgumentNullException.ThrowIfNull(connection);
            // The state test alone decides; the failure itself is not looked at unless an engine
            // overrides this.
            return connection.State != ConnectionState.Open;
        }

        /// <summary>
        /// The table expression after FROM: schema-qualified when a schema is given that the
        /// engine does not imply, with each part written as <see cref="ReadsPlainAs"/> decides.
        /// </summary>
        public virtual string TableField(string schema, string table)
        {
            // A null or empty schema, or one the engine implies, yields the bare table name.
            if (!String.IsNullOrEmpty(schema) && !IsDefaultSchema(schema))
                return DatabaseObjectName.Write(schema, ReadsPlainAs(schema)) + "." +
                       DatabaseObjectName.Write(table, ReadsPlainAs(table));

            return DatabaseObjectName.Write(table, ReadsPlainAs(table));
        }

        /// <summary>
        /// Whether the engine implies this schema, so a table in it is written without one.
        /// </summary>
        protected virtual bool IsDefaultSchema(string schema)
        {
            return false;
        }

        /// <summary>A filter value as a LIKE pattern, with <c>*</c> already read as the wildcard.</summary>
        protected static string LikePattern(string tables)
        {
            // Room for a few escapes without regrowing the builder; it still grows when more are
            // needed.
            var pattern = new StringBuilder(tables.Length + 4);

            foreach (var character in tables)
            {
                switch (character)
                {
                    case '*':
                        pattern.Append('%');
                        break;
                    // Backslash is the escape character here, so the LIKE clause that uses this
                    // pattern must declare it. A filter of "line_*" becomes "line\_%", so the
                    // underscore matches only itself.
                    case '%' or '_' or '\\':
                        pattern.Append('\\').Append(character);
                        break;
                    default:
                        pattern.Append(character);
                        break;
                }
            }

            return pattern.ToString();
        }

        /// <summary>Reads a (schema, table, column, type, position, key) result set into the catalog.</summary>
        protected static async Task<DatabaseCatalog> ReadRowsAsync(
            DbCommand command,
            DatabaseDiscoveryPlan plan,
            CancellationToken cancellationToken)
        {
            var columns = new List<DatabaseCatalogColumn>();
            var tables = new HashSet<(string Schema, string Name)>();

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Guards against a provider whose ReadAsync does not itself act on the token
                // during a long catalog read.
                cancellationToken.ThrowIfCancellationRequested();

                // Same null-schema rule as the table listing; the pair (null, table) is still a
                // distinct entry in the set.
                var schema = reader.IsDBNull(0) ? null! : reader.GetString(0);
                var table = reader.GetString(1);

                // Tables the plan rejects do not count toward the limit.
                if (!plan.Matches(table))
                    continue;

                // The check comes after the Add, so the table that would be the 101st ends the
                // read before any of its columns go in, and the catalog holds columns of 100
                // tables at most. A table seen again adds nothing to the count, which assumes the
                // rows arrive grouped by table.
                if (tables.Add((schema, table)) && tables.Count > 100)
                    return new DatabaseCatalog(columns, true);

                columns.Add(new DatabaseCatalogColumn(
                    schema,
                    table,
                    reader.GetString(2),
                    reader.IsDBNull(3) ? String.Empty : reader.GetString(3),
                    null,
                    Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture),
                    !reader.IsDBNull(5) && Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture) != 0));
            }

            return new DatabaseCatalog(columns, false);
        }
    }
}
