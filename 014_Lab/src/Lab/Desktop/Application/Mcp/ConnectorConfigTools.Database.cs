/*
 * Checks and writes the database settings that MCP calls pass for Database devices and tags. It
 * also renders those settings back as summaries and collects the set of drivers the station has
 * added. The two Apply methods parse the optional enum texts, reject fields that do not fit the
 * resolved database kind or tag source, and resolve each field against what the device or tag
 * already holds. They then run the shape check in Configuration.DatabaseEndpoint or
 * Configuration.DatabaseTagAddress and map any fault to an Error reply through the matching
 * FaultError switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Configuration = Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Holds the database fields onto the device being built — the server, the database, the
    /// sign-in, the instance, the encryption, the file and the ODBC source — as far as the device's
    /// database kind takes them. A field that does not fit replies an error and nothing is written
    /// onto the device; null means the fields were taken, or none applied to a device of another driver.
    /// </summary>
    private static object? ApplyDatabaseDeviceFields(Device target, string? host, int? port, string? username, string? password, string? databaseKind, string? databaseName, string? databaseInstance, bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile, string? databaseOdbc)
    {
        // Only the database* parameters count here; host, port, username and password are left out
        // because every driver takes them, so they never trigger the wrong-driver error.
        var any = databaseKind != null || databaseName != null || databaseInstance != null
            || databaseWindowsSignIn.HasValue || databaseEncryption != null || databaseFile != null || databaseOdbc != null;
        // On a device of another driver the call is a no-op when no database* field was passed,
        // and an error when any was.
        if (target.DriverKind != DriverKind.Database)
        {
            return any ? Error("The database* fields apply only to Database devices.", "Remove them or pass driver 'Database'.") : null;
        }

        // Both texts are parsed before anything else; the `||` stops at the first failure, and
        // fault then holds that parse error's reply.
        if (!TryParseOptional<DatabaseKind>(databaseKind, out var doneKind, out var fault)
            || !TryParseOptional<DatabaseEncryption>(databaseEncryption, out var encryption, out fault))
        {
            return fault;
        }

        // A kind not passed falls back to the device's stored kind, so every check below runs
        // against the kind the device will have after this call.
        var kind = doneKind ?? target.DatabaseKind;
        var server = Configuration.DatabaseEndpoint.IsServer(kind);
        var relational = kind == DatabaseKind.SqlServer;
        // host, port and databaseName are rejected only when passed on this call; stored values on
        // a non-server kind are not looked at here. The hint points at databaseFile for SQLite and
        // at databaseOdbc for any other non-server kind.
        if (!server && (host != null || port.HasValue || databaseName != null))
        {
            return Error($"host, port and databaseName apply to a database server; a {kind} device does not take them.",
                kind == DatabaseKind.Sqlite
                    ? "Pass databaseFile, the full path of the SQLite file."
                    : "Pass databaseOdbc, the data source name or the connection text.");
        }
        // Only SqlServer counts as relational, so the instance, Windows sign-in and encryption
        // settings are refused for every other kind.
        if (!relational && (databaseInstance != null || databaseWindowsSignIn.HasValue || databaseEncryption != null))
        {
            return Error("databaseInstance, databaseWindowsSignIn and databaseEncryption apply only to SQL Server.",
                "Remove them, or pass databaseKind=SqlServer.");
        }
        if (databaseFile != null && kind != DatabaseKind.Sqlite)
        {
            return Error("databaseFile applies only to SQLite.", "Remove it, or pass databaseKind=Sqlite.");
        }
        if (databaseOdbc != null && kind != DatabaseKind.Odbc)
        {
            return Error("databaseOdbc applies only to ODBC.", "Remove it, or pass databaseKind=Odbc.");
        }

        // Past the check above, a non-SqlServer kind never has databaseWindowsSignIn set, so
        // windowsSignIn is always false for those kinds. For SqlServer the stored flag is kept
        // when none is passed.
        var windowsSignIn = databaseWindowsSignIn ?? (relational && target.DatabaseWindowsSignIn);
        // IsNullOrEmpty lets empty credentials through, so passing "" for username or password is
        // not refused even where no sign-in applies.
        if ((!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
            && !Configuration.DatabaseEndpoint.SignsInWithUser(kind, windowsSignIn))
        {
            return Error(
                kind == DatabaseKind.Sqlite
                    ? "A SQLite file has no sign-in; username and password do not apply."
                    : "With databaseWindowsSignIn=true the station signs in with the Windows account it runs under; username and password do not apply.",
                "Remove username and password.");
        }

        // Each text field follows the same rule: null keeps the stored value, all-blank clears it
        // to null, and anything else is trimmed. For example, " SQLEXPRESS " becomes "SQLEXPRESS"
        // and "  " becomes null.
        var instance = databaseInstance == null ? target.DatabaseInstance
            : databaseInstance.Trim().Length == 0 ? null
            : databaseInstance.Trim();

        var hostValue = host == null ? target.Host
            : host.Trim().Length == 0 ? null
            : host.Trim();
        var portValue = port ?? target.Port;
        // Only a host passed on this call is split; when TryReadServer reads it, the server name,
        // instance and port it yields override the separate fields.
        if (host != null && Configuration.DatabaseEndpoint.TryReadServer(kind, host, out var spelled, out var spelledInstance, out var spelledPort))
        {
            // The instance conflict is compared case-insensitively against the trimmed
            // databaseInstance. A blank databaseInstance, which trims to null, never matches a
            // host-named instance and so gets this error.
            if (spelledInstance != null && databaseInstance != null &&
                !string.Equals(spelledInstance, instance, StringComparison.OrdinalIgnoreCase))
            {
                return Error($"host '{host}' names the instance '{spelledInstance}' and databaseInstance asks for '{databaseInstance}'.",
                    "Pass the host without '\\INSTANCE', or leave databaseInstance out and let the host name it.");
            }
            // A port conflict needs both the host and the port parameter to name a port; if the
            // values are equal, the call goes on.
            if (spelledPort != null && port.HasValue && port.Value != spelledPort)
            {
                return Error($"host '{host}' names port {spelledPort} and port asks for {port.Value}.",
                    "Pass the host without its port, or leave port out and let the host name it.");
            }
            // Values read from the host win. With no separate instance or port passed, the host's
            // instance and port are taken; when the host names neither, the separate or stored
            // values stay.
            hostValue = spelled.Length == 0 ? null : spelled;
            instance = spelledInstance ?? instance;
            portValue = spelledPort ?? portValue;
        }

        var name = databaseName == null ? target.DatabaseName
            : databaseName.Trim().Length == 0 ? null
            : databaseName.Trim();
        var file = databaseFile == null ? target.DatabaseFile
            : databaseFile.Trim().Length == 0 ? null
            : databaseFile.Trim();
        var odbc = databaseOdbc == null ? target.DatabaseOdbc
            : databaseOdbc.Trim().Length == 0 ? null
            : databaseOdbc.Trim();

        // The resolved values are checked as a whole before any assignment, so a fault reply
        // leaves the device exactly as it was.
        var shape = Configuration.DatabaseEndpoint.Check(kind, hostValue, portValue, instance, name, file, odbc);
        if (shape != DatabaseDeviceFault.None)
        {
            return DatabaseDeviceFaultError(kind, hostValue, instance, name, file, shape);
        }

        // Fields of other kinds, such as DatabaseFile on a SqlServer device, are written back as
        // resolved. They are carried over rather than cleared, and DatabaseSummary hides them.
        target.DatabaseKind = kind;
        target.Host = hostValue;
        target.Port = portValue;
        target.DatabaseInstance = instance;
        target.DatabaseName = name;
        target.DatabaseWindowsSignIn = windowsSignIn;
        // Encryption is only overwritten when passed, because it has no stored fallback in the
        // resolution above.
        if (encryption != null)
        {
            target.DatabaseEncryption = encryption.Value;
        }
        target.DatabaseFile = file;
        target.DatabaseOdbc = odbc;
        return null;
    }

    /// <summary>The reply for one DatabaseDeviceFault.</summary>
    private static object DatabaseDeviceFaultError(DatabaseKind kind, string? host, string? instance, string? name, string? file, DatabaseDeviceFault fault) => fault switch
    {
        DatabaseDeviceFault.ServerInvalid => Error($"host '{host}' is not a host name or an IP address.",
            kind == DatabaseKind.SqlServer
                ? "Pass the server's name or address alone, e.g. mes-sql or 10.0.0.5; 'mes-sql\\SQLEXPRESS' and 'mes-sql,1433' are read apart; no scheme, no path."
                : "Pass the server's name or address alone, e.g. db-01 or 10.0.0.5, optionally with :port; no scheme, no path."),
        DatabaseDeviceFault.InstanceInvalid => Error($"databaseInstance '{instance}' is not a SQL Server instance name.",
            $"Pass up to {16} letters, digits, '_' or '$', e.g. SQLEXPRESS, or '' for the default instance."),
        DatabaseDeviceFault.PortOutOfRange => Error("port is out of range.",
            $"Pass a port from 1 through 65535, or 0 for the database's own ({Configuration.DatabaseEndpoint.DefaultPort(kind)})."),
        DatabaseDeviceFault.DatabaseNameInvalid => Error($"databaseName '{name}' holds a control character or is longer than {128} characters.",
            "Pass the database's name as the server lists it."),
        DatabaseDeviceFault.FileInvalid => Error($"databaseFile '{file}' is not a full path.",
            "Pass a drive, a folder and the file, e.g. C:\\Data\\recipes.db, or \\\\server\\data\\recipes.db."),
        DatabaseDeviceFault.FileNotAbsolute => Error($"databaseFile '{file}' does not name a file this station can open.",
            "Pass the full path of the file itself, not a folder; no '*', '?', '|', '<', '>', quotes or device path (\\\\?\\)."),
        DatabaseDeviceFault.OdbcSourceInvalid => Error("databaseOdbc is not a data source name.",
            "Pass the name the data source has in Windows' ODBC Data Sources (64-bit), e.g. Production, or a connection text of key=value pairs."),
        DatabaseDeviceFault.OdbcTextUnreadable => Error("databaseOdbc is not a connection text of key=value pairs separated by semicolons.",
            "e.g. Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=C:\\Data\\plant.accdb; a value holding ';' goes in braces."),
        _ => Error($"databaseOdbc carries a password (PWD= or Password=), and the connection text is shown and journaled.",
            "Remove it from databaseOdbc and pass it as password: it is added to the connection and protected at rest."),
    };

    /// <summary>
    /// Holds the database fields onto the tag being built: every field given is written (empty
    /// clears it), then the defaults — a new tag is read as a string and read-only unless told
    /// otherwise, a write mode kept from before that the tag's source cannot hold is put back onto
    /// the natural one, and a query's address is emptied when the query is the whole of the
    /// reading — and then the shape check, so what is saved is the normalized tag.
    /// </summary>
    private static object? ApplyDatabaseTagFields(Device owner, Tag target, bool created, bool typeGiven, bool accessGiven, string? databaseSource, string? databaseTable, string? databaseRow, string? databaseKeyColumn, string? databaseKeyValue, string? databaseDateColumn, string? databaseQuery, string? databaseWriteMode, string? databaseCommand)
    {
        // Same rule as for devices: only the database* tag fields decide whether a non-database
        // owner gets an error.
        var any = databaseSource != null || databaseTable != null || databaseRow != null || databaseKeyColumn != null
            || databaseKeyValue != null || databaseDateColumn != null || databaseQuery != null || databaseWriteMode != null
            || databaseCommand != null;
        // The driver is read from the owning device, since the tag itself carries no driver kind
        // here.
        if (owner.DriverKind != DriverKind.Database)
        {
            return any ? Error("The database* fields apply only to Database tags.",
                "Remove them; call driver_capabilities for how this driver's tags are addressed.") : null;
        }

        // The three enum texts are parsed in turn; the first that fails stops the chain and its
        // reply is returned before the tag is touched.
        if (!TryParseOptional<DatabaseTagSource>(databaseSource, out var source, out var fault)
            || !TryParseOptional<DatabaseRowSelector>(databaseRow, out var row, out fault)
            || !TryParseOptional<DatabaseWriteMode>(databaseWriteMode, out var writeMode, out fault))
        {
            return fault;
        }

        // From here on each passed field is written straight onto target, before the shape check.
        // A fault reply therefore leaves these fields set on the tag object, unlike the device
        // method.
        if (source.HasValue)
        {
            target.DatabaseSource = source;
        }
        if (databaseTable != null)
        {
            target.DatabaseTable = databaseTable.Trim().Length == 0 ? null : databaseTable.Trim();
        }
        if (row.HasValue)
        {
            // Key is stored as null, and DatabaseTagSummary reads a null row as Key; both spell
            // the same selector.
            target.DatabaseRow = row == DatabaseRowSelector.Key ? null : row;
        }
        if (databaseKeyColumn != null)
        {
            target.DatabaseKeyColumn = databaseKeyColumn.Trim().Length == 0 ? null : databaseKeyColumn.Trim();
        }
        if (databaseKeyValue != null)
        {
            // The key value is not trimmed: only the exact empty string clears it, so " 4711"
            // keeps its space.
            target.DatabaseKeyValue = databaseKeyValue.Length == 0 ? null : databaseKeyValue;
        }
        if (databaseDateColumn != null)
        {
            target.DatabaseDateColumn = databaseDateColumn.Trim().Length == 0 ? null : databaseDateColumn.Trim();
        }
        if (databaseQuery != null)
        {
            target.DatabaseQuery = databaseQuery.Trim().Length == 0 ? null : databaseQuery.Trim();
        }
        if (writeMode.HasValue)
        {
            target.DatabaseWriteMode = writeMode;
        }
        if (databaseCommand != null)
        {
            target.DatabaseCommand = databaseCommand.Trim().Length == 0 ? null : databaseCommand.Trim();
        }

        // A tag with no stored source is treated as reading by fields, the same default the
        // summary uses.
        var sourceValue = target.DatabaseSource ?? DatabaseTagSource.Fields;
        // The string type and read-only access defaults apply only to a tag created on this call
        // and only when the caller did not set them. Existing tags keep what they have.
        if (created && !typeGiven)
        {
            target.OpcUaType = OpcUaDataType.String;
        }
        if (created && !accessGiven)
        {
            target.AccessType = TagAccessType.ReadOnly;
        }
        // When no write mode was passed, the stored mode, or the natural one if none is stored,
        // must be among those the source allows; otherwise it is replaced by the natural mode. For
        // example, a Cell mode kept from a Fields tag whose source becomes Query is replaced if
        // WriteModesFor(Query) does not list Cell. A mode passed explicitly is never replaced; the
        // check below reports it instead.
        if (!writeMode.HasValue
            && !Configuration.DatabaseTagAddress.WriteModesFor(sourceValue).Contains(
                target.DatabaseWriteMode ?? Configuration.DatabaseTagAddress.NaturalWriteModeFor(sourceValue)))
        {
            target.DatabaseWriteMode = Configuration.DatabaseTagAddress.NaturalWriteModeFor(sourceValue);
        }
        // A query tag's value comes from its query, so any column left in Address is emptied
        // before the check.
        if (sourceValue == DatabaseTagSource.Query)
        {
            target.Address = string.Empty;
        }

        // The check sees the tag after the defaults above, so its fault reflects the normalized
        // tag.
        var tagShape = Configuration.DatabaseTagAddress.Check(owner, target);
        if (tagShape != DatabaseTagFault.None)
        {
            return DatabaseTagFaultError(target, tagShape);
        }
        return null;
    }

    /// <summary>The reply for one DatabaseTagFault.</summary>
    private static object DatabaseTagFaultError(Tag tag, DatabaseTagFault fault) => fault switch
    {
        DatabaseTagFault.TypeNotOffered => Error($"A Database tag is not read as {tag.OpcUaType}.",
            "Pass opcUaType as one of: " + string.Join(", ", Configuration.DatabaseTagAddress.SupportedTypes.Order()) + "."),
        DatabaseTagFault.TableRequired => Error("A tag reading by fields needs its table.",
            "Pass databaseTable, e.g. ProductionOrders or dbo.ProductionOrders, or databaseSource=Query with databaseQuery."),
        DatabaseTagFault.TableInvalid => Error($"databaseTable '{tag.DatabaseTable}' is not a table name.",
            "Pass a name or schema.name; put a name with spaces or capitals in quotes or brackets, e.g. dbo.[Order Lines]."),
        DatabaseTagFault.ColumnRequired => Error("A tag reading by fields needs the column of its value.",
            "Pass address as the column, e.g. Quantity."),
        DatabaseTagFault.ColumnInvalid => Error($"address '{tag.Address}' is not one column name.",
            "Pass the column alone, in quotes or brackets when it holds spaces, e.g. [Target qty]."),
        DatabaseTagFault.KeyColumnRequired => Error("databaseRow is Key and no databaseKeyColumn names the column the row is picked by.",
            "Pass databaseKeyColumn and databaseKeyValue, e.g. OrderNo and 4711, or databaseRow=Newest with databaseDateColumn."),
        DatabaseTagFault.KeyColumnInvalid => Error($"databaseKeyColumn '{tag.DatabaseKeyColumn}' is not one column name.",
            "Pass the column alone, in quotes or brackets when it holds spaces."),
        DatabaseTagFault.KeyValueRequired => Error("databaseRow is Key and databaseKeyValue is empty.",
            "Pass databaseKeyValue, the value the key column holds in the row to read, e.g. 4711."),
        DatabaseTagFault.DateColumnRequired => Error("databaseRow is Newest and no databaseDateColumn names the column whose highest value is the newest row.",
            "Pass databaseDateColumn, a date and time column or a number that only grows, e.g. updated_at."),
        DatabaseTagFault.DateColumnInvalid => Error($"databaseDateColumn '{tag.DatabaseDateColumn}' is not one column name.",
            "Pass the column alone, in quotes or brackets when it holds spaces."),
        DatabaseTagFault.QueryRequired => Error("databaseSource is Query and databaseQuery is empty.",
            "Pass databaseQuery, one SELECT whose first column of the first row is the value."),
        DatabaseTagFault.QueryNotSelect => Error("databaseQuery does not start with SELECT or WITH.",
            "Pass a query that only reads; to write, use accessType ReadAndWrite or WriteOnly with databaseWriteMode=Command and databaseCommand."),
        DatabaseTagFault.QueryChangesData => Error("databaseQuery would change the database (INSERT, UPDATE, DELETE, MERGE, SELECT INTO, FOR UPDATE, EXEC, CALL, DDL).",
            "Pass a SELECT that only reads."),
        DatabaseTagFault.QueryManyStatements => Error("databaseQuery holds more than one statement.",
            "Pass one SELECT; a trailing ';' is fine."),
        DatabaseTagFault.QueryUnclosed => Error("databaseQuery has a quote, a bracket or a comment that is not closed.",
            "Close it, or remove it."),
        DatabaseTagFault.QueryUnknownValue => Error("databaseQuery names a value the station does not offer.",
            "A query takes @now (the station's date and time) only; write any other value into the text, or read it with another tag."),
        DatabaseTagFault.CommandRequired => Error("databaseWriteMode is Command and databaseCommand is empty.",
            "Pass databaseCommand, e.g. INSERT INTO results (result, recorded_at) VALUES (@value, @now)."),
        DatabaseTagFault.CommandNotWrite => Error("databaseCommand is not an UPDATE, an INSERT or a procedure call.",
            "Start it with UPDATE, INSERT, EXEC or CALL (or ODBC's {call ...})."),
        DatabaseTagFault.CommandManyStatements => Error("databaseCommand holds more than one statement.",
            "Pass one statement; for several changes, call a procedure."),
        DatabaseTagFault.CommandUnclosed => Error("databaseCommand has a quote, a bracket or a comment that is not closed.",
            "Close it, or remove it."),
        DatabaseTagFault.CommandNeedsValue => Error("databaseCommand does not hold @value, so the value written would never reach the database.",
            "Put @value where the value goes; it is always a parameter, never pasted into the text."),
        DatabaseTagFault.CommandUnknownValue => Error("databaseCommand names a value the station does not offer.",
            "A command takes @value (the value written) and @now (the station's date and time) only."),
        DatabaseTagFault.UpdateWithoutWhere => Error("databaseCommand is an UPDATE without WHERE, which would change every row of the table.",
            "Add the WHERE that names the row, or use databaseWriteMode=Cell to change the cell the tag reads."),
        _ => Error("databaseWriteMode is Cell, and a tag reading by its own query names no cell.",
            "Pass databaseWriteMode=Command with databaseCommand, or read by fields (databaseSource=Fields)."),
    };

    /// <summary>The database fields of a device, as far as its database kind takes them; null for every other driver.</summary>
    private static object? DatabaseSummary(Device device)
    {
        // Other drivers get no database block at all, rather than one full of nulls.
        if (device.DriverKind != DriverKind.Database)
        {
            return null;
        }
        // Each field appears only for the kinds it belongs to; fields of other kinds stay null
        // even if the device still stores them.
        var kind = device.DatabaseKind;
        var server = Configuration.DatabaseEndpoint.IsServer(kind);
        // databasePort shows the kind's default port from DefaultPort, not device.Port.
        // usesWindowsAuthentication is true only for a server kind that does not sign in with a
        // user and whose Username is blank.
        return new
        {
            databaseKind = kind.ToString(),
            databasePort = server ? Configuration.DatabaseEndpoint.DefaultPort(kind) : (int?)null,
            databaseName = server ? device.DatabaseName : null,
            databaseInstance = kind == DatabaseKind.SqlServer ? device.DatabaseInstance : null,
            databaseWindowsSignIn = kind == DatabaseKind.SqlServer ? device.DatabaseWindowsSignIn : (bool?)null,
            databaseEncryption = kind == DatabaseKind.SqlServer ? device.DatabaseEncryption.ToString() : null,
            databaseFile = kind == DatabaseKind.Sqlite ? device.DatabaseFile : null,
            databaseOdbc = kind == DatabaseKind.Odbc ? device.DatabaseOdbc : null,
            signsIn = Configuration.DatabaseEndpoint.SignsInWithUser(kind, device.DatabaseWindowsSignIn),
            usesWindowsAuthentication = server && !Configuration.DatabaseEndpoint.SignsInWithUser(kind, device.DatabaseWindowsSignIn)
                                        && string.IsNullOrWhiteSpace(device.Username),
            connection = Configuration.DatabaseEndpoint.For(device).ToString(),
        };
    }

    /// <summary>The database fields of a tag, as far as its source and row selection take them; null for every other driver.</summary>
    private static object? DatabaseTagSummary(Device device, Tag tag)
    {
        // Same gate as DatabaseSummary, keyed on the owning device's driver.
        if (device.DriverKind != DriverKind.Database)
        {
            return null;
        }
        // Null source and row stand for Fields and Key, matching how ApplyDatabaseTagFields stores
        // them.
        var source = tag.DatabaseSource ?? DatabaseTagSource.Fields;
        var selector = tag.DatabaseRow ?? DatabaseRowSelector.Key;
        var byFields = source == DatabaseTagSource.Fields;
        // The write mode and command are shown only for tags that can write, meaning any access
        // type other than ReadOnly. An unset mode falls back to the source's natural one.
        var writes = tag.AccessType != TagAccessType.ReadOnly;
        var writeMode = tag.DatabaseWriteMode ?? Configuration.DatabaseTagAddress.NaturalWriteModeFor(source);
        // Fields-only entries are null for a query tag and the query is null for a Fields tag. The
        // key columns appear only with Key selection and the date column only with Newest.
        return new
        {
            databaseSource = source.ToString(),
            databaseTable = byFields ? tag.DatabaseTable : null,
            address = byFields ? tag.Address : null,
            databaseRow = byFields ? selector.ToString() : null,
            databaseKeyColumn = byFields && selector == DatabaseRowSelector.Key ? tag.DatabaseKeyColumn : null,
            databaseKeyValue = byFields && selector == DatabaseRowSelector.Key ? tag.DatabaseKeyValue : null,
            databaseDateColumn = byFields && selector == DatabaseRowSelector.Newest ? tag.DatabaseDateColumn : null,
            databaseQuery = byFields ? null : tag.DatabaseQuery,
            databaseWriteMode = writes ? writeMode.ToString() : null,
            databaseCommand = writes && writeMode == DatabaseWriteMode.Command ? tag.DatabaseCommand : null,
            writesByCommand = writes && writeMode == DatabaseWriteMode.Command,
            href = Configuration.DatabaseTagAddress.BuildHref(device, tag),
        };
    }

    /// <summary>
    /// The drivers the station has added: those its devices use, those the station's driver store
    /// holds, and the data bus' bridges the configuration holds — the serial lines' drivers and,
    /// with any broker, MQTT.
    /// </summary>
    private async Task<System.Collections.Generic.IReadOnlySet<DriverKind>> AddedDriversAsync(CancellationToken cancellationToken)
    {
        // The set starts from the drivers of the connector's current devices; the HashSet removes
        // duplicates across the three sources.
        var added = new HashSet<DriverKind>(_communication.Connector.Devices.Select(device => device.DriverKind));
        // A fresh async scope is created so the repositories resolved below are disposed when it
        // ends.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            // GetService rather than GetRequiredService: when no driver repository is registered,
            // this source is skipped instead of throwing.
            var repository = scope.ServiceProvider.GetService<IStationDriverRepository>();
            if (repository != null)
            {
                // Read failures from the driver store are logged and skipped so the rest of the
                // result is still built. Cancellation is let through so an abandoned call still
                // stops.
                try
                {
                    added.UnionWith(await StationDriver.LoadAddedAsync(repository, cancellationToken).ConfigureAwait(false));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Read-only browsing; a store that cannot be read does not end the overview.
                    AppLog.For(LogSource.Connector).Warning(exception, "MCP driver_capabilities: the drivers added to the station could not be read");
                }
            }

            // Unlike the driver store, reads from the configuration repository are not wrapped, so
            // their exceptions reach the caller.
            var config = scope.ServiceProvider.GetService<IConfigRepository>();
            if (config != null)
            {
                var lines = await config.GetSerialLinesAsync(cancellationToken).ConfigureAwait(false);
                added.UnionWith(lines.Select(line => line.DriverKind));
                var brokers = await config.GetMqttBrokersAsync(cancellationToken).ConfigureAwait(false);
                // One or more brokers adds MQTT once; with no broker, MQTT is only present if a
                // device or the driver store already gave it.
                if (brokers.Count > 0)
                {
                    added.Add(DriverKind.Mqtt);
                }
            }
        }
        // The HashSet is returned through the read-only set interface.
        return added;
    }
}
