/*
 * Holds the static helpers the connector configuration tools use to read enum-like parameters, to
 * build refusals for addresses and pasted hosts a driver cannot use, and to describe what each
 * driver accepts. Every refusal method returns either an error object built through Error, a
 * message plus a hint, or null when there is nothing to refuse, so a caller can test for null and
 * hand the object straight back. DeviceFieldNames and TypedTagFieldNames list the config keys per
 * driver, DefaultPortOf and DefaultPortByTransportOf report ports, and DatabaseCapabilities
 * returns one anonymous object describing the database device. The one instance method,
 * IsMatterNodeCommissionedAsync, walks the discovery service's stream looking for a matching node.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>Reads one serial transmission mode.</summary>
    private static bool TryParseTransmissionMode(string text, out ModbusSerialMode mode)
    {
        // Delegates entirely to the endpoint's token reader, so the accepted spellings of a mode
        // are whatever ModbusRtuEndpoint.TryParseModeToken accepts; nothing is trimmed or
        // normalised here first.
        return ModbusRtuEndpoint.TryParseModeToken(text, out mode);
    }

    /// <summary>Reads one Logix controller family from its enum member, its display name, or its number.</summary>
    private static bool TryParseControllerFamily(string text, out RockwellControllerFamily family)
    {
        // Trimming once up front means the enum parse and the token fallback both see the same
        // text, so padded input reads like unpadded input.
        var trimmed = text.Trim();
        // Enum.TryParse also succeeds for any integer text, even one with no member, so two checks
        // narrow this branch: IsDefined drops values outside the enum, and the int.TryParse test
        // sends every numeric text, e.g. "2", to the fallback instead, leaving this branch to
        // member names in any letter case.
        if (Enum.TryParse(trimmed, ignoreCase: true, out family) && Enum.IsDefined(family) && !int.TryParse(trimmed, out _))
        {
            // A member name matched case-insensitively is accepted without consulting the
            // endpoint's token reader.
            return true;
        }
        // Display names and numbers are left to the endpoint's token reader; whatever it rejects
        // makes the whole parse fail, with family set by that reader.
        return RockwellEndpoint.TryParseToken(trimmed, out family);
    }

    /// <summary>The refusal both tag tools give a tag whose driver has a free address and was given none — or null for a tag that is not one.</summary>
    private static object? AddressRequiredRefusal(Device target, Tag? existing, string? address)
    {
        // The driver's own flags decide whether a missing address is refused at all; the tag
        // itself is only consulted for whether it already exists.
        var driver = target.DriverInfo;
        // A free-text address is one the driver takes as typed text, but four driver kinds are
        // excluded even when they declare it, so this method never refuses a missing address for
        // them.
        var free = driver.HasFreeTextAddress
            && driver.Kind is not (DriverKind.Mqtt or DriverKind.Scpi or DriverKind.NiDaqmx or DriverKind.Snmp);
        // Three cases give no refusal: a driver without a free address, an existing tag given no
        // address at all (null), and any non-blank address. So a new tag with a null or blank
        // address is refused, and so is an existing tag given an explicit blank string such as "
        // ".
        if (!free || (existing is not null && address is null) || !string.IsNullOrWhiteSpace(address))
        {
            // Null here means the caller goes on with the tag as given.
            return null;
        }
        // An EtherNet/IP hint depends on the controller family. Data file families get an N7:0
        // style example, Micro800 gets a global variable name, and every other family gets the driver's
        // generic hint.
        var hint = driver.Kind != DriverKind.Rockwell
            ? driver.AddressHint
            : RockwellControllerFamilies.UsesDataFileAddress(target.ControllerFamily)
                ? "a data file address, e.g. N7:0, F8:1, B3:0/2 or T4:0.ACC (driver_capabilities controllerFamilies)"
                : target.ControllerFamily == RockwellControllerFamily.Micro800
                    ? "global variable name, e.g. Level"
                    : driver.AddressHint;
        // TrimEnd('.') removes any trailing periods before one is added, so a hint that already
        // ends in a period does not end in two; the hint "global variable name, e.g. Level"
        // becomes "Pass address: global variable name, e.g. Level.".
        return Error($"A {driver.DisplayName} tag needs its address ({driver.AddressLabel}).", "Pass address: " + hint.TrimEnd('.') + ".");
    }

    /// <summary>The refusal a typed tag's address is given when it is not an address its driver can read — or null when it is one.</summary>
    private static object? AddressShapeRefusal(DriverKind kind, string address) => kind switch
    {
        DriverKind.Beckhoff => Error($"'{address}' is not an ADS symbol path.", "An ADS address is the symbol path alone, for example MAIN.fValue, and carries no '?', '&' or '='; the read length follows opcUaType, or wireQuantity."),
        DriverKind.Iec61850 => Error($"'{address}' is not an MMS path.", "An MMS path, for example LD0/MMXU1.TotW.mag.f with an optional [FC] suffix, carries no '?', '&' or '='; the read length follows opcUaType, or wireQuantity."),
        DriverKind.Mitsubishi => Error($"'{address}' is not a MELSEC device address.", "Write a device code and its number, for example D100, M50 or XFF: X, Y, B, W, SB, SW, DX and DY are numbered in hexadecimal, every other code in decimal."),
        DriverKind.Snmp => SnmpAddressRefusal(address, SnmpOid.Check(address)),
        _ => Error($"'{address}' is not an address {Driver.For(kind).DisplayName} can read.", "Call driver_capabilities for this driver's addressLabel and addressHint."),
    };

    /// <summary>The refusal a Logix data file address is given when it is not one the driver reads — or null when it is one meant for this controller.</summary>
    private static object? RockwellAddressRefusal(string address, RockwellControllerFamily family)
    {
        // For a family that does not use data file addresses, a refusal is returned whatever the
        // address holds, worded for a tag-name address instead of a data file address.
        if (!RockwellControllerFamilies.UsesDataFileAddress(family))
        {
            return Error($"'{address}' is not a controller tag name.", "A controller address is the tag name alone, for example Level or Program:Main.Counter, and carries no '?', '&' or '='; the offset inside the tag is eipPath.");
        }
        // The parsed value that Check puts in its out parameter is discarded; only the fault kind
        // it returns chooses the message.
        var reading = DataFileAddress.Check(address, family, out _);
        // Each named fault gets a message saying what part is wrong and an example of the right
        // shape; any other fault falls to the generic message that lists example addresses for
        // every file type.
        return reading switch
        {
            DataFileAddressFault.MemberRequired
                => Error($"'{address}' names a timer, counter or control element without one of the members the driver reads.", "Add the member: EN, TT, DN, PRE or ACC on a timer (T4:0.ACC), CU, CD, DN, OV, UN, PRE or ACC on a counter (C5:0.DN), LEN or POS on a control element (R6:0.LEN)."),
            DataFileAddressFault.BitOutOfRange
                => Error($"'{address}' names a bit past 15.", "A data file word holds bits 0 to 15, e.g. B3:0/2 or N7:0/15."),
            DataFileAddressFault.OctalIo
                => Error($"'{address}' is an I/O address of a PLC-5, whose I/O image is numbered in octal, which the driver does not read.", "Read the point through a data file the program copies it into, e.g. an N or B file."),
            _ => Error($"'{address}' is not a data file address a {family} controller is read by.", "Write the file, its number, a colon and the element, then a member or a bit: N7:0, F8:1, B3:0/2, L9:0, T4:0.ACC, C5:0.DN, R6:0.LEN, I:0/1, O:0/1 or S:1/15."),
        };
    }
    /// <summary>Reads an optional enum parameter, refusing — not defaulting — a value that is not its name.</summary>
    private static bool TryParseOptional<TEnum>(string? text, out TEnum? value, out object? error)
        where TEnum : struct, Enum => McpToolSupport.TryParseOptional(text, out value, out error);

    /// <summary>
    /// Every refusal in this file goes through here, so all of them share McpToolSupport's error
    /// shape of an error text and a hint.
    /// </summary>
    private static object Error(string error, string hint) => McpToolSupport.Error(error, hint);

    /// <summary>The refusal a pasted network host is given, or null when there is nothing to refuse.</summary>
    private static object? PastedHostRefusal(string host, DriverKind kind, DeviceHostReading reading)
    {
        // The driver is looked up only to word the messages: its display name, whether it has a
        // port field, and its default port.
        var driver = Driver.For(kind);
        // The caller has already read the host; this only turns reading.Refusal into text, and any
        // refusal value not listed gives null. For PortNotKept the hint follows DefaultPort: a
        // driver whose default port is, say, 102 tells the user it always talks to 102, while one
        // reporting 0 says its address carries no port.
        return reading.Refusal switch
        {
            DeviceHostRefusal.ForeignScheme
                => Error($"host '{host}' is written for another protocol than {driver.DisplayName}.",
                    $"Pass the host alone, or an address that starts with '{DeviceHostAddress.PreferredScheme(kind)}://'."),
            DeviceHostRefusal.PathNotKept
                => Error($"host '{host}' carries a path, and {driver.DisplayName} devices keep none.",
                    driver.Has(DriverField.Port) ? "Pass the host alone, with at most ':port' after it." : "Pass the host alone."),
            DeviceHostRefusal.PortNotKept
                => Error($"host '{host}' names port {reading.Port}, and {driver.DisplayName} devices carry no port field.",
                    driver.DefaultPort > 0 ? $"Pass the host alone: this driver always talks to port {driver.DefaultPort}." : "Pass the host alone: this driver's address carries no port."),
            DeviceHostRefusal.UnbracketedIpv6
                => Error($"host '{host}' holds an IPv6 address without brackets, so its port cannot be told apart from it.", "Put the address in brackets, e.g. '[fe80::1]:4840', or pass it alone without a scheme."),
            DeviceHostRefusal.NotAName
                => Error($"host '{host}' is neither an IP address nor a name a name service can look up.",
                    "No part between two dots may be empty, longer than 63 characters, or start or end with a hyphen; pass e.g. 'plc-01.plant.local' or an IP address."),
            _ => null,
        };
    }

    /// <summary>The exact <c>config</c> field names a device of the driver takes.</summary>
    private static string[] DeviceFieldNames(Driver driver)
    {
        // Names are appended in a fixed order, with kind-specific blocks interleaved among blocks
        // driven by declared fields, and nothing removes repeats, so a name added both by a kind
        // block and by a field flag appears once per addition.
        var fields = new List<string>();
        // The Matter node id is added before any host, so it leads that driver's list.
        if (driver.Kind == DriverKind.Matter)
        {
            fields.Add("matterNodeId");
        }
        // Host, port and unit id follow the driver's declared fields rather than its kind, so any
        // driver declaring those fields gets them.
        if (driver.Has(DriverField.Host))
        {
            fields.Add("host");
        }
        if (driver.Has(DriverField.Port))
        {
            fields.Add("port");
        }
        // The serial Modbus driver gets serialLineId by its kind, not by a declared field.
        if (driver.Kind == DriverKind.ModbusRtu)
        {
            fields.Add("serialLineId");
        }
        if (driver.Kind == DriverKind.GenericSerialTcp)
        {
            // The generic serial/TCP driver lists its transport, framing, checksum and timing
            // fields together; serialLineId also appears under serial Modbus, each added only by
            // its own kind check.
            fields.AddRange(new[] { "transport", "serialLineId", "notation", "messageEnd", "startMarker", "terminator", "messageLength", "silenceGapMs", "responseTimeoutMs", "checksum", "checksumFormat", "checksumPlacement", "checksumSkipFirst", "checksumSkipLast", "silenceTimeoutSeconds" });
        }
        if (driver.Kind == DriverKind.Mqtt)
        {
            // The MQTT device names a broker by id plus its Sparkplug identifiers;
            // silenceTimeoutSeconds is the same field name the generic serial driver lists.
            fields.AddRange(new[] { "mqttBrokerId", "mqttMode", "silenceTimeoutSeconds", "sparkplugGroupId", "sparkplugEdgeNodeId", "sparkplugDeviceId" });
        }
        if (driver.Has(DriverField.UnitId))
        {
            fields.Add("unitId");
        }
        // Only Modbus TCP, not serial Modbus, adds the transaction interval and framing fields.
        if (driver.Kind == DriverKind.ModbusTcp)
        {
            fields.AddRange(new[] { "minimumTransactionIntervalMs", "framing" });
        }
        if (driver.Has(DriverField.RackSlot))
        {
            fields.AddRange(new[] { "rack", "slot" });
        }
        // This kind adds its access mode and sign-in fields by kind, so username and password come
        // from here whether or not the driver also declares DriverField.Credentials.
        if (driver.Kind == DriverKind.Siemens)
        {
            fields.AddRange(new[] { "s7Access", "username", "password" });
        }
        // The EtherNet/IP driver takes controllerFamily, the value TryParseControllerFamily reads
        // and AddressRequiredRefusal uses to pick its address hint.
        if (driver.Kind == DriverKind.Rockwell)
        {
            fields.Add("controllerFamily");
        }
        if (driver.Kind == DriverKind.Omron)
        {
            fields.AddRange(new[] { "omronProtocol", "finsTransport", "finsNetwork", "finsNode", "finsUnit", "finsSourceNode", "finsResponseTimeoutMs" });
        }
        if (driver.Kind == DriverKind.NiDaqmx)
        {
            fields.Add("daqmxDevice");
        }
        if (driver.Kind == DriverKind.FlukeNetDaq)
        {
            fields.AddRange(new[] { "netDaqBaseChannel", "netDaqScanSpeed" });
        }
        if (driver.Kind == DriverKind.File)
        {
            fields.AddRange(new[] { "fileFolder", "fileName", "fileMode", "fileFormat", "fileEncoding", "fileSeparator", "fileDecimal", "fileHeaderRow", "fileWrites", "fileHeaderText", "fileLineEnd" });
        }
        // The database block lists host and port itself, so its field list does not depend on
        // whether the driver declares the Host or Port fields.
        if (driver.Kind == DriverKind.Database)
        {
            fields.AddRange(new[]
            {
                "databaseKind", "host", "port", "databaseInstance", "databaseName", "databaseWindowsSignIn", "databaseEncryption", "databaseFile", "databaseOdbc", "username", "password",
            });
        }
        // SNMP carries its own username and password for the secured protocol version, next to the
        // community string of the older versions.
        if (driver.Kind == DriverKind.Snmp)
        {
            fields.AddRange(new[] { "snmpVersion", "snmpCommunity", "username", "password", "snmpSecurityLevel", "snmpAuthProtocol", "snmpPrivacyProtocol", "snmpPrivacyPassword", "responseTimeoutMs", "snmpRetries" });
        }
        if (driver.Kind == DriverKind.Scpi)
        {
            fields.AddRange(new[] { "transport", "serialLineId", "visaResource", "terminator", "responseTimeoutMs", "writeCheck", "setupCommands" });
        }
        // One declared field adds both the local and the controller-side AMS Net ID.
        if (driver.Has(DriverField.AmsNetId))
        {
            fields.AddRange(new[] { "amsNetId", "plcAmsNetId" });
        }
        if (driver.Has(DriverField.DeviceId))
        {
            fields.Add("deviceId");
        }
        if (driver.Has(DriverField.ServerId))
        {
            fields.Add("serverId");
        }
        // LoRaWAN lists resourcePath even when its driver does not declare
        // DriverField.ResourcePath.
        if (driver.Has(DriverField.ResourcePath) || driver.Kind == DriverKind.LoRaWan)
        {
            fields.Add("resourcePath");
        }
        if (driver.Kind == DriverKind.LoRaWan)
        {
            fields.Add("loRaWanSilenceTimeoutSeconds");
        }
        // Only these two kinds take usePlainHttp, the same switch DefaultPortOf and
        // DefaultPortByTransportOf pass to DefaultPortFor when asking for a port.
        if (driver.Kind is DriverKind.AvevaPi or DriverKind.Http)
        {
            fields.Add("usePlainHttp");
        }
        if (driver.Kind == DriverKind.OpcUa)
        {
            fields.Add("allowUnsecuredSession");
        }
        if (driver.Has(DriverField.Identifier))
        {
            fields.Add("identifier");
        }
        // Credentials add username and password for any driver declaring the field, on top of the
        // kinds above that list them themselves.
        if (driver.Has(DriverField.Credentials))
        {
            fields.AddRange(new[] { "username", "password" });
        }
        if (driver.Has(DriverField.BearerToken))
        {
            fields.Add("bearerToken");
        }
        // ToArray copies the list, so every call returns a new array the caller may keep or
        // change.
        return fields.ToArray();
    }

    /// <summary>A catalogue driver's listening port, or null for a driver whose endpoint needs none.</summary>
    private static int? DefaultPortOf(Driver driver)
    {
        // The plain-HTTP port is taken as the listening port for every driver; a result of 0 or
        // less gives null instead of a port number.
        var port = driver.DefaultPortFor(usePlainHttp: true);
        return port > 0 ? port : null;
    }

    /// <summary>The plain and the TLS port when they differ, or null when one port serves both.</summary>
    private static object? DefaultPortByTransportOf(Driver driver)
    {
        // Both transports are asked for their default port so the two can be compared.
        var open = driver.DefaultPortFor(usePlainHttp: true);
        var secure = driver.DefaultPortFor(usePlainHttp: false);
        // When the numbers match, e.g. 502 and 502, null says one port serves both; when they
        // differ, e.g. 80 and 443, the result is useTls = 80 (the usePlainHttp true port) and
        // useTlsTrue = 443.
        return open == secure ? null : new { useTls = open, useTlsTrue = secure };
    }

    /// <summary>Whether discovery already finds a commissioned Matter device on the node <paramref name="nodeId"/> names.</summary>
    private async Task<bool> IsMatterNodeCommissionedAsync(ulong nodeId, CancellationToken cancellationToken)
    {
        // Without a discovery service, or when it reports no Matter support, the answer is false
        // rather than an error, so the node is treated as not found.
        if (_discovery is null
            || _discovery.GetDiscoverySupport(DriverKind.Matter) == DiscoverySupport.None)
        {
            return false;
        }
        // The request names only the driver kind; candidates are then matched against nodeId one
        // by one below.
        var request = new DeviceDiscoveryRequest(DriverKind.Matter, null);
        // The stream is read until the first match; returning from inside await foreach disposes
        // the async enumerator, and the cancellation token is passed through so the caller can
        // stop a long search.
        await foreach (var candidate in _discovery.DiscoverAsync(request, null, cancellationToken).ConfigureAwait(false))
        {
            // A candidate whose server id and resource path do not parse as a commissioned
            // endpoint is skipped rather than treated as an error.
            if (MatterCommissionedEndpoint.TryParseConfiguration(candidate.ServerId, candidate.ResourcePath, out var discovered)
                && discovered == nodeId)
            {
                return true;
            }
        }
        // Reaching the end of the stream, with no candidate parsing to the requested node id,
        // gives false.
        return false;
    }

    /// <summary>Reads a Matter cluster given as a catalogue name or as a number.</summary>
    private static bool TryReadMatterCluster(JsonElement argument, out int cluster)
    {
        // The out value must be set on every path; setting 0 first covers the default arm, and
        // TryGetInt32 overwrites it even when it fails.
        cluster = 0;
        // A string is looked up by name in the cluster catalogue; a number must fit Int32 and be
        // non-negative, so 6 is read, -1 leaves cluster at -1 but returns false, and 6.5 or
        // 4294967296 fail TryGetInt32. Any other JSON kind, such as null or an object, is refused.
        return argument.ValueKind switch
        {
            JsonValueKind.String => MatterClusterCatalogue.TryRead(argument.GetString()!, out cluster),
            JsonValueKind.Number => argument.TryGetInt32(out cluster) && cluster >= 0,
            _ => false
        };
    }

    /// <summary>The exact <c>config</c> field names a typed tag of the driver takes.</summary>
    private static string[] TypedTagFieldNames(DriverKind kind) => kind switch
    {
        DriverKind.ModbusTcp or DriverKind.ModbusRtu
        => new[] { "modbusEntity", "modbusRegister", "wireQuantity", "mostSignificantByte", "mostSignificantWord" },
        DriverKind.Siemens
        => new[] { "s7Target", "s7DbNumber", "s7StartByte", "s7BitPosition", "s7MaxLength", "s7TextType" },
        DriverKind.Rockwell
        => new[] { "eipPath" },
        DriverKind.BacNet
        => new[] { "bacnetObjectType", "bacnetInstance" },
        DriverKind.Ocpp
        => new[] { "ocppConnector" },
        DriverKind.Matter
        => new[] { "matterEndpoint", "matterCluster", "matterAttribute" },
        DriverKind.LoRaWan
        => new[] { "loRaChannel", "loRaLppType", "wireQuantity", "mostSignificantByte" },
        DriverKind.Redfish
        => new[] { "jsonPointer" },
        DriverKind.Mqtt
        => new[] { "mqttValuePath", "mqttCommandTopic", "mqttPayloadTemplate" },
        DriverKind.Beckhoff or DriverKind.Mitsubishi or DriverKind.Iec61850
        => new[] { "wireQuantity" },
        DriverKind.Omron
        => new[] { "wireQuantity" },
        DriverKind.Simulated
        => new[] { "signalKind" },
        DriverKind.Scpi
        => new[] { "valueField", "writeTemplate" },
        DriverKind.NiDaqmx
        => new[]
        {
            "daqmxMeasurement", "daqmxMinimum", "daqmxMaximum", "daqmxTerminal", "daqmxThermocouple",
            "daqmxCjcSource", "daqmxCjcTemperature", "daqmxShunt", "daqmxShuntOhms", "daqmxEdge",
            "daqmxCountDirection", "daqmxInitialCount", "daqmxCounterTerminal"
        },
        DriverKind.GenericSerialTcp
        => new[] { "tagMode", "request", "messageFilter", "messageFilterText", "valueExtraction", "valueStart", "valueLength", "valueSeparator", "valueField", "valuePattern", "decimalComma", "writeTemplate", "writeAcknowledgement" },
        DriverKind.File
        => new[] { "fileSource", "fileRow", "fileRowNumber", "fileKeyColumn", "fileMatchText", "fileWriteMode", "fileLineTemplate", "valueExtraction", "valueStart", "valueLength", "valueSeparator", "valueField", "valuePattern" },
        DriverKind.Database
        => new[] { "databaseSource", "databaseTable", "databaseRow", "databaseKeyColumn", "databaseKeyValue", "databaseDateColumn", "databaseQuery", "databaseWriteMode", "databaseCommand" },
        _ => System.Array.Empty<string>(),
    };

    /// <summary>The database device's capability block: kinds, sign-in, tables and queries, value syntax, writes.</summary>
    private static object DatabaseCapabilities() => new
    {
        purpose = "Values a factory system keeps in a database table (a production order, a recipe, a setpoint in the MES or the ERP), read where they lie, and written back where a tag is told to. Reading is the main use.",
        configure = "Create the device with databaseKind and where the database is (host and databaseName for a server, databaseFile for SQLite, databaseOdbc for ODBC) and the sign-in (username and password, or databaseWindowsSignIn on SQL Server), then device_discover databaseDevice=<name> offers one tag per column of each table, every one read only. Everything about writing (databaseWriteMode, databaseCommand) applies only to a tag whose accessType is ReadAndWrite or WriteOnly.",
        kindsAndPorts = new object[]
        {
            new
            {
                // Kinds are written with nameof, so renaming an enum member changes the text a
                // client is told to send; ports come from DatabaseEndpoint.DefaultPort for the
                // three server kinds and are a literal 0 for the file and ODBC kinds, which have
                // no port.
                databaseKind = nameof(DatabaseKind.SqlServer),
                encrypted = true,
                port = DatabaseEndpoint.DefaultPort(DatabaseKind.SqlServer),
                readsFromHost = "host (the server; 'server\\INSTANCE' and 'server,port' are read apart), port (0 = 1433, or the port a named instance's browser service says), databaseInstance, databaseName, username and password or databaseWindowsSignIn=true (the Windows account the station runs under), databaseEncryption",
                otherFields = "nothing",
            },
            new
            {
                databaseKind = nameof(DatabaseKind.PostgreSql),
                encrypted = false,
                port = DatabaseEndpoint.DefaultPort(DatabaseKind.PostgreSql),
                readsFromHost = "host, port (0 = 5432), databaseName, username, password; encrypted when the server offers it",
                otherFields = "nothing",
            },
            new
            {
                databaseKind = nameof(DatabaseKind.MySql),
                encrypted = false,
                port = DatabaseEndpoint.DefaultPort(DatabaseKind.MySql),
                readsFromHost = "host, port (0 = 3306), databaseName, username, password; MySQL and MariaDB; encrypted when the server offers it",
                otherFields = "nothing",
            },
            new
            {
                databaseKind = nameof(DatabaseKind.Sqlite),
                encrypted = false,
                port = 0,
                readsFromHost = "databaseFile: the full path of the file (C:\\Data\\recipes.db or \\\\server\\data\\recipes.db), reached with the Windows access of the account the station runs under; opened read only unless a tag writes, never created; no sign-in",
                otherFields = "nothing",
            },
            new
            {
                databaseKind = nameof(DatabaseKind.Odbc),
                encrypted = false,
                port = 0,
                readsFromHost = "databaseOdbc: the name of a data source set up in Windows' ODBC Data Sources (64-bit), e.g. Production, or a connection text of key=value pairs, e.g. Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=C:\\Data\\plant.accdb; username and password optional, added to the connection, never written in the text (a text holding PWD= or Password= is refused)",
                otherFields = "the ODBC driver of the database (Oracle, Access, Firebird, ...), 64-bit",
            },
        },
        modesSqlServerReads = new object[]
        {
            new { databaseEncryption = nameof(DatabaseEncryption.Verified), isDefault = true, encryptsTheLink = "SQL Server only: encrypted, the server's certificate checked against the certificates this computer trusts." },
            new { databaseEncryption = nameof(DatabaseEncryption.TrustServerCertificate), isDefault = false, encryptsTheLink = "Encrypted, any certificate accepted: what a factory SQL Server with its own self-signed certificate needs. The error 'certificate chain was issued by an authority that is not trusted' asks for it." },
            new { databaseEncryption = nameof(DatabaseEncryption.Off), isDefault = false, encryptsTheLink = "Not encrypted beyond the sign-in, for an old server that offers no encryption the client accepts; the values travel in the clear." },
        },
        tableModes = new
        {
            fields = new
            {
                databaseSource = nameof(DatabaseTagSource.Fields),
                fieldsRequiresTable = true,
                fieldsBlurb = "databaseTable (a name, or schema.name; quotes or brackets for a name with spaces or capitals, e.g. dbo.[Order Lines]), address = the column of the value, and the row:",
                rowSelection = new object[]
                {
                    new { databaseRow = nameof(DatabaseRowSelector.Key), isDefault = true, needs = "the row whose databaseKeyColumn holds databaseKeyValue (typed as text; the database converts it to the column's type). No row is that tag's failed read; more than one row too, since a tag reads one row." },
                    new { databaseRow = nameof(DatabaseRowSelector.Newest), isDefault = false, needs = "the most recent row: the one with the highest databaseDateColumn (a date and time, or a number that only grows, such as an identity column), built as WHERE column = (SELECT MAX(column) FROM table), which every database reads alike; a tie reads the first row." },
                },
                oneQueryForAllYourTags = "Tags of one device that read the same table and the same row are read in one query per pass; if the database refuses that query (a column the table lacks), the tag's column is read alone and that row column by column from then on.",
            },
            query = new
            {
                databaseSource = nameof(DatabaseTagSource.Query),
                isDefault = false,
                fields = "databaseQuery: one SELECT or WITH that only reads; the value is the first column of the first row. Refused with the reason: another statement (INSERT, UPDATE, DELETE, EXEC, ...), SELECT INTO, FOR UPDATE, two statements, a quote or a comment not closed.",
            },
        },
        writing = new
        {
            defaultAccess = "Every tag is created read only. Writing is turned on per tag by its accessType (ReadAndWrite or WriteOnly); a write goes through the device's write queue and answers delivered, or refused with the database's own words.",
            modes = new object[]
            {
                new { databaseWriteMode = nameof(DatabaseWriteMode.Cell), isDefault = true, sets = "Changes the cell the tag reads: UPDATE table SET column = @value WHERE <the tag's row>, in a transaction that is undone unless exactly one row changed. Only for a tag reading by fields. A newer value still waiting supersedes an older one, as for any setpoint." },
                new { databaseWriteMode = nameof(DatabaseWriteMode.Command), isDefault = false, sets = "Runs databaseCommand: one UPDATE (with a WHERE), INSERT or procedure call (EXEC, CALL, or ODBC's {call ...}) holding @value. Every write counts: none still waiting is ever superseded by a newer one, since two INSERTs are two records." },
            },
        },
        parameters = "A value only ever enters a statement as a parameter, never pasted into the text. The station offers @value (the value written, in the tag's type; commands only, required there) and @now (the station's local date and time when the statement runs; queries and commands). Any other @name is refused; @@name (a SQL Server function) is not a parameter. ODBC receives them by position.",
        types = $"{nameof(OpcUaDataType.Boolean)}, {nameof(OpcUaDataType.Int32)}, {nameof(OpcUaDataType.Int64)}, {nameof(OpcUaDataType.Float)}, {nameof(OpcUaDataType.Double)}, {nameof(OpcUaDataType.String)}, {nameof(OpcUaDataType.DateTime)}. Reading a cell, a whole-number tag refuses a value with a fraction rather than rounding it; writing is the other way: a value with a fraction written to a whole-number tag with no Scale or Calibration is rounded to the nearest whole number (halves away from zero), not refused. An empty cell (NULL) is the tag's failed read.",
        timeLimits = "A connection is waited for at most 10 s, and every statement runs at most 10 s. A statement that runs out of time, or that the database refuses, costs that read (the tag's failed read with the database's words) and the device keeps reading; a lost connection takes the device offline until it connects again.",
        databaseProtection = "Ask the database's administrator for a user with only the permissions the station needs: reading, and writing only to the tables its tags change. The password is protected at rest and never shown, journaled or answered back.",
        discovery = $"device_discover driver={nameof(DriverKind.Database)} databaseDevice=<a configured Database device> (optional databaseTables: a table name or a pattern with *, e.g. Recipe*) signs in as the device does, lists the tables and views and offers one tag per column a tag type reads, named Table.Column, read only. A table with a date and time column is read at its most recent row (by the first such column); one without, at the row of the smallest value of its primary key (or first column), which the operator then changes; a table without rows and without a date column is left out. At most 100 tables and 500 values. Add the tags the device lacks with tag_upsert.",
        examples = new object[]
        {
            new
            {
                // Each example is an anonymous object whose property names mostly match the config
                // field names DeviceFieldNames and TypedTagFieldNames list, such as databaseKind
                // or databaseKeyColumn, so a client can follow them as a model.
                title = "A production order read from SQL Server by its key",
                device = new
                {
                    deviceName = "MES",
                    driverKind = nameof(DriverKind.Database),
                    databaseKind = nameof(DatabaseKind.SqlServer),
                    host = "mes-sql\\SQLEXPRESS",
                    databaseName = "MES",
                    username = "station_reader",
                    password = "(the password)",
                    databaseEncryption = nameof(DatabaseEncryption.TrustServerCertificate),
                },
                tags = new object[]
                {
                    new
                    {
                        // Both tags of this example share databaseTable, databaseRow, key column
                        // and key value, which is what the second tag's why line points to: the
                        // same table and row are read in one query per pass.
                        name = "Order quantity",
                        databaseTable = "dbo.ProductionOrders",
                        address = "Quantity",
                        databaseRow = nameof(DatabaseRowSelector.Key),
                        databaseKeyColumn = "OrderNo",
                        databaseKeyValue = "4711",
                        opcUaType = nameof(OpcUaDataType.Int32),
                    },
                    new
                    {
                        name = "Order product",
                        databaseTable = "dbo.ProductionOrders",
                        address = "ProductCode",
                        databaseRow = nameof(DatabaseRowSelector.Key),
                        databaseKeyColumn = "OrderNo",
                        databaseKeyValue = "4711",
                        opcUaType = nameof(OpcUaDataType.String),
                        why = "the same table and row: both tags are read in one query",
                    },
                },
            },
            new
            {
                title = "A recipe setpoint read from the most recent row in PostgreSQL",
                device = new
                {
                    deviceName = "Recipes",
                    driverKind = nameof(DriverKind.Database),
                    databaseKind = nameof(DatabaseKind.PostgreSql),
                    host = "10.0.0.5",
                    databaseName = "recipes",
                    username = "station",
                    password = "(the password)",
                },
                tags = new object[]
                {
                    new
                    {
                        // With databaseRow Newest the tag gives databaseDateColumn in place of the
                        // key column and key value the first example uses.
                        name = "Oven setpoint",
                        databaseTable = "recipe_setpoints",
                        address = "oven_temperature",
                        databaseRow = nameof(DatabaseRowSelector.Newest),
                        databaseDateColumn = "updated_at",
                        opcUaType = nameof(OpcUaDataType.Double),
                    },
                },
            },
            new
            {
                title = "A result line written as an INSERT, the value as a parameter",
                tags = new object[]
                {
                    new
                    {
                        // This example has no device block; it shows only a write-only tag in
                        // Command mode using @value and @now, the two parameters the parameters
                        // text allows.
                        name = "Result",
                        accessType = nameof(TagAccessType.WriteOnly),
                        databaseWriteMode = nameof(DatabaseWriteMode.Command),
                        databaseCommand = "INSERT INTO test_results (station, result, recorded_at) VALUES ('Line 3', @value, @now)",
                        opcUaType = nameof(OpcUaDataType.Double),
                        why = "every write is one row; none is dropped for a newer one",
                    },
                },
            },
            new
            {
                title = "An Access database through ODBC, and an Oracle one through its data source",
                device = new
                {
                    deviceName = "Plant book",
                    driverKind = nameof(DriverKind.Database),
                    databaseKind = nameof(DatabaseKind.Odbc),
                    databaseOdbc = "Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=C:\\Data\\plant.accdb",
                },
                otherDevice = new
                {
                    deviceName = "ERP",
                    driverKind = nameof(DriverKind.Database),
                    databaseKind = nameof(DatabaseKind.Odbc),
                    databaseOdbc = "ERP_PROD",
                    username = "STATION",
                    password = "(the password)",
                },
                tags = new object[]
                {
                    new
                    {
                        // Unlike the other example tags, this one reads through databaseSource
                        // Query, so it carries databaseQuery and has no databaseTable or address.
                        name = "Shift target",
                        databaseQuery = "SELECT TargetQty FROM ShiftPlan WHERE ShiftDate = Date()",
                        databaseSource = nameof(DatabaseTagSource.Query),
                        opcUaType = nameof(OpcUaDataType.Int32),
                    },
                },
            },
        },
    };
}
