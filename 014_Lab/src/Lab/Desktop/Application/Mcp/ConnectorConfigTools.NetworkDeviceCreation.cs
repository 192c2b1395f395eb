using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>How device_upsert creates a device of a network driver: the device at its address, with the driver's own
/// fields, saved.</summary>
public sealed partial class ConnectorConfigTools
{
    /// <summary>Creates a Siemens device, read by name unless s7Access says ByAddress; a device read by address
    /// stands on rack 0, slot 1 where the call names none.</summary>
    private async Task<object> CreateSiemensDeviceAsync(string displayName, bool enabled, string? host, int? port,
        int? rack, int? slot, string? s7Access, string? username, string? password, CancellationToken cancellationToken) =>
        await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.Siemens, host, port, null, false, device =>
        {
            if (ApplySiemensDeviceFields(device, s7Access, rack, slot, username, password) is { } refused)
                return refused;
            if (rack < 0 || slot < 0)
                return Error("rack and slot count from 0.", "Pass the CPU's rack and slot as TIA Portal shows them, e.g. rack 0 and slot 1.");
            if (device.S7Access == S7Access.ByAddress)
            {
                device.Rack = rack ?? SiemensEndpoint.DefaultRack;
                device.Slot = slot ?? SiemensEndpoint.DefaultSlot;
            }
            ApplyCredentials(device, username, password, null);
            return null;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Creates a Modbus TCP device: Mbap unless framing says Rtu, unit 1 where the call names none.</summary>
    private async Task<object> CreateModbusTcpDeviceAsync(string displayName, bool enabled, string? host, int? port,
        int? unitId, int? pollingIntervalMs, int? minimumTransactionIntervalMs, string? framing,
        CancellationToken cancellationToken) =>
        await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.ModbusTcp, host, port, null, false, device =>
            (framing is null ? null : ApplyFraming(device, framing))
            ?? (unitId is { } unit ? ApplyUnitId(device, unit) : null)
            ?? (minimumTransactionIntervalMs is { } interval ? ApplyTransactionInterval(device, interval) : null)
            ?? ApplyPollingInterval(device, pollingIntervalMs), cancellationToken).ConfigureAwait(false);

    /// <summary>Creates a Rockwell device, a ControlLogix unless controllerFamily says otherwise; only a
    /// ControlLogix/CompactLogix takes a slot (its CIP route through the backplane), 0 where the call names none.</summary>
    private async Task<object> CreateRockwellDeviceAsync(string displayName, bool enabled, string? host, int? port,
        int? unitId, int? slot, string? controllerFamily, int? pollingIntervalMs, CancellationToken cancellationToken)
    {
        if (FieldNotTakenGiven(DriverKind.Rockwell, out var notTaken, ("unitId", unitId)))
            return notTaken!;
        return await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.Rockwell, host, port, null, false, device =>
        {
            if (controllerFamily is not null && ApplyControllerFamily(device, controllerFamily) is { } badFamily)
                return badFamily;
            if (slot is not null && !device.ControllerFamily.RoutesThroughBackplane())
                return Error($"A {device.ControllerFamily} controller answers on its own Ethernet port, with no backplane route, so it takes no slot.",
                    "Omit slot, or pass controllerFamily ControlLogix for a ControlLogix or CompactLogix controller.");
            if (slot < 0)
                return Error($"slot {slot} is not a chassis position.", "Pass the controller's slot in its chassis, counted from 0.");
            device.Slot = slot ?? 0;
            return ApplyPollingInterval(device, pollingIntervalMs);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a Beckhoff ADS device. Without plcAmsNetId the PLC's Net Id is the host's IPv4 address
    /// followed by .1.1, worked out when the device connects.</summary>
    private async Task<object> CreateAdsDeviceAsync(string displayName, bool enabled, string? host, int? port,
        string? amsNetId, string? plcAmsNetId, CancellationToken cancellationToken)
    {
        return await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.Beckhoff, host, port, null, false, device =>
        {
            device.AmsNetId = NullIfBlank(amsNetId);
            return plcAmsNetId is null ? null : ApplyPlcAmsNetId(device, plcAmsNetId);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a BACnet device; its device instance is 0 where the call names none.</summary>
    private async Task<object> CreateBacNetDeviceAsync(string displayName, bool enabled, string? host, int? port,
        int? deviceId, CancellationToken cancellationToken)
    {
        // 4194303 (0x3FFFFF) is BACnet's wildcard instance, never a device's own.
        if (deviceId is < 0 or >= 0x3FFFFF)
            return Error($"deviceId {deviceId} is not a BACnet device instance.", "Pass the device's instance number, from 0 through 4194302.");

        return await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.BacNet, host, port, null, false, device =>
        {
            device.DeviceId = deviceId ?? 0;
            return null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates an HTTP device, over HTTPS unless usePlainHttp or an http:// address says otherwise.</summary>
    private async Task<object> CreateHttpDeviceAsync(string displayName, bool enabled, string? host, int? port,
        string? resourcePath, bool usePlainHttp, string? username, string? password, string? bearerToken,
        CancellationToken cancellationToken) =>
        await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.Http, host, port, resourcePath, usePlainHttp, device =>
        {
            ApplyCredentials(device, username, password, bearerToken);
            return null;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Creates an AVEVA PI (PI Web API) device, over HTTPS unless usePlainHttp or an http:// address says
    /// otherwise.</summary>
    private async Task<object> CreatePiDeviceAsync(string displayName, bool enabled, string? host, int? port,
        bool usePlainHttp, string? resourcePath, string? username, string? password, string? bearerToken,
        CancellationToken cancellationToken) =>
        await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.AvevaPi, host, port, resourcePath, usePlainHttp, device =>
        {
            ApplyCredentials(device, username, password, bearerToken);
            return null;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>Creates an OCPP charge point, named by its charge-point id; the charger connects to the station,
    /// so the device keeps no host and no credentials.</summary>
    private async Task<object> CreateOcppDeviceAsync(string displayName, bool enabled, string? host, int? port,
        string? identifier, string? username, string? password, CancellationToken cancellationToken)
    {
        if (FieldNotTakenGiven(DriverKind.Ocpp, out var notTaken, ("host", host), ("username", username), ("password", password)))
            return notTaken!;

        return await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.Ocpp, null, port, null, false, device =>
        {
            device.Identifier = NullIfBlank(identifier);
            return null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates an OPC UA device; its port and resource path come from port and resourcePath or the address
    /// pasted in host, the driver's default port otherwise.</summary>
    private async Task<object> CreateOpcUaDeviceAsync(string displayName, bool enabled, string? host, int? port,
        string? resourcePath, string? username, string? password, bool allowUnsecuredSession,
        CancellationToken cancellationToken) =>
        await CreateNetworkDeviceAsync(displayName, enabled, DriverKind.OpcUa, host, port, resourcePath, false, device =>
        {
            device.AllowUnsecuredSession = allowUnsecuredSession;
            ApplyCredentials(device, username, password, null);
            return null;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Creates a device of a driver with no create path of its own (Simulated, OpcDa, Mitsubishi, Iec61850, Redfish,
    /// LoRaWan…), with only the fields that driver takes.
    /// </summary>
    private async Task<object> CreateTcpDeviceAsync(string displayName, bool enabled, DriverKind kind, string host,
        int? port, int? unitId, int? pollingIntervalMs, int? minimumTransactionIntervalMs,
        CancellationToken cancellationToken)
    {
        if (FieldNotTakenGiven(kind, out var notTaken, ("unitId", unitId), ("minimumTransactionIntervalMs", minimumTransactionIntervalMs)))
            return notTaken!;

        // The caller asks every driver here for a host; a driver without one (Simulated, LoRaWan) keeps none.
        var address = Driver.For(kind).Has(DriverField.Host) ? host : null;
        return await CreateNetworkDeviceAsync(displayName, enabled, kind, address, port, null, false,
            device => ApplyPollingInterval(device, pollingIntervalMs), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A new device of the driver at the address given (see <see cref="ApplyDeviceAddress"/>), with the fields
    /// <paramref name="applyFields"/> sets on it, saved; the first refusal otherwise.
    /// </summary>
    private async Task<object> CreateNetworkDeviceAsync(string displayName, bool enabled, DriverKind kind, string? host,
        int? port, string? resourcePath, bool usePlainHttp, Func<Device, object?> applyFields,
        CancellationToken cancellationToken)
    {
        var device = NewDevice(displayName, enabled, kind);
        // usePlainHttp arrives false when omitted, so false is taken as omitted: the scheme of a pasted address decides.
        if (ApplyDeviceAddress(device, host, port, resourcePath, usePlainHttp ? true : null) is { } refused)
            return refused;
        if (applyFields(device) is { } invalid)
            return invalid;
        return await SaveUpsertedDeviceAsync(device, created: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The first of the fields given that the driver's devices do not take (driver_capabilities deviceFields),
    /// refused; false when none is.</summary>
    private static bool FieldNotTakenGiven(DriverKind kind, out object? error, params (string Field, object? Value)[] fields)
    {
        var taken = DeviceFieldNames(Driver.For(kind));
        return ForeignFieldGiven(out error, fields.Where(field => !taken.Contains(field.Field)).ToArray());
    }

    /// <summary>Takes a new device's default polling interval; null when taken or omitted, else the refusal.</summary>
    private static object? ApplyPollingInterval(Device target, int? pollingIntervalMs)
    {
        if (pollingIntervalMs is not { } interval)
            return null;
        if (!target.DriverInfo.SupportsPollingInterval)
            return Error($"{target.DriverInfo.DisplayName} devices are not polled at an interval.", "Omit pollingIntervalMs.");
        if (interval < 1)
            return Error($"pollingIntervalMs {interval} is not an interval.", "Pass a number of ms from 1, or omit it for 1000.");
        target.PollingIntervalMs = interval;
        return null;
    }

    /// <summary>Takes the credentials a call gave onto the device: one omitted is kept, a blank one is none, the user
    /// name is trimmed, a secret is kept as written.</summary>
    private static void ApplyCredentials(Device target, string? username, string? password, string? bearerToken)
    {
        if (username is not null)
            target.Username = NullIfBlank(username);
        if (password is not null)
            target.Password = password.Length == 0 ? null : password;
        if (bearerToken is not null)
            target.BearerToken = bearerToken.Length == 0 ? null : bearerToken;
    }
}
