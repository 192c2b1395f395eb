namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

/// <summary>
/// An open connection to one SQL database, that reads and writes row cells and runs read-only queries, and commands by their SQL.
/// </summary>
internal sealed class DatabaseDeviceAsset : IAsyncAsset, IAssetReadDiagnostics, IDatabaseTableAsset
{
    internal const string DriverName = "Database";

    /// <summary>Separates the row group from the column in the key of one read row.</summary>
    private const char Separator = '\u001F';

    /// <summary>What the host says when the link is down — a fault it recognises, so it waits for the link to return.</summary>
    private const string Unreachable = "The database cannot be reached from this station now.";

    private readonly DatabaseEndpoint _endpoint;
    private readonly DatabaseDialect _dialect;
    private readonly AssetCredentials? _credentials;
    private readonly bool _writes;
    private readonly TimeProvider _time;
    private readonly RefusedTagAddressLog _refused = new(DriverName);

    /// <summary>Why each tag has no value, so the asset can say when server browse asks (<see cref="ExplainMissingValue"/>).</summary>
    private readonly ConcurrentDictionary<string, AssetReadRefusal> _missing = new(StringComparer.Ordinal);

    /// <summary>One protocol turn at a time — reads and writes all go through the one connection.</summary>
    private readonly SemaphoreSlim _turn = new(1, 1);

    /// <summary>The columns that must share one read, so every column of one row is read by one SELECT of that row.</summary>
    private readonly Dictionary<string, List<string>> _rows = new(StringComparer.Ordinal);

    /// <summary>The values held over from the SELECT of a row, so the columns the server asks for in one pass are read together.</summary>
    private readonly Dictionary<string, (object? Raw, DateTimeOffset At)> _held = new(StringComparer.Ordinal);

    /// <summary>The row groups already held to one column a statement, because the table answers nothing else.</summary>
    private readonly HashSet<string> _alone = new(StringComparer.Ordinal);

    private DbConnection? _connection;
    private volatile bool _connected;

    internal DatabaseDeviceAsset(
        string assetName,
        DatabaseEndpoint endpoint,
        AssetCredentials? credentials,
        IEnumerable<DatabaseTagAddress> addresses,
        bool writes,
        TimeProvider? time = null)
    {
        AssetName = assetName ?? throw new ArgumentNullException(nameof(assetName));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _dialect = DatabaseDialect.For(endpoint.Kind);
        _credentials = credentials;
        _writes = writes;
        _time = time ?? TimeProvider.System;

        // The columns of one row are the union of the tags that name it, so one SELECT reads them all.
        foreach (DatabaseTagAddress address in addresses ?? [])
        {
            // The groups are built up front, so the first read of a row already fetches every
            // column any tag names in it.
            Columns(address);
        }
    }

    internal string AssetName { get; }

    public bool IsConnected => _connected;

    /// <summary>The connection is open and the link says so.</summary>
    private bool IsOpen
    {
        get
        {
            DbConnection? connection = _connection;

            return _connected && connection is not null && connection.State == ConnectionState.Open;
        }
    }

    /// <summary>Open the connection, replacing any connection already open.</summary>
    internal async Task OpenAsync(CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Replacing a connection disposes the one open, and a connection open is not reusable.
            DbConnection? stale = _connection;
            if (stale is not null)
            {
                // The field is cleared before the old connection is disposed, so a failure while
                // disposing never leaves a disposed connection in _connection.
                _connection = null;
                await stale.DisposeAsync().ConfigureAwait(false);
            }

            DbConnection connection = await _dialect
                .OpenAsync(_endpoint, _credentials?.Username, _credentials?.Password, _writes, cancellationToken)
                .ConfigureAwait(false);

            _connection = connection;

            // A value read from the last connection is not held over to the next one.
            _held.Clear();
            _connected = true;
        }
        finally
        {
            _turn.Release();
        }

        AppLog.For(LogSource.Connector).Information(
            "Connected to the {Database} database {Where}",
            _dialect.DisplayName,
            Where());
    }

    /// <inheritdoc />
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _connected = false;
            _held.Clear();

            DbConnection? connection = _connection;
            if (connection is not null)
            {
                _connection = null;
                await connection.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>
    /// Read the value now, from the cell the tag names, or the query's last row.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A cell is read by one SELECT of its row. A statement opens the row it names, so the columns of a
    /// row cost one statement each, and the columns the server asks for in one pass cost one SELECT
    /// between them: the first column read holds the rest, and the next pass takes them instead of
    /// asking again.
    /// </para>
    /// <para>
    /// A value held over is handed back for half the tag's polling interval, and never after anything
    /// was written.
    /// </para>
    /// </remarks>
    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);

        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DatabaseTagAddress address;
            OpcUaDataType type;
            try
            {
                address = tag.ReadAddressOnce(DatabaseTagAddress.Parse);
            }
            catch (FormatException problem)
            {
                _refused.RefuseRead(tag, problem.Message);
                // A bad address yields the default reading. Its reason is kept by _refused, which
                // ExplainMissingValue checks before _missing.
                return default;
            }

            if (!DatabaseValues.TryTypeOf(tag.Type, out type))
            {
                return new AssetReading(Missing(tag, $"The {DriverName} driver does not read a value of type {tag.Type}."));
            }

            if (!IsOpen)
            {
                // A connection found closed also clears the flag, so the host sees the link as
                // gone without anything having to throw.
                _connected = false;
                return default;
            }

            object? value = address.Source switch
            {
                DatabaseTagSource.Fields => await ReadCellAsync(tag, address, type, cancellationToken).ConfigureAwait(false),
                DatabaseTagSource.Query => await ReadQueryAsync(tag, address, type, cancellationToken).ConfigureAwait(false),
                _ => Missing(tag, "This tag is only written, by its own command; it reads nothing."),
            };

            // A value to read, and a reason a value is none only while it is missing.
            if (value is not null)
            {
                _missing.TryRemove(tag.Name, out _);
            }

            return new AssetReading(value);
        }
        catch (Exception failure) when (cancellationToken.IsCancellationRequested && failure is not OperationCanceledException)
        {
            throw new OperationCanceledException(failure.Message, failure, cancellationToken);
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Why the tag was last read as nothing, or none.</summary>
    public AssetReadRefusal? ExplainMissingValue(AssetTag tag)
    {
        return tag is null
            ? null
            : _refused.Explain(tag) ?? (_missing.TryGetValue(tag.Name, out AssetReadRefusal? missing) ? missing : null);
    }

    /// <summary>Read the cell the address names, through the row and the neighbours read with it.</summary>
    private async Task<object?> ReadCellAsync(
        AssetTag tag,
        DatabaseTagAddress address,
        OpcUaDataType type,
        CancellationToken cancellationToken)
    {
        if (!TryNames(address, out DatabaseObjectName table, out _, out _, out string? refusal))
        {
            _refused.RefuseRead(tag, refusal!);
            return null;
        }

        // A value held over from the last SELECT of this row is taken instead of asking again.
        string key = address.RowGroup + Separator + address.Column;
        // Only neighbours are ever held, never the column asked for, so the second read of the
        // same cell in a pass always reaches the database.
        object? predicted = TakeHeld(key, tag.PollingInterval);
        if (predicted is not null)
        {
            return ValueOf(tag, predicted, type);
        }

        /*
         * The columns this row is read by, all of them at once, so the next reading of its other
         * columns is the one already held. A row whose columns the database refused together is read
         * column by column.
         */
        List<string> columns = _alone.Contains(address.RowGroup!)
            ? [address.Column]
            : Columns(address);
        (DatabaseFetchOutcome outcome, List<(string Column, object? Raw)>? row, string? failure) = await FetchAsync(address, columns, cancellationToken)
            .ConfigureAwait(false);

        // The single-column retry only runs when more than one column was asked for; a single
        // column that is refused is reported as refused directly.
        if (outcome == DatabaseFetchOutcome.Refused && columns.Count > 1)
        {
            (DatabaseFetchOutcome single, List<(string Column, object? Raw)>? singleRow, string? singleFailure) =
                await FetchAsync(address, [address.Column], cancellationToken).ConfigureAwait(false);

            // The one column is read where all of them together were refused: the row is read column
            // by column from the next reading on, and that is logged once.
            if (single != DatabaseFetchOutcome.Refused)
            {
                _ = _alone.Add(address.RowGroup!);
                AppLog.For(LogSource.Connector).Information(
                    "The {Database} database refused one query for the columns of a row of {Table}, so the device {Device} reads that row column by column: {Cause}",
                    _dialect.DisplayName,
                    address.Table,
                    AssetName,
                    failure);
            }

            (outcome, row, failure) = (single, singleRow, singleFailure);
        }

        switch (outcome)
        {
            case DatabaseFetchOutcome.Lost:
                // A lost connection records no reason, because Failed has already cleared
                // _connected and the host waits for the link instead.
                return null;

            case DatabaseFetchOutcome.NoRow:
                return address.Row == DatabaseRowSelector.Key
                    ? Missing(tag, $"No row of {address.Table} has '{address.KeyValue}' in {address.KeyColumn}.")
                    : Missing(tag, $"The table {address.Table} has no row yet.", retry: true);

            case DatabaseFetchOutcome.ManyRows:
                return Missing(tag, $"'{address.KeyValue}' is in more than one row of {address.KeyColumn} in {address.Table}, and the tag reads one row.");

            case DatabaseFetchOutcome.Refused:
                return Missing(tag, failure!);
        }

        /*
         * The other columns fetched with this one, held for the next read of their tags only. The value
         * asked for is not held over, so a cell read twice tells the database twice.
         */
        DateTimeOffset now = _time.GetUtcNow();
        object? value = null;
        // If the row came back without the asked column, value stays null and ValueOf decides how
        // that reads.
        foreach ((string column, object? raw) in row!)
        {
            if (string.Equals(column, address.Column, StringComparison.Ordinal))
            {
                value = raw;
            }
            else
            {
                // Each held value is stamped with this read's time, so every column fetched
                // together runs out together.
                _held[address.RowGroup + Separator + column] = (raw, now);
            }
        }

        return ValueOf(tag, value, type);
    }

    /// <summary>Run the query, and read the value in its first column, from the last row it returns.</summary>
    private async Task<object?> ReadQueryAsync(
        AssetTag tag,
        DatabaseTagAddress address,
        OpcUaDataType type,
        CancellationToken cancellationToken)
    {
        DatabaseStatement query = address.Query!;
        DatabaseTagFault fault = query.CheckQuery();
        if (fault != DatabaseTagFault.None)
        {
            // The query is checked on every read, before anything runs; only a single read-only
            // SELECT or WITH is executed.
            _refused.RefuseRead(tag, $"the query is not one SELECT or WITH that only reads ({fault}).");
            return null;
        }

        try
        {
            using DbCommand command = Command(query.Text, Values(null));
            await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // The query is read only as far as its first row, and a row with no columns is treated
            // the same as no row.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || reader.FieldCount == 0)
            {
                return Missing(tag, "The query returned no row.");
            }

            return ValueOf(tag, reader.IsDBNull(0) ? DBNull.Value : reader.GetValue(0), type);
        }
        catch (Exception failure) when (IsDatabaseFailure(failure) && !cancellationToken.IsCancellationRequested)
        {
            // Failed returns true for a lost link; that records no reason, so the poll waits for
            // the link to come back.
            return Failed(failure, out string cause) ? null : Missing(tag, cause);
        }
    }

    /// <summary>Read the columns of one row, and explain what keeps them from it.</summary>
    private async Task<(DatabaseFetchOutcome Outcome, List<(string Column, object? Raw)>? Row, string? Failure)> FetchAsync(
        DatabaseTagAddress address,
        IReadOnlyList<string> columns,
        CancellationToken cancellationToken)
    {
        TryNames(address, out DatabaseObjectName table, out _, out DatabaseObjectName rowColumn, out _);
        DbConnection connection = _connection!;
        string target = _dialect.Quote(table, connection);
        string keyColumn = _dialect.Quote(rowColumn, connection);
        IEnumerable<string> names = columns.Select(column =>
        {
            DatabaseObjectName.TryParse(column, 1, out DatabaseObjectName name);

            return _dialect.Quote(name, connection);
        });

        bool byKey = address.Row == DatabaseRowSelector.Key;

        /*
         * The key value travels as a parameter, so a value that names a table or constrains a query is
         * a value.
         */
        string text = $"SELECT {string.Join(", ", names)} FROM {target} WHERE "
            + (byKey ? $"{keyColumn} = @key" : $"{keyColumn} = (SELECT MAX({keyColumn}) FROM {target})");

        try
        {
            using DbCommand command = Command(text, Values(null, byKey ? address.KeyValue : null));
            await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

            // A key value that names no row is answered as no row, not as a failure.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return (DatabaseFetchOutcome.NoRow, null, null);
            }

            var row = new List<(string Column, object? Raw)>(columns.Count);
            for (int index = 0; index < columns.Count; index++)
            {
                // DBNull is kept as a value rather than null, so a held empty cell can be told
                // apart from a cell that was never held.
                row.Add((columns[index], reader.IsDBNull(index) ? DBNull.Value : reader.GetValue(index)));
            }

            // A cell the key names is one row: a second row with the same key is refused rather than read.
            if (byKey && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return (DatabaseFetchOutcome.ManyRows, null, null);
            }

            return (DatabaseFetchOutcome.Row, row, null);
        }
        catch (Exception failure) when (IsDatabaseFailure(failure) && !cancellationToken.IsCancellationRequested)
        {
            bool lost = Failed(failure, out string cause);

            // A failure that is not a lost link becomes Refused, and that is what sets off the
            // single-column retry in ReadCellAsync.
            return (lost ? DatabaseFetchOutcome.Lost : DatabaseFetchOutcome.Refused, null, cause);
        }
    }

    /// <summary>The columns the table is read by, in the order they were first asked for.</summary>
    private List<string> Columns(DatabaseTagAddress address)
    {
        string? row = address.RowGroup;
        // A tag without a row group or a column joins no group, and an empty list is returned
        // without being stored.
        if (row is null || address.Column.Length == 0)
        {
            return [];
        }

        if (!_rows.TryGetValue(row, out List<string>? columns))
        {
            columns = [];
            _rows[row] = columns;
        }

        // Columns keep the order they were first named in, which is the order of the SELECT list
        // and of the reader's fields in FetchAsync.
        if (!columns.Contains(address.Column, StringComparer.Ordinal))
        {
            columns.Add(address.Column);
        }

        return columns;
    }

    /// <summary>The value held under the key, if it was read recently enough, and removed.</summary>
    private object? TakeHeld(string key, int pollingIntervalMs)
    {
        // The entry is removed whether or not it is still fresh, so a held value is handed back at
        // most once and a stale one never lingers.
        if (!_held.Remove(key, out (object? Raw, DateTimeOffset At) held))
        {
            return null;
        }

        // Worked example: at a 1000 ms polling interval a held value is good for 500 ms. The
        // interval is floored at 2 ms, so the window is never under 1 ms. A held null comes back
        // as DBNull, so a cell that was read as empty still counts as found rather than as nothing
        // held.
        return _time.GetUtcNow() - held.At < TimeSpan.FromMilliseconds(Math.Max(pollingIntervalMs, 2) / 2.0)
            ? held.Raw ?? DBNull.Value
            : null;
    }

    /// <summary>Turn a value read from the database into the type the tag declares, or explain why not.</summary>
    private object? ValueOf(AssetTag tag, object? raw, OpcUaDataType type)
    {
        if (!DatabaseValues.TryRead(raw, type, out object? value, out string? refusal))
        {
            return Missing(tag, refusal!);
        }

        return value;
    }

    /// <summary>Record why the tag is not read.</summary>
    private object? Missing(AssetTag tag, string cause, bool retry = false)
    {
        _missing[tag.Name] = new AssetReadRefusal(Redact(cause), StillWaiting: retry);

        return null;
    }

    /// <inheritdoc />
    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(value);

        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DatabaseTagAddress address;
            OpcUaDataType type;
            try
            {
                address = tag.ReadAddressOnce(DatabaseTagAddress.Parse);
            }
            catch (FormatException problem)
            {
                return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, problem.Message), WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
            }

            // The checks run in this order so a bad address or type is reported even when the link
            // is down; only a well-formed write is answered as NotConnected.
            if (!address.IsWritable)
            {
                return AssetWriteAnswer.Refused("This tag is read only.", WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint));
            }

            if (!DatabaseValues.TryTypeOf(tag.Type, out type))
            {
                return AssetWriteAnswer.Refused(
                    $"The {DriverName} driver does not write a value of type {tag.Type}.",
                    WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
            }

            if (!DatabaseValues.TryParameter(value, type, out object? parameter, out string? refusal))
            {
                return AssetWriteAnswer.Refused(refusal!, WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
            }

            if (!IsOpen)
            {
                _connected = false;
                return AssetWriteAnswer.Refused(Unreachable, WriteRefusal.For(WriteRefusalReason.NotConnected));
            }

            try
            {
                return address.WriteMode == DatabaseWriteMode.Cell
                    ? await WriteCellAsync(tag, address, parameter!, cancellationToken).ConfigureAwait(false)
                    : await WriteCommandAsync(tag, address, parameter!, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                /*
                 * A value held from before the write may no longer be what the database holds, so it is
                 * dropped: the row's values for a cell, and all of them for a command.
                 */
                if (address.WriteMode == DatabaseWriteMode.Cell && address.RowGroup is not null)
                {
                    // The keys are copied with ToArray first, because removing from the dictionary
                    // while enumerating it would throw.
                    foreach (string key in _held.Keys.Where(key => key.StartsWith(address.RowGroup + Separator, StringComparison.Ordinal)).ToArray())
                    {
                        _ = _held.Remove(key);
                    }
                }
                else
                {
                    _held.Clear();
                }
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Put the parameter in the cell the address names, through the key or the date.</summary>
    private async Task<AssetWriteAnswer> WriteCellAsync(AssetTag tag, DatabaseTagAddress address, object parameter, CancellationToken cancellationToken)
    {
        if (!TryNames(address, out DatabaseObjectName table, out DatabaseObjectName column, out DatabaseObjectName rowColumn, out string? refusal))
        {
            return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, refusal!), WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        DbTransaction? transaction = null;
        try
        {
            DbConnection connection = _connection!;
            transaction = await BeginAsync(connection, cancellationToken).ConfigureAwait(false);

            using DbCommand command = connection.CreateCommand();
            if (transaction is not null)
            {
                command.Transaction = transaction;
            }

            command.CommandTimeout = 10;
            // Positional dialects take "?" in the order the parameters are added: the value, then the key.
            command.CommandText = $"UPDATE {_dialect.Quote(table, connection)} SET {_dialect.Quote(column, connection)} = {(_dialect.NamesParameters ? "@value" : "?")} "
                + "WHERE " + (address.Row == DatabaseRowSelector.Key
                    ? $"{_dialect.Quote(rowColumn, connection)} = {(_dialect.NamesParameters ? "@key" : "?")}"
                    : $"{_dialect.Quote(rowColumn, connection)} = (SELECT MAX({_dialect.Quote(rowColumn, connection)}) FROM {_dialect.Quote(table, connection)})");

            // This is the only statement here that puts a client's value on a text: a parameter, so no
            // .Trim() or case folding rides along to corrupt a string the row holds verbatim.
            _dialect.AddValueParameter(command, "value", parameter);
            if (address.Row == DatabaseRowSelector.Key)
            {
                // The value the tag names is the key of a row, and a key travels as typed.
                _dialect.AddKeyParameter(command, "key", address.KeyValue!);
            }

            int affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            /*
             * An update that moved no row, or more than one, is not confirmed: a key that names no row
             * and a row out of reach of the driver's user look alike.
             */
            if (transaction is not null)
            {
                // The commit happens whatever the count, so an update that touched several rows
                // stays written even though it is reported as Unconfirmed.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Zero rows covers both a key that names no row and a row the user cannot reach. More
            // than one row means the key is not unique.
            return affected == 1 ? AssetWriteAnswer.Delivered : AssetWriteAnswer.Unconfirmed;
        }
        catch (Exception failure) when (IsDatabaseFailure(failure) && !cancellationToken.IsCancellationRequested)
        {
            // The rollback uses CancellationToken.None so that it still runs once the caller has
            // cancelled.
            await TryRollbackAsync(transaction).ConfigureAwait(false);
            bool lost = Failed(failure, out string cause);

            return AssetWriteAnswer.Refused(cause, WriteCode(failure, lost));
        }
        finally
        {
            // Disposing a transaction that was not committed rolls it back, so a write that was
            // cancelled or failed otherwise leaves none open on the shared connection.
            transaction?.Dispose();
        }
    }

    /// <summary>Run the command, with the parameter and the time now.</summary>
    private async Task<AssetWriteAnswer> WriteCommandAsync(
        AssetTag tag,
        DatabaseTagAddress address,
        object parameter,
        CancellationToken cancellationToken)
    {
        DatabaseStatement? command = address.Command;
        if (command is null || command.CheckCommand() != DatabaseTagFault.None)
        {
            return AssetWriteAnswer.Refused(
                _refused.RefuseWrite(tag, "the tag's command is not one UPDATE, INSERT or procedure call holding @value."),
                WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        try
        {
            using DbCommand run = Command(command.Text, Values(parameter));
            _ = await run.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // A command counts as delivered once it has run. The rows it touched are not counted,
            // because a procedure call may report none.
            return AssetWriteAnswer.Delivered;
        }
        catch (Exception failure) when (IsDatabaseFailure(failure) && !cancellationToken.IsCancellationRequested)
        {
            bool lost = Failed(failure, out string cause);

            return AssetWriteAnswer.Refused(cause, WriteCode(failure, lost));
        }
    }

    private static WriteRefusal Coded(WriteRefusalReason reason, params object[] arguments) => WriteRefusal.For(reason, arguments);

    /// <summary>The database's own answer to a failed write, when it gave one.</summary>
    private WriteRefusal? WriteCode(Exception failure, bool lost)
    {
        if (lost)
        {
            return Coded(WriteRefusalReason.NotConnected);
        }

        // "It did not answer in time" is not one of the database's answers.
        bool timeout = _dialect.IsTimeout(failure);

        string? state = (failure as DbException)?.SqlState;

        // A timeout carries no SQLSTATE. An empty state gives no code either, so the refusal then
        // keeps only its text.
        return !timeout && !string.IsNullOrEmpty(state) ? WriteRefusal.Code($"SQLSTATE {state}") : null;
    }

    /// <inheritdoc />
    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer("This driver carries no commands; write a tag of the device instead.", new List<object>()));

    /// <inheritdoc />
    public async Task<DatabaseTableList> ListTablesAsync(CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsOpen)
            {
                _connected = false;
                return DatabaseTableList.Refused(Unreachable);
            }

            DbConnection connection = _connection!;
            try
            {
                (IReadOnlyList<(string Schema, string Name)> tables, bool complete) = await _dialect
                    .ListTablesAsync(connection, cancellationToken)
                    .ConfigureAwait(false);

                // Where the database has more than one schema the name mounted is qualified by it, so two tables
                // the host has no delimiter for are not the same name twice — a reading of one is not the other.
                var names = new List<string>();
                names.AddRange(tables.Select(table => _dialect.TableField(table.Schema, table.Name)));

                return new DatabaseTableList(names, complete, null);
            }
            catch (Exception failure) when (IsDatabaseFailure(failure) && !cancellationToken.IsCancellationRequested)
            {
                _ = Failed(failure, out string cause);

                return DatabaseTableList.Refused(cause);
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <inheritdoc />
    public async Task<DatabaseTableDescription> DescribeTableAsync(string table, CancellationToken cancellationToken)
    {
        if (!DatabaseObjectName.TryParse(table, 2, out DatabaseObjectName name))
        {
            return DatabaseTableDescription.Refused($"'{table}' is not a table: a name, or a schema and a name.");
        }

        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsOpen)
            {
                _connected = false;
                return DatabaseTableDescription.Refused(Unreachable);
            }

            DbConnection connection = _connection!;
            try
            {
                IReadOnlyList<DatabaseTableColumn> columns = await _dialect
                    .DescribeTableAsync(connection, name, cancellationToken)
                    .ConfigureAwait(false);

                // A table the driver's user cannot see is one it does not offer, and said the same way one it
                // never saw is: there is no error to read off and no reason to repeat a refusal.
                return columns.Count == 0 ? DatabaseTableDescription.Missing : new DatabaseTableDescription(columns, true, null);
            }
            catch (Exception failure) when (IsDatabaseFailure(failure) && !cancellationToken.IsCancellationRequested)
            {
                _ = Failed(failure, out string cause);

                return DatabaseTableDescription.Refused(cause);
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <inheritdoc />
    public async Task<DatabaseRowAnswer> InsertRowAsync(string table, IReadOnlyList<DatabaseRowValue> values, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (!DatabaseObjectName.TryParse(table, 2, out DatabaseObjectName name))
        {
            return DatabaseRowAnswer.Refused($"'{table}' is not a table: a name, or a schema and a name.");
        }

        if (values.Count == 0)
        {
            return DatabaseRowAnswer.Refused("The row names no column, so nothing was written.");
        }

        // An empty column name or one holding control characters is refused before any SQL is
        // built, and before the turn is taken.
        if (values.FirstOrDefault(value => string.IsNullOrEmpty(value.Column) || value.Column!.Any(char.IsControl)) is { } bad)
        {
            return DatabaseRowAnswer.Refused($"'{bad.Column}' is not a column.");
        }

        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsOpen)
            {
                _connected = false;
                return DatabaseRowAnswer.Refused(Unreachable);
            }

            /*
             * A database file opened read only has no connection to write this row on: so a writable one
             * is opened here, and closed when the statement is done. Otherwise the open connection writes it.
             */
            bool separate = _endpoint.Kind == DatabaseKind.Sqlite && !_writes;
            DbConnection? row = null;
            try
            {
                if (separate)
                {
                    row = await _dialect.OpenAsync(_endpoint, _credentials?.Username, _credentials?.Password, true, cancellationToken).ConfigureAwait(false);
                }

                DbConnection connection = row ?? _connection!;

                using DbCommand command = connection.CreateCommand();
                command.CommandTimeout = 10;

                string columns = string.Join(", ", values.Select(value => _dialect.Quote(new DatabaseNamePart(value.Column!, true), connection)));
                var placeholders = new List<string>(values.Count);

                for (int index = 0; index < values.Count; index++)
                {
                    string parameter = "v" + index.ToString(CultureInfo.InvariantCulture);
                    // Positional dialects take "?" in the order the parameters are added, so the
                    // loop order has to match the column order.
                    placeholders.Add(_dialect.NamesParameters ? "@" + parameter : "?");

                    // Converted to what each column holds, from the type the host read it as — not asked of the driver,
                    // whose column says what a column answers as and not what it stores as.
                    _dialect.AddValueParameter(command, parameter, values[index].Value);
                }

                command.CommandText = $"INSERT INTO {_dialect.Quote(name, connection)} ({columns}) VALUES ({string.Join(", ", placeholders)})";
                _ = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                return DatabaseRowAnswer.Accepted;
            }
            catch (Exception failure) when (IsDatabaseFailure(failure) && !cancellationToken.IsCancellationRequested)
            {
                // On the separate connection a failure does not go through Failed, so trouble on
                // that connection never marks the main link as lost.
                if (row is null)
                {
                    _ = Failed(failure, out string cause);

                    return DatabaseRowAnswer.Refused(cause);
                }

                return DatabaseRowAnswer.Refused(_dialect.IsTimeout(failure)
                    ? $"The database did not answer within {10} s."
                    : "The database answered: " + Redact(failure.Message));
            }
            finally
            {
                if (row is not null)
                {
                    await row.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>A statement's values, by the names the text asks for: one the host translated, and one left to the driver.</summary>
    private Dictionary<string, (object? Value, bool Key)> Values(object? value, string? key = null)
    {
        var values = new Dictionary<string, (object? Value, bool Key)>(StringComparer.Ordinal)
        {
            // Local time is used, not UTC, so @now matches the station's clock. Values always
            // carries both now and value; Command binds only the names the text uses.
            ["now"] = (_time.GetLocalNow().DateTime, false),
            ["value"] = (value, false),
        };

        if (key is not null)
        {
            values["key"] = (key, true);
        }

        return values;
    }

    /// <summary>A statement's parameters, converted as their text calls for, and missing for any it does not name.</summary>
    private DbCommand Command(string text, IReadOnlyDictionary<string, (object? Value, bool Key)> values)
    {
        DbCommand command = _connection!.CreateCommand();
        command.CommandTimeout = 10;

        DatabaseStatement statement = DatabaseStatement.Read(text);
        if (_dialect.NamesParameters)
        {
            command.CommandText = statement.Named();

            // One parameter for each name the text asks for that has a value.
            foreach (string name in statement.ValueNames)
            {
                Add(command, name, values);
            }
        }
        else
        {
            command.CommandText = statement.Positional(out IReadOnlyList<string> names);
            for (int position = 0; position < names.Count; position++)
            {
                // Positional names get their position added (for example value0, now1), so a name
                // used twice becomes two distinct parameters.
                Add(command, names[position], values, string.Create(CultureInfo.InvariantCulture, $"{names[position]}{position}"));
            }
        }

        return command;
    }

    private void Add(
        DbCommand command,
        string name,
        IReadOnlyDictionary<string, (object? Value, bool Key)> values,
        string? parameterName = null)
    {
        // A name the text uses that has no value gets no parameter, so the database reports it as
        // unbound instead of it being quietly bound to null.
        if (!values.TryGetValue(name, out (object? Value, bool Key) value))
        {
            return;
        }

        // The value the tag names is carried as text, so each driver does what it does to a key typed in the row.
        if (value.Key)
        {
            _dialect.AddKeyParameter(command, parameterName ?? name, (string)value.Value!);
            return;
        }

        _dialect.AddParameter(command, parameterName ?? name, value.Value);
    }

    /// <summary>Begin the tag's transaction, or none if the connection cannot.</summary>
    private static async Task<DbTransaction?> BeginAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            return await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is DbException or NotSupportedException or InvalidOperationException)
        {
            // A connection that cannot begin one does not fail the write, whose own statement is what is wanted.
            return null;
        }
    }

    /// <summary>Cancel the transaction, if there is one left to cancel.</summary>
    private static async Task TryRollbackAsync(DbTransaction? transaction)
    {
        if (transaction is null)
        {
            return;
        }

        try
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is DbException or InvalidOperationException)
        {
            // One that has committed, or has been refused as a whole: nothing is left to cancel.
        }
    }

    /// <summary>The table's name and the columns the two sides of the address name, parsed strictly.</summary>
    private static bool TryNames(
        DatabaseTagAddress address,
        out DatabaseObjectName table,
        out DatabaseObjectName column,
        out DatabaseObjectName rowColumn,
        out string? refusal)
    {
        table = column = rowColumn = null!;
        refusal = null;

        // The row column is the key column for keyed reads and the date column for newest-row
        // reads; the same parse rules apply to both.
        string rowColumnName = address.Row == DatabaseRowSelector.Key ? address.KeyColumn! : address.DateColumn!;
        if (!DatabaseObjectName.TryParse(address.Table!, 2, out table))
        {
            refusal = $"'{address.Table}' is not a table: a name, or a schema and a name.";
            return false;
        }

        if (!DatabaseObjectName.TryParse(address.Column!, 1, out column))
        {
            refusal = $"'{address.Column}' is not a column.";
            return false;
        }

        if (!DatabaseObjectName.TryParse(rowColumnName, 1, out rowColumn))
        {
            refusal = $"'{rowColumnName}' is not a column.";
            return false;
        }

        // A blank or whitespace key is refused here, before a query is built, so it never reaches
        // the database.
        if (address.Row == DatabaseRowSelector.Key && string.IsNullOrWhiteSpace(address.KeyValue))
        {
            refusal = "the tag names no key value.";
            return false;
        }

        return true;
    }

    /// <summary>Whether the failure is one of the database's own, as opposed to a bug in the driver.</summary>
    private static bool IsDatabaseFailure(Exception failure) => failure is DbException
        or InvalidOperationException or IOException or TimeoutException or InvalidCastException;

    /// <summary>Whether the failure means the connection is gone, and explain it.</summary>
    private bool Failed(Exception failure, out string cause)
    {
        // No connection at all is a link that is gone, the same as one the server drops under it: a
        // refusal when it was another would stop the poll from waiting for the link to return.
        if (_connection is null || _dialect.LostConnection(failure, _connection))
        {
            _connected = false;
            cause = $"The connection to the {_dialect.DisplayName} database was lost: {Redact(failure.Message)}";

            AppLog.For(LogSource.Connector).Warning(
                "The connection of {Device} to the {Database} database {Where} was lost: {Cause}",
                AssetName,
                _dialect.DisplayName,
                Where(),
                Redact(failure.Message));

            return true;
        }

        cause = _dialect.IsTimeout(failure)
            ? $"The database did not answer within {10} s."
            : "The database answered: " + Redact(failure.Message);

        return false;
    }

    /// <summary>
    /// Every message that leaves the asset passes through here, so credential text that the
    /// database echoes back is removed.
    /// </summary>
    private string Redact(string text) => _credentials?.Redact(text) ?? text;

    private string Where() => _endpoint.Kind switch
    {
        DatabaseKind.Sqlite => _endpoint.File!,
        DatabaseKind.Odbc => _endpoint.Odbc!,
        _ => $"{_endpoint.Server}{(_endpoint.Instance is { Length: > 0 } ? "\\" + _endpoint.Instance : string.Empty)}:{_endpoint.EffectivePort}/{_endpoint.Database}",
    };
}
