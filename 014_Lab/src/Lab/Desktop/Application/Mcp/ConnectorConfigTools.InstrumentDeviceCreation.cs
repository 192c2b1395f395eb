using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>device_upsert's create paths for the NiDaqmx, Snmp, File, Database, FlukeNetDaq and Matter drivers.</summary>
public sealed partial class ConnectorConfigTools
{
    /// <summary>Creates a NiDaqmx device on the NI MAX device name given; without one it is saved and waits for it.</summary>
    private async Task<object> CreateNiDaqmxDeviceAsync(string displayName, bool enabled, string? daqmxDevice,
        CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, DriverKind.NiDaqmx);
        if (ApplyDaqmxDeviceFields(device, daqmxDevice) is { } refused)
            return refused;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates an Snmp device at host and port (161 by default) with its version, community or SNMPv3 user and
    /// settings, timeout and retries; a device without a host or a credential is saved and waits for it.</summary>
    private async Task<object> CreateSnmpDeviceAsync(string displayName, bool enabled, string? host, int? port,
        string? username, string? password, string? snmpVersion, string? snmpCommunity, string? snmpSecurityLevel, string? snmpAuthProtocol,
        string? snmpPrivacyProtocol, string? snmpPrivacyPassword, int? responseTimeoutMs, int? snmpRetries,
        CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, DriverKind.Snmp);
        if (ApplyDeviceAddress(device, host, port, null, null) is { } badAddress)
            return badAddress;
        ApplyCredentials(device, username, password, null);
        if (ApplySnmpDeviceFields(device, snmpVersion, snmpCommunity, snmpSecurityLevel, snmpAuthProtocol,
                snmpPrivacyProtocol, snmpPrivacyPassword, responseTimeoutMs, snmpRetries) is { } refused)
            return refused;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a File device on the folder, file and reading given; without a folder or a file name it is
    /// saved and waits for them.</summary>
    private async Task<object> CreateFileDeviceAsync(string displayName, bool enabled, string? fileFolder,
        string? fileName, string? fileMode, string? fileFormat, string? fileEncoding, string? fileSeparator,
        string? fileDecimal, int? fileHeaderRow, bool? fileWrites, string? fileHeaderText, string? fileLineEnd,
        CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, DriverKind.File);
        if (ApplyFileDeviceFields(device, fileFolder, fileName, fileMode, fileFormat, fileEncoding, fileSeparator,
                fileDecimal, fileHeaderRow, fileWrites, fileHeaderText, fileLineEnd) is { } refused)
            return refused;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a Database device of the kind given (SqlServer by default) where its database is, with its
    /// sign-in; a device that does not yet say where its database is is saved and waits for it.</summary>
    private async Task<object> CreateDatabaseDeviceAsync(string displayName, bool enabled, string? databaseKind,
        string? host, int? port, string? databaseName, string? databaseInstance, string? username, string? password,
        bool? databaseWindowsSignIn, string? databaseEncryption, string? databaseFile, string? databaseOdbc,
        CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, DriverKind.Database);
        // Host and port go through the database fields alone: they read 'server\INSTANCE' and 'server,port' apart and
        // take port 0 as the database's own, where ApplyDeviceAddress would refuse any port on a driver without one.
        if (ApplyDatabaseDeviceFields(device, host, port, username, password, databaseKind, databaseName,
                databaseInstance, databaseWindowsSignIn, databaseEncryption, databaseFile, databaseOdbc) is { } refused)
            return refused;
        // The database fields check the sign-in against the kind but do not hold it; '' leaves it empty.
        device.Username = string.IsNullOrEmpty(username) ? null : username;
        device.Password = string.IsNullOrEmpty(password) ? null : password;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a FlukeNetDaq device at host (an IPv4 address or a name, always on TCP port 4369) with its base
    /// channel and scan speed; without a host or a base channel it is saved and waits for them.</summary>
    private async Task<object> CreateFlukeNetDaqDeviceAsync(string displayName, bool enabled, string? host, int? port,
        int? netDaqBaseChannel, string? netDaqScanSpeed, CancellationToken cancellationToken)
    {
        // The instrument is always on 4369, which the driver keeps no port for: 4369 (or 0) is taken as said and
        // dropped, in port or after the host; any other port is refused.
        if (port is not null && port != 0 && port != NetDaqEndpoint.TcpPort)
            return Error($"port {port}: a Fluke NetDAQ instrument is always reached on TCP port {NetDaqEndpoint.TcpPort}.",
                "Omit port; pass the instrument's address in host and its base channel in netDaqBaseChannel.");
        if (host is not null
            && DeviceHostAddress.Read(DriverKind.FlukeNetDaq, host) is { Refusal: DeviceHostRefusal.PortNotKept, Port: NetDaqEndpoint.TcpPort } withPort)
            host = withPort.Host;

        var device = NewDevice(displayName, enabled, DriverKind.FlukeNetDaq);
        if (ApplyDeviceAddress(device, host, null, null, null) is { } badAddress)
            return badAddress;
        // Fluke's library reaches the instrument over IPv4 only.
        if (device.Host is { } bare && IPAddress.TryParse(bare.Trim('[', ']'), out var literal)
            && literal.AddressFamily == AddressFamily.InterNetworkV6)
            return Error($"host '{host}' is an IPv6 address; Fluke's library reaches a NetDAQ instrument over IPv4 only.",
                "Pass the instrument's IPv4 address, or a name that resolves to one.");
        if (ApplyNetDaqDeviceFields(device, netDaqBaseChannel, netDaqScanSpeed) is { } refused)
            return refused;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a Matter device on a node already commissioned into the station's fabric, named by the
    /// hexadecimal node id device_discover returns; pairing a new node stays with the Connector page.</summary>
    private async Task<object> CreateMatterDeviceAsync(string displayName, bool enabled, string? matterNodeId,
        CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, DriverKind.Matter);
        if (await ApplyMatterNodeAsync(device, matterNodeId, cancellationToken).ConfigureAwait(false) is { } refused)
            return refused;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }
}
