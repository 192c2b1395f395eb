/*
 * Opens ODBC connections through either a named data source or a full connection text, and appends
 * the user and password as UID and PWD pairs with brace escaping. Failures are sorted by their
 * SQLSTATE codes into timeouts, lost connections and missing sources. For a missing source, the
 * registry held in the field is handed to OdbcSourceDiagnosis, so the error can say which data
 * source or driver is absent or 32-bit only. Catalog reads, table lists and column descriptions
 * all come from the driver's Tables and Columns schema collections, not from SQL queries.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Odbc;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Lab.Desktop.Domain.Components.Communication.Abstractions;
    using Lab.Desktop.Domain.Components.Communication.Configuration;
    using Lab.Desktop.Domain.Components.Communication.Discovery;

    /// <summary>
    /// ODBC, through a data source name or a full connection text.
    /// </summary>
    internal sealed class OdbcDialect : DatabaseDialect
    {
        /// <summary>
        /// Read only by Explained, to compare the endpoint's source or driver with those registered
        /// on this computer.
        /// </summary>
        private readonly IOdbcRegistry _registry;

        /// <summary>Uses this computer's registry.</summary>
        public OdbcDialect() : this(new WindowsOdbcRegistry())
        {
        }

        /// <summary>Test registry.</summary>
        internal OdbcDialect(IOdbcRegistry registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <inheritdoc/>
        public override string DisplayName => "ODBC";

        /// <inheritdoc/>
        public override bool NamesParameters => false;

        /// <inheritdoc/>
        protected override DbConnection Create(DatabaseEndpoint endpoint, string user, string password, bool writes)
        {
            // Trailing semicolons are trimmed so an appended pair never leaves an empty one:
            // "Driver={X};" with a user becomes "Driver={X};UID=...". A data source name is
            // escaped the same way as the credentials.
            string connection = endpoint.OdbcIsConnectionText ? endpoint.Odbc.TrimEnd(';') : "DSN=" + Escaped(endpoint.Odbc);
            if (!string.IsNullOrEmpty(user))
            {
                connection += ";UID=" + Escaped(user);
            }
            if (!string.IsNullOrEmpty(password))
            {
                connection += ";PWD=" + Escaped(password);
            }
            // ConnectionTimeout is in seconds and bounds opening the connection, not later
            // commands.
            return new OdbcConnection(connection) { ConnectionTimeout = 10 };
        }

        /// <inheritdoc/>
        protected override Exception Explained(Exception failure, DatabaseEndpoint endpoint)
        {
            // The failure is replaced only when it is a not-found failure and the diagnosis has a
            // finding. The finding's instructions come first, the driver manager's message follows
            // in parentheses, and the original becomes the inner exception. Every other case
            // returns null.
            return IsNotFound(failure) && OdbcSourceDiagnosis.Diagnose(endpoint, _registry) is { } finding
                ? new InvalidOperationException(finding.Instructions + " (The ODBC driver manager said: " + failure.Message + ")", failure)
                : null;
        }

        private static bool IsNotFound(Exception failure)
        {
            // IM002, IM003 and IM014 are the driver manager states for a data source not found, a
            // driver that could not be loaded, and a driver whose architecture does not match the
            // program. Any one error record carrying one of them is enough.
            return failure is OdbcException odbc && odbc.Errors.Cast<OdbcError>().Any(error =>
                error.SQLState is "IM002" or "IM003" or "IM014");
        }

        /// <inheritdoc/>
        public override void AddParameter(DbCommand command, string name, object value)
        {
            // Whole seconds only: the fraction of a second is dropped.
            base.AddParameter(command, name, value is DateTime time ? new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind) : value);
        }

        /// <inheritdoc/>
        public override string Quote(DatabaseNamePart part, DbConnection connection)
        {
            if (!part.IsQuoted && DatabaseObjectName.IsPlain(part.Text))
            {
                return part.Text;
            }
            using OdbcCommandBuilder builder = new OdbcCommandBuilder();
            // The builder asks the open connection's driver for its quote character, so the
            // connection must be an OdbcConnection; any other type makes this cast throw.
            return builder.QuoteIdentifier(part.Text, (OdbcConnection)connection);
        }

        /// <inheritdoc/>
        public override bool IsTimeout(Exception failure)
        {
            // Because && binds tighter than ||, the base check runs whenever the failure is not an
            // OdbcException or none of its records carries HYT00 or HYT01.
            return failure is OdbcException odbc && odbc.Errors.Cast<OdbcError>().Any(error => error.SQLState is "HYT00" or "HYT01") || base.IsTimeout(failure);
        }

        /// <inheritdoc/>
        public override bool LostConnection(Exception failure, DbConnection connection)
        {
            // Any class 08 state is a connection failure.
            return failure is OdbcException odbc && odbc.Errors.Cast<OdbcError>().Any(error => error.SQLState?.StartsWith("08", StringComparison.Ordinal) ?? false)
                || base.LostConnection(failure, connection);
        }

        /// <inheritdoc/>
        public override async Task<DatabaseCatalog> ReadCatalogAsync(
            DbConnection connection,
            DatabaseDiscoveryPlan plan,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(plan);
            // Tables and views that the plan matches.
            List<(string Schema, string Name)> tables = [];
            // Rows are skipped when they have no name, a type other than TABLE or VIEW, or a name
            // the plan does not match. The schema may be null for drivers without schemas.
            DataTable discovered = await connection.GetSchemaAsync("Tables", cancellationToken).ConfigureAwait(false);
            foreach (DataRow row in discovered.Rows)
            {
                if (row["TABLE_NAME"] is not string text || row["TABLE_TYPE"] as string is not ("TABLE" or "VIEW") || !plan.Matches(text))
                {
                    continue;
                }
                tables.Add((row["TABLE_SCHEM"] as string, text));
            }
            // Only the first 100 matched tables are described, and the flag records that more
            // existed: with 150 matches, columns come from 100 tables and clipped is true.
            bool clipped = tables.Count > 100;
            List<DatabaseCatalogColumn> columns = [];
            foreach ((string schema, string name) in tables.Take(100))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The restriction array is catalog, schema, table, column, and null leaves that
                // part unrestricted, so a null schema matches the table name in any schema.
                DataTable described = await connection.GetSchemaAsync("Columns", [null, schema, name, null], cancellationToken).ConfigureAwait(false);
                // Within each table, unnamed columns are dropped and the rest are sorted by
                // ordinal, with a missing ordinal counting as 0. DATA_TYPE becomes a short, or
                // null when absent.
                columns.AddRange(described.Rows.Cast<DataRow>().Select(row =>
                    new DatabaseCatalogColumn((string)schema, name, row["COLUMN_NAME"] as string ?? string.Empty, row["TYPE_NAME"] as string ?? string.Empty, row["DATA_TYPE"] is not DBNull ? Convert.ToInt16(row["DATA_TYPE"], CultureInfo.InvariantCulture) : null, row["ORDINAL_POSITION"] is not DBNull ? Convert.ToInt32(row["ORDINAL_POSITION"], CultureInfo.InvariantCulture) : 0,
                        false)).Where(column => column.Column.Length > 0).OrderBy(column => column.Ordinal));
            }
            return new DatabaseCatalog(columns, clipped);
        }

        /// <inheritdoc/>
        public override async Task<(IReadOnlyList<(string Schema, string Name)> Tables, bool Truncated)> ListTablesAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            List<(string, string)> tables = [];
            DataTable schema = await connection.GetSchemaAsync("Tables", cancellationToken).ConfigureAwait(false);
            foreach (DataRow row in schema.Rows)
            {
                if (row["TABLE_NAME"] is not string name || row["TABLE_TYPE"] as string != "TABLE")
                {
                    continue;
                }
                // The check comes before the add, so truncation is reported only when a further
                // table follows a full list; exactly MaximumListedTables tables return false.
                // Views are not listed here.
                if (tables.Count == MaximumListedTables)
                {
                    return (tables, true);
                }
                tables.Add((row["TABLE_SCHEM"] as string, name));
            }
            return (tables, false);
        }

        /// <inheritdoc/>
        public override async Task<IReadOnlyList<DatabaseTableColumn>> DescribeTableAsync(
            DbConnection connection,
            DatabaseObjectName table,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(table);
            string schema = table.Parts.Count > 1 ? table.Parts[0].Text : null;
            // A column is required only when NULLABLE is 0, no COLUMN_DEF value is present, and
            // its type name mentions none of identity, counter or autoincrement. A missing
            // NULLABLE counts as nullable, and COLUMN_DEF is tested for presence because the
            // collection may lack it. A NOT NULL "int identity" column is therefore not required.
            DataTable described = await connection.GetSchemaAsync("Columns", [null, schema, table.Last.Text, null], cancellationToken).ConfigureAwait(false);
            // Required only when the constraint guarantees a value; a NOT NULL column with a
            // default may be left out of the insert.
            return described.Rows.Cast<DataRow>().Select(row =>
                (Column: row["COLUMN_NAME"] as string ?? string.Empty,
                    Type: row["TYPE_NAME"] as string ?? string.Empty,
                    Nullable: row["NULLABLE"] is DBNull || Convert.ToInt32(row["NULLABLE"], System.Globalization.CultureInfo.InvariantCulture) != 0,
                    Defaulted: described.Columns.Contains("COLUMN_DEF") && row["COLUMN_DEF"] is not (DBNull or null),
                    Ordinal: row["ORDINAL_POSITION"] is not DBNull ? Convert.ToInt32(row["ORDINAL_POSITION"], System.Globalization.CultureInfo.InvariantCulture) : 0))
                .Where(column => column.Column.Length > 0).OrderBy(column => column.Ordinal)
                .Select(column => new DatabaseTableColumn(column.Column, column.Type, !column.Nullable && !column.Defaulted
                    && !column.Type.Contains("identity", StringComparison.OrdinalIgnoreCase)
                    && !column.Type.Contains("counter", StringComparison.OrdinalIgnoreCase)
                    && !column.Type.Contains("autoincrement", StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        /// <summary>Braces a value that contains a reserved character; a closing one doubles.</summary>
        private static string Escaped(string value)
        {
            // The value stays bare unless it holds ;, {, } or =, or starts or ends with a space.
            // Otherwise it is wrapped in braces with each } doubled, so "pa;ss}" becomes
            // "{pa;ss}}}".
            return value.AsSpan().IndexOfAny(";{}=") < 0 && !value.StartsWith(' ') && !value.EndsWith(' ') ? value : "{" + value.Replace("}", "}}", StringComparison.Ordinal) + "}";
        }
    }
}
