using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
///     The client's live link to the connector (v2, <c>02 §3</c>): where <c>IServerHostedService</c> lets the connector
///     own the in-process lifecycle, the client owns an interface that talks to the connector's surface.
/// </summary>
/// <remarks>
///     <para>
///         The connector now carries the v1 <c>IServerHostedService</c> role end-to-end: device and command semantics
///         plus point reads and subscriptions arrive back through the shared device manager. What remains here is the
///         lifecycle — start/stop/restart, the online flag, the failure record, and the diagnostics — reported through the
///         connector host and the connector's monitor and trace observers. A station with no running host reports nothing.
///     </para>
///     <para>
///         Its parent implements it: the connector's hosting surface implements the public contract and the client's
///         supervising host adapts the per-station one around it (<c>02 §§3,5</c>). Client code consumes this interface.
///     </para>
/// </remarks>
public interface ICommunicationService
{
    /// <summary>
    ///     Whether the connector is running — the server's online flag (v1's <c>Server.IsRunning</c>, which its Monitor
    ///     page read as "server"). <c>false</c> while no connector is hosted. Members carry a <c>Server</c> suffix here
    ///     because the client assembly imports the connector's namespace wholesale, where the bare names would be
    ///     ambiguous against its <c>HostingState</c> vocabulary.
    /// </summary>
    bool IsServerRunning => IsRunning;

    /// <summary>The configured connector.</summary>
    Connector Connector { get; }

    /// <summary>
    ///     Whether the connector runs hosted in-process — <c>false</c> when the client talks to an external connector
    ///     process over the control channel (<c>02 §3</c>: when the client attaches to an external process the
    ///     start/stop/restart semantics change or disable). When <c>false</c> the service is an observer: the lifecycle
    ///     members below report the external process's state rather than driving it, and <see cref="StartAsync" />,
    ///     <see cref="StopAsync" />, <see cref="RestartAsync" />, and <see cref="ApplyConfigurationAsync" /> are no-ops.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Whether the connector is running.</summary>
    bool IsRunning { get; }

    /// <summary>
    ///     Why the connector stopped — the hosted surface's failure record (v1's <c>Server.StartFailure</c>), exposed so
    ///     the Monitor page can render the captured exception itself (<c>02 §5</c>); <see langword="null" /> while the
    ///     connector runs or after a clean stop.
    /// </summary>
    Exception? ServerStartFailure => null;

    /// <summary>When the connector last started, or <see langword="null" /> if it has never started.</summary>
    DateTimeOffset? StartedAt { get; }

    /// <summary>Start the connector, idempotently.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Stop the connector and release its resources, idempotently, bounded by a five-second timeout — on timeout the
    ///     connector is logged as force-stopped and this returns anyway.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>Stop any running instance, then start a new one — the one teardown path for server settings changes.</summary>
    Task RestartAsync(CancellationToken cancellationToken = default);

    /// <summary>Start the connector — the <c>Server</c>-suffixed name for <see cref="StartAsync" />.</summary>
    Task StartServerAsync(CancellationToken cancellationToken = default) => StartAsync(cancellationToken);

    /// <summary>Stop the connector — the <c>Server</c>-suffixed name for <see cref="StopAsync" />.</summary>
    Task StopServerAsync(CancellationToken cancellationToken = default) => StopAsync(cancellationToken);

    /// <summary>Restart the connector — the <c>Server</c>-suffixed name for <see cref="RestartAsync" />.</summary>
    Task RestartServerAsync(CancellationToken cancellationToken = default) => RestartAsync(cancellationToken);

    /// <summary>
    ///     Apply device changes made since the server started: run any deferred structure rebuild, then notify the shared
    ///     device manager to refresh — which reconnects each device whose configuration changed and leaves the rest
    ///     untouched. Equivalent to a full restart except that sessions on unchanged devices survive.
    /// </summary>
    Task ApplyConfigurationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Reopen the session of <paramref name="device" />. The default reports failure, since a station with no
    ///     running communication host has no session to reopen.
    /// </summary>
    Task<DeviceReconnectResult> ReconnectDeviceAsync(Device device, CancellationToken cancellationToken = default) =>
        Task.FromResult(DeviceReconnectResult.Failed(
            "This station has no running communication host, so there is no session to reopen."));

    /// <summary>Ask the device owning <paramref name="tag" /> to read it now, outside its timed poll cadence.</summary>
    /// <returns>
    ///     <see langword="true" /> when a read was dispatched (metadata-only re-read if the device is not connected);
    ///     <see langword="false" /> when the connector is not running, the device is unknown to it, or the software
    ///     connector is awaiting its first publish.
    /// </returns>
    bool RefreshTag(Tag tag);

    /// <summary>
    ///     The <paramref name="alias" />d tag's current entity from the device manager's running configuration — the
    ///     same entity instance the connector reads and updates, so a forced read refreshes both the value and the
    ///     properties together (their <c>Server.*</c> code contract preserved). Lookup is case-insensitive.
    /// </summary>
    Tag? ResolveTagByAlias(string alias);

    /// <summary>
    ///     The <paramref name="tagKey" />'s current entity from the device manager's running configuration — the entity
    ///     variables resolve against when a condition or command references the tag by its stable
    ///     <c>&lt;deviceId&gt;-&lt;registerId&gt;</c> key (v1 <c>Server.DeviceManager.ResolveTagKey</c>). The key parsed
    ///     to its tag id and resolved through the same running configuration as <see cref="ResolveTagById" />, so
    ///     <see cref="Tag.Value" /> is the value the connector last read. <see langword="null" /> when the tag is
    ///     unresolvable or the connector is <b>not running</b> — callers substitute nothing.
    /// </summary>
    Tag? ResolveTagByKey(string tagKey);

    /// <summary>The tag with id <paramref name="tagId" /> from the device manager's running configuration, or <see langword="null" />.</summary>
    Tag? ResolveTagById(Guid tagId)
    {
        // Guid.Empty is never a real tag id here, so it short-circuits to null instead of matching
        // an unsaved tag whose Id still holds its default value.
        if (tagId == Guid.Empty)
            return null;

        // This default walks the configured Connector's devices rather than a running device
        // manager, so it can resolve a tag even while the connector is stopped. The first device
        // whose tags contain the id wins; a tag id present on two devices yields whichever device
        // enumerates first, and a missing id yields null.
        return Connector.Devices
            .SelectMany(device => device.Tags)
            .FirstOrDefault(tag => tag.Id == tagId);
    }

    /// <summary>
    ///     Write <paramref name="value" /> to the tag resolved from <paramref name="tagKey" /> — the write half of
    ///     a condition's action — and, on success, reflect it through the running configuration's write echo so the
    ///     change immediately refreshes every subscriber. Returns <see langword="false" /> when the connector is not
    ///     running, which matches v1's unreachable no-op (<c>02 §2</c> THEN-half decision).
    /// </summary>
    bool TryWriteValue(string tagKey, object? value);

    /// <summary>
    ///     Write <paramref name="value" /> to the tag resolved from <paramref name="tagKey" /> — the typed path of a
    ///     device-editor command's record/field writes, with the same write-echo reflection and the same "not running is
    ///     a no-op returning <see langword="false" />" contract as <see cref="TryWriteValue"/>.
    /// </summary>
    bool TryWriteDeviceValue(string tagKey, object? value) => TryWriteValue(tagKey, value);

    /// <summary>The connector's reported connection to <paramref name="device" />; <see langword="null" /> when not running or the device is unrouted.</summary>
    bool? IsDeviceConnected(Device? device) => null;

    /// <summary>
    ///     Whether the software connector is awaiting its first publish for <paramref name="tag" /> — timestamp 0, no read
    ///     yet — so a value writer can show an honest "awaiting first publish" rather than a misleading read failure
    ///     (<c>02 §2</c> software-connector decision). The default reports <see langword="false" />.
    /// </summary>
    bool IsAwaitingFirstDelivery(Tag? tag) => false;

    /// <summary>The named clients connected to the running connector, refreshed while it runs (<c>02 §2</c>).</summary>
    IReadOnlyList<ClientSessionInfo> Sessions { get; }

    /// <summary>The log records captured while the connector runs — bounded at 5 000, oldest dropped (v1's session bounds).</summary>
    IReadOnlyList<Log> Logs { get; }

    /// <summary>Raised on the dispatcher as each log record is captured (v1 <c>SessionLogger.LogsUpdated</c>).</summary>
    event EventHandler<Log>? LogRecorded;

    /// <summary>
    ///     Empty the session log (v1 <c>SessionLogger.Clear</c>). Raises nothing; the Logs page clears itself like any
    ///     other manual refresh.
    /// </summary>
    void ClearLogs();
}
