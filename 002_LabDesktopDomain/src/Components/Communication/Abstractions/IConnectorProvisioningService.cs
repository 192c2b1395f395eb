using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     Desktop-side device provisioning through the connector's control channel (<c>03</c> §B-2/§F) — the
///     device-configuration analogue of the <c>ISettings</c> abstraction. A failed write is surfaced by the editor as a
///     save error.
/// </summary>
public interface IConnectorProvisioningService
{
    /// <summary>
    ///     Raised when a write lands — one event per <see cref="Definitions.ConnectorProvisioningChange" />, bridged from
    ///     the connector's Connect-hub push; the Devices page refreshes from the matching call rather than treating the
    ///     echo as a fresh user action (<c>03 §B-2</c>).
    /// </summary>
    event EventHandler<ConnectorProvisioningChange>? Changed;

    /// <summary>Update an existing device or create a new one — true when created, false when updated.</summary>
    Task<bool> SaveDeviceAsync(Device device, CancellationToken cancellationToken = default);

    /// <summary>Delete a device with all its tags.</summary>
    Task DeleteDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    ///     Save a Modbus RTU serial line (<c>02 §4</c> stage C / OQ-29): update an existing line or create one — true when
    ///     created, false when updated. A transport edit (port, baud, …) cycles the live trunk owner; only the bus duplex
    ///     pair, the open-failure disable, and the §2 bounds block the save. The base default refuses, so an adapter that
    ///     predates the Modbus driver — Modbus exists only on the hosted provisioning — fails loudly rather than
    ///     ignoring the call; the hosted implementation overrides.
    /// </summary>
    Task<bool> SaveSerialLineAsync(SerialLine line, CancellationToken cancellationToken = default) =>
        Task.FromException<bool>(
            new NotSupportedException("This provisioning adapter does not support Modbus RTU serial lines."));

    /// <summary>
    ///     Remove a serial line, refusing while a device still references it unless <paramref name="cascadeDevices" />
    ///     (unlink → close the port → remove). The base default refuses (see <see cref="SaveSerialLineAsync" />).
    /// </summary>
    Task DeleteSerialLineAsync(Guid lineId, bool cascadeDevices, CancellationToken cancellationToken = default) =>
        Task.FromException(
            new NotSupportedException("This provisioning adapter does not support Modbus RTU serial lines."));

    /// <summary>
    ///     Save a Matter network (<c>08 §3.3</c> — no v1 device editor; created disabled). Create-upsert by id with an
    ///     empty-name / blank-fabric-root 400 guard; the hosted implementation persists (the field set is frozen in
    ///     <c>08a §11</c>). The base default refuses, so an adapter that predates Matter fails loudly rather than
    ///     ignoring the call.
    /// </summary>
    Task<bool> SaveMatterNetworkAsync(MatterNetwork network, CancellationToken cancellationToken = default) =>
        Task.FromException<bool>(
            new NotSupportedException("This provisioning adapter does not support Matter networks."));

    /// <summary>
    ///     Remove a Matter network — no "device present → 400" gate (<c>08 §3.3</c>: the device is in Cluster.Matter);
    ///     an already-gone id is idempotent success. The hosted implementation is the hardware-teardown-by-construction
    ///     owner (<c>08a §10.5(5)</c>: its backing <c>MatterPairingSlot</c> stops and unpairs for a mechanical
    ///     certificate). The base default refuses (see <see cref="SaveMatterNetworkAsync" />).
    /// </summary>
    Task DeleteMatterNetworkAsync(Guid networkId, CancellationToken cancellationToken = default) =>
        Task.FromException(
            new NotSupportedException("This provisioning adapter does not support Matter networks."));

    /// <summary>
    ///     Save an MQTT broker (<c>09a §1.5(5)</c>): update an existing broker or create one — true when created, false
    ///     when updated. A disabled broker cycles its owner like a re-enable (planner outcome D) so a connection already
    ///     open follows the flag; a brokerConfig edit or a points-set change re-handshakes through the supervisor. The
    ///     base default refuses, so an adapter that predates the MQTT driver — MQTT exists only on the hosted
    ///     provisioning — fails loudly rather than ignoring the call; the hosted implementation overrides.
    /// </summary>
    Task<bool> SaveMqttBrokerAsync(MqttBroker broker, CancellationToken cancellationToken = default) =>
        Task.FromException<bool>(
            new NotSupportedException("This provisioning adapter does not support MQTT brokers."));

    /// <summary>
    ///     Remove a broker, refusing while a device still references it unless <paramref name="cascadeDevices" /> — the
    ///     hosted implementation's compensating remove (a broker has no external mutable property, so the lesson-2 port-
    ///     close idiom does not port; eviction is the disconnect step, D4/§H21). The base default refuses (see
    ///     <see cref="SaveMqttBrokerAsync" />).
    /// </summary>
    Task DeleteMqttBrokerAsync(Guid brokerId, bool cascadeDevices, CancellationToken cancellationToken = default) =>
        Task.FromException(
            new NotSupportedException("This provisioning adapter does not support MQTT brokers."));
}
