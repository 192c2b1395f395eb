/*
 * Builds a health picture of the Connector once per second and exposes the latest one through
 * read-only properties. The picture covers the server state, each device's connection health, the
 * shared serial lines and the MQTT brokers. StartAsync starts a background loop on a periodic
 * timer that calls RefreshHealth, and StopAsync cancels that loop and waits for it to finish. Each
 * refresh builds a new HealthSnapshot and swaps it into a volatile field only when it differs by
 * value, raising Changed; Ticked fires on every scan. Serial line faults are logged once per
 * episode, using a set of line ids kept across scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Mqtt;
using Reporting;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator.Interfaces;
using ConnectionHealth = Lab.Desktop.Application.Presentation.Connector.ConnectionHealth;
using Device = Lab.Desktop.Domain.Components.Communication.Entities.Device;
using Tag = Lab.Desktop.Domain.Components.Communication.Entities.Tag;
using SerialLine = Lab.Desktop.Domain.Components.Communication.Entities.SerialLine;

#nullable enable

namespace Communication;

/// <summary>
/// Periodically works out whether the Connector is proven to be sending/receiving.
///
/// Without this, the status LED of every device stays the same <see cref="ConnectionHealth.Unknown"/>
/// colour from the moment the configuration is loaded until the first tag value
/// happens to arrive - which for a slow or sparse device just looks like the app is doing nothing.
/// </summary>
internal sealed class ConnectionHealthMonitor : IConnectionHealthService, IHealthMonitorClock
{
    /// <summary>
    /// Period of the PeriodicTimer in RunAsync; every tick re-reads and refreshes every enabled tag
    /// of every device, so a shorter value means more work per second.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    private readonly ICommunicationService m_communication;
    /// <summary>
    /// Used only to look up protocol drivers that expose shared transport health, for serial lines
    /// and MQTT brokers.
    /// </summary>
    private readonly ConnectorWorker m_worker;

    // Optional: the service also runs headless and in tests, where no UA host
    // exists. Without it the monitor simply can not see a rejected client.
    private readonly IOpcUaServerTrustService? m_equipmentTrust;
    /// <summary>
    /// Optional like m_equipmentTrust; consulted only for non-OPC UA devices whose driver kind
    /// TlsEquipmentEndpoint covers.
    /// </summary>
    private readonly ITlsEquipmentTrustService? m_tlsEquipmentTrust;

    /// <summary>
    /// Non-null when the service can say whether a device is reachable and when it was last seen.
    /// </summary>
    private readonly IDeviceHealth? m_devices;

    /// <summary>Null in tests and for third-party <see cref="ICommunicationService"/> implementations.</summary>
    private readonly ILinkStateReader? m_linkState;

    /// <summary>
    /// Both are non-null while the loop runs; StartAsync treats a non-null m_pump as already
    /// started, and StopAsync treats a null m_cancel as nothing to stop.
    /// </summary>
    private CancellationTokenSource? m_cancel;
    private Task? m_pump;
    /// <summary>
    /// Written by the pump thread and read by the properties from other threads; each property
    /// reads the reference once, but two property reads in a row may come from different scans.
    /// </summary>
    private volatile HealthSnapshot m_snapshot;

    /// <summary>
    /// Only touched from the thread that publishes. It exists so a SerialPortFailure is reported
    /// once per episode, not once per scan.
    /// </summary>
    private readonly HashSet<Guid> m_faultedSerialLines = [];
    /// <summary>
    /// Supplies the server state text stored in each snapshot.
    /// </summary>
    private readonly IStringLocalizer<ConnectorStrings> m_text;

    public ConnectionHealthMonitor(
        ICommunicationService communication,
        ConnectorWorker worker,
        IStringLocalizer<ConnectorStrings> text,
        IOpcUaServerTrustService? equipmentTrust = null,
        ITlsEquipmentTrustService? tlsEquipmentTrust = null)
    {
        m_communication = communication;
        m_worker = worker;
        m_text = text;
        m_equipmentTrust = equipmentTrust;
        m_tlsEquipmentTrust = tlsEquipmentTrust;
        // The optional capabilities come from casting the communication service, so they are null
        // whenever it does not implement those interfaces, and every use must tolerate null.
        m_devices = communication as IDeviceHealth;
        m_linkState = communication as ILinkStateReader;

        // Seeds a snapshot with empty lists and the stopped text, so the properties are usable
        // before the first scan completes.
        m_snapshot = new HealthSnapshot(
            ConnectionHealth.Unknown,
            m_text["ServerState_Stopped"],
            ConnectorHealthSummary.Of(Array.Empty<DeviceHealth>(), false),
            Array.Empty<DeviceHealth>(),
            Array.Empty<SerialLineHealth>(),
            Array.Empty<MqttBrokerHealth>());
    }

    public ConnectionHealth ServerHealth => m_snapshot.ServerHealth;
    public string ServerStateText => m_snapshot.ServerStateText;
    public IReadOnlyList<DeviceHealth> Devices => m_snapshot.Devices;
    public ConnectorHealthSummary Connector => m_snapshot.Connector;
    public IReadOnlyList<SerialLineHealth> SerialLines => m_snapshot.SerialLines;
    public IReadOnlyList<MqttBrokerHealth> MqttBrokers => m_snapshot.MqttBrokers;
    /// <summary>
    /// Raised only when a scan produces a snapshot that differs by value from the previous one.
    /// </summary>
    public event EventHandler? Changed;
    /// <inheritdoc />
    public event EventHandler? Ticked;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call while the loop is running does nothing; m_pump is cleared only by
        // StopAsync, so if the caller's token ends the loop, a restart needs StopAsync first.
        if (m_pump is not null)
            return Task.CompletedTask;

        // Linking the tokens lets either the caller's token or StopAsync end the loop.
        m_cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // CancellationToken.None makes Task.Run always start the delegate, leaving cancellation to
        // the loop; the method returns before the first scan has run.
        m_pump = Task.Run(() => RunAsync(m_cancel.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (m_cancel is null)
            return;

        // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which RunAsync
        // catches to end the loop.
        await m_cancel.CancelAsync();

        var pump = m_pump;
        m_pump = null;
        if (pump is not null)
        {
            // RunAsync already swallows cancellation, so this catch only covers a cancellation
            // that escapes it; other exceptions from the loop still propagate to the caller.
            try { await pump; }
            catch (OperationCanceledException) { }
        }

        // With both fields null again, a later StartAsync starts a fresh loop.
        m_cancel.Dispose();
        m_cancel = null;
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(Tick);
        try
        {
            // Scans once immediately, so the properties reflect real state without waiting a full
            // tick.
            RefreshHealth();
            // The timer is owned by this method and disposed on exit, so the loop only ends
            // through the cancellation exception.
            while (await timer.WaitForNextTickAsync(cancellation))
            {
                RefreshHealth();
            }
        }
        catch (OperationCanceledException)
        {
            // StopAsync.
        }
    }

    /// <summary>
    /// Rebuilds the whole snapshot in a fixed order (server, devices, serial lines, brokers) and
    /// then compares it. The connector summary is derived from the device list just built, so
    /// devices must come first.
    /// </summary>
    internal void RefreshHealth()
    {
        var (serverHealth, serverState) = SummariseServer();
        // Captured once, so every device and tag in this scan is judged against the same instant.
        var now = DateTimeOffset.UtcNow;

        var devices = new List<DeviceHealth>();
        foreach (var device in m_communication.Connector.Devices)
        {
            // The final flag is true only for an operationally enabled device that is still
            // awaiting configuration.
            devices.Add(new DeviceHealth(
                device.Id,
                device.Name,
                SummariseDevice(device, now),
                IdentityFingerprint(device),
                device.IsOperationallyEnabled && DeviceAwaitStatus.IsAwaitingConfiguration(device)));
        }

        var serialLines = SummariseSerialLines();
        // Must follow SummariseSerialLines, because fault episodes are keyed on the Offline health
        // it produces.
        ReportSerialLineFailures(serialLines);

        var mqttBrokers = SummariseMqttBrokers();

        var updated = new HealthSnapshot(
            serverHealth, serverState,
            ConnectorHealthSummary.Of(devices, m_communication.IsAvailable),
            devices, serialLines, mqttBrokers);

        // Uses the element-wise Equals of HealthSnapshot, so a scan that produces identical values
        // does not raise Changed. The field is swapped before the event, so handlers that read the
        // properties see the new values.
        if (!updated.Equals(m_snapshot))
        {
            m_snapshot = updated;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // Raised every scan, changed or not, because the thing an operator is staring at is the
        // age of the last reply and it has to keep counting.
        Ticked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns one of three outcomes: a stopped server is Disabled; a running and available server
    /// is Online; a running but unavailable server is Partial with the starting text.
    /// </summary>
    private (ConnectionHealth Health, string StateText) SummariseServer()
    {
        if (!m_communication.IsServerRunning)
        {
            return (ConnectionHealth.Disabled, m_text["ServerState_Stopped"]);
        }

        var (health, key) = m_communication.IsAvailable
            ? (ConnectionHealth.Online, "ServerState_Online")
            : (ConnectionHealth.Partial, "ServerState_Starting");

        return (health, m_text[key]);
    }

    /// <summary>
    /// The connection health of a device, from what its own driver has reported.
    /// </summary>
    private ConnectionHealth SummariseDevice(Device device, DateTimeOffset now)
    {
        // Checks run in order: disabled wins first, then the LoRaWAN concentrator path, then OPC
        // UA, then the plain tag rating.
        if (!device.IsOperationallyEnabled)
            return ConnectionHealth.Disabled;

        var enabledTags = device.Tags.Where(t => t.Enabled).ToList();

        if (IsLoRaWanServer(device))
        {
            // Concentrator tags are refreshed so their values stay current, but they play no part
            // in the rating.
            foreach (var tag in enabledTags)
                m_communication.RefreshTag(tag);
            return SummariseLoRaWanServer(device, now);
        }

        if (device.DriverKind == DriverKind.OpcUa)
        {
            // Even with no enabled tags, an OPC UA device still goes through the link-state check,
            // which can raise the Unknown tag rating to Online or leave it Offline.
            var tagHealth = enabledTags.Count == 0
                ? ConnectionHealth.Unknown
                : SummariseTags(device, enabledTags, now);
            return SummariseLinkedDevice(device, now, tagHealth);
        }

        if (enabledTags.Count == 0)
            return ConnectionHealth.Unknown;

        return SummariseTags(device, enabledTags, now);
    }

    /// <summary>
    /// Counts the readable enabled tags (standing), the fresh ones, and those excluded from
    /// judgement. Excluded tags are ones not answered yet after the last reply, or still awaiting
    /// first delivery. A reachable device has no lastReplyAt, so each of its tags is judged by
    /// IsCommunicating alone.
    /// </summary>
    private ConnectionHealth SummariseTags(
        Device device,
        List<Tag> enabledTags,
        DateTimeOffset now)
    {
        var reachable = m_devices?.IsReachable(device) ?? false;
        DateTimeOffset? lastReplyAt = reachable
            ? null
            : m_devices?.GetLastSeen(device);

        var fresh = 0;
        var standing = 0;
        var notAnsweredYet = 0;
        var waitingForFirstReceipt = 0;
        var connectsInbound = device.DriverInfo.EquipmentConnectsInbound;
        var waitingIsNotSilence = device.DriverInfo.WaitingIsNotSilence;

        foreach (var tag in enabledTags)
        {
            m_communication.RefreshTag(tag);

            // Write-only tags never produce readings, so they are not counted at all; a device
            // with only write-only tags reaches the standing == 0 branch.
            if (tag.AccessType == TagAccessType.WriteOnly)
                continue;

            standing++;

            // Only drivers flagged WaitingIsNotSilence exclude a tag that has not had its first
            // delivery yet.
            if (waitingIsNotSilence && m_communication.IsAwaitingFirstDelivery(tag))
            {
                waitingForFirstReceipt++;
                continue;
            }

            // Applies only when the device is not reachable and was last seen within this tag's
            // allowance. For example, with a 2000 ms polling interval, a reply 1 s ago is inside
            // the window.
            if (lastReplyAt is { } repliedAt && now - repliedAt <= SilenceAllowance(device, tag))
            {
                var snapshot = tag.Snapshot();
                if (snapshot.Communicating)
                {
                    fresh++;
                    continue;
                }

                // A tag whose last good value is newer than the last reply stays in standing but
                // is neither fresh nor excluded, so it pulls the rating toward Partial or Offline.
                if (snapshot.Reading.LastGoodApplicationTimestamp > repliedAt)
                    continue;

                notAnsweredYet++;
                continue;
            }

            // Outside the reply window, or with no last-seen time, the tag's own communicating
            // flag decides.
            if (tag.IsCommunicating())
                fresh++;
        }

        // Checked after the loop, so RefreshTag still runs for every enabled tag of a device
        // awaiting configuration.
        if (DeviceAwaitStatus.IsAwaitingConfiguration(device))
            return ConnectionHealth.Unknown;

        if (standing == 0)
        {
            var heardRecently = lastReplyAt is { } seenAt
                && enabledTags.Exists(t => now - seenAt <= SilenceAllowance(device, t));

            // IsDeviceConnected is three-valued: true means Online, null means Unknown, and false
            // means Offline unless some tag's allowance still covers the last reply.
            return m_communication.IsDeviceConnected(device) switch
            {
                true => ConnectionHealth.Online,
                false => heardRecently ? ConnectionHealth.Unknown : ConnectionHealth.Offline,
                null => ConnectionHealth.Unknown,
            };
        }

        // Equipment that connects inbound and is connected but has delivered nothing fresh is
        // rated Unknown rather than Offline.
        if (fresh == 0 && connectsInbound && m_communication.IsDeviceConnected(device) == true)
            return ConnectionHealth.Unknown;

        // Example: 5 standing, 1 not answered yet and 1 waiting gives 3 counted. Then 3 fresh is
        // Online, 0 fresh is Offline, and 2 fresh is Partial. Fresh tags are never also excluded,
        // so fresh cannot exceed counted.
        var counted = standing - notAnsweredYet - waitingForFirstReceipt;
        if (counted == 0)
            return ConnectionHealth.Unknown;

        if (fresh == counted)
            return ConnectionHealth.Online;

        if (fresh <= 0)
            return ConnectionHealth.Offline;

        return ConnectionHealth.Partial;
    }

    /// <summary>
    /// Rated by link state and reachability only. A last sighting within Tag.ReadingSilenceMargin
    /// gives Unknown; anything older, or no health services at all, gives Offline.
    /// </summary>
    private ConnectionHealth SummariseLoRaWanServer(Device device, DateTimeOffset now)
    {
        if (DeviceAwaitStatus.IsAwaitingConfiguration(device))
            return ConnectionHealth.Unknown;

        if (m_linkState?.GetLinkState(device) == true || (m_devices?.IsReachable(device) ?? false))
            return ConnectionHealth.Online;

        var lastSeen = m_devices?.GetLastSeen(device);
        if (lastSeen is { } seenAt && now - seenAt <= Tag.ReadingSilenceMargin)
            return ConnectionHealth.Unknown;

        return ConnectionHealth.Offline;
    }

    private ConnectionHealth SummariseLinkedDevice(Device device, DateTimeOffset now, ConnectionHealth tagHealth)
    {
        // A reachable device is rated by its tags.
        if (m_devices?.IsReachable(device) ?? false)
            return tagHealth;

        // When the link is up, only a Partial tag rating survives; Unknown and Offline tag ratings
        // are raised to Online.
        if (m_linkState?.GetLinkState(device) == true)
        {
            return tagHealth == ConnectionHealth.Partial
                ? ConnectionHealth.Partial
                : ConnectionHealth.Online;
        }

        // Same fallback as the LoRaWAN path: recently seen means Unknown, otherwise Offline.
        var lastSeen = m_devices?.GetLastSeen(device);
        if (lastSeen is { } seenAt && now - seenAt <= Tag.ReadingSilenceMargin)
            return ConnectionHealth.Unknown;

        return ConnectionHealth.Offline;
    }

    /// <summary>
    /// Both conditions are required: a LoRaWAN device whose resource path has any other role is
    /// rated by its tags.
    /// </summary>
    private static bool IsLoRaWanServer(Device device) =>
        device.DriverKind == DriverKind.LoRaWan
        && LoRaWanEndpoint.ParseRole(device.ResourcePath) == LoRaWanRole.Concentrator;

    /// <summary>
    /// Polling interval plus the margin; a negative interval is clamped to 0, so the allowance is
    /// never shorter than Tag.ReadingSilenceMargin.
    /// </summary>
    private static TimeSpan SilenceAllowance(Device device, Tag tag)
        => TimeSpan.FromMilliseconds((long)Math.Max(0, device.EffectivePollingMs(tag))) + Tag.ReadingSilenceMargin;

    /// <summary>
    /// Returns the fingerprint of a pending trust entry for the device's endpoint, or null when the
    /// device awaits configuration, no trust service applies, no entry is pending, or the lookup
    /// throws.
    /// </summary>
    private string? IdentityFingerprint(Device device)
    {
        if (DeviceAwaitStatus.IsAwaitingConfiguration(device))
            return null;

        try
        {
            if (device.DriverKind == DriverKind.OpcUa)
                return m_equipmentTrust?.PendingForEndpoint(device.BaseUri)?.Fingerprint;

            if (m_tlsEquipmentTrust != null
                && TlsEquipmentEndpoint.Covers(device.DriverKind)
                && TlsEquipmentEndpoint.OfDevice(device) is { } endpoint)
                return m_tlsEquipmentTrust.PendingForEndpoint(device.DriverKind, endpoint)?.Fingerprint;

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collects transport snapshots from every driver that serves serial lines, keeping the first
    /// one per line id. It then rates each distinct line referenced by a device, sorted by name
    /// ignoring case.
    /// </summary>
    private IReadOnlyList<SerialLineHealth> SummariseSerialLines()
    {
        var snapshotsById = Driver.All
            .Where(driver => SerialLine.Serves(driver.Kind))
            .Select(driver => m_worker.FindProtocolDriver(driver.Scheme)?.Item1 as ISharedTransportHealthProvider)
            .SelectMany(provider => provider?.GetSharedTransportHealth() ?? Array.Empty<SharedTransportHealthSnapshot>())
            .GroupBy(snapshot => snapshot.Id)
            .ToDictionary(group => group.Key, group => group.First());

        return m_communication.Connector.Devices
            .Where(d => d.UsesSerialLine && d.SerialLine is not null)
            .Select(d => d.SerialLine!)
            .GroupBy(line => line.Id)
            .Select(group => group.First())
            .OrderBy(line => line.Name, StringComparer.OrdinalIgnoreCase)
            .Select(line => SummariseSerialLine(line, snapshotsById))
            .ToArray();
    }

    private SerialLineHealth SummariseSerialLine(
        SerialLine line,
        IReadOnlyDictionary<Guid, SharedTransportHealthSnapshot> snapshotsById)
    {
        // Checks run in order: disabled line, line with no enabled device using it, no transport
        // snapshot yet (Connecting), then the snapshot state.
        if (!line.Enabled)
            return new SerialLineHealth(line.Id, ConnectionHealth.Disabled, SerialLineState.Off, null);

        if (!m_communication.Connector.Devices.Any(d => d.UsesSerialLine && d.SerialLineId == line.Id && d.Enabled))
            return new SerialLineHealth(line.Id, ConnectionHealth.Unknown, SerialLineState.Idle, null);

        if (!snapshotsById.TryGetValue(line.Id, out var snapshot))
            return new SerialLineHealth(line.Id, ConnectionHealth.Partial, SerialLineState.Connecting, null);

        return snapshot.State switch
        {
            SharedTransportHealthState.Online =>
                new SerialLineHealth(line.Id, ConnectionHealth.Online, SerialLineState.Online, null),
            SharedTransportHealthState.Faulted =>
                new SerialLineHealth(line.Id, ConnectionHealth.Offline, SerialLineState.PortFailure, snapshot.Diagnostic),
            _ => new SerialLineHealth(line.Id, ConnectionHealth.Partial, SerialLineState.Connecting, null),
        };
    }

    /// <summary>
    /// An episode opens on the first Offline scan and logs one warning. Online closes it with a
    /// recovery message, while Unknown or Disabled closes it silently. Partial leaves it unchanged,
    /// so Offline, Connecting, Offline logs only once.
    /// </summary>
    private void ReportSerialLineFailures(IReadOnlyList<SerialLineHealth> serialLines)
    {
        // A line that has left the configuration can no longer fault.
        m_faultedSerialLines.RemoveWhere(id => !serialLines.Any(l => l.Id == id));

        foreach (var line in serialLines)
        {
            if (line.Health == ConnectionHealth.Offline)
            {
                if (m_faultedSerialLines.Add(line.Id))
                {
                    // The line may no longer be resolvable from the devices, hence the fallbacks
                    // to the raw id and placeholder texts.
                    var config = ResolveSerialLine(line.Id);
                    AppLog.For(LogSource.Connector).Warning(
                        "Serial line '{Line}' of {Driver} on {SerialPort} has a physical transport failure.",
                        config?.Name ?? line.Id.ToString("N"), DescribeDriver(config),
                        config?.NormalizedSerialPort ?? "unknown port");
                }
            }
            else if (line.Health == ConnectionHealth.Online)
            {
                if (m_faultedSerialLines.Remove(line.Id))
                {
                    var config = ResolveSerialLine(line.Id);
                    AppLog.For(LogSource.Connector).Information(
                        "Serial line '{Line}' of {Driver} on {SerialPort} recovered its physical transport.",
                        config?.Name ?? line.Id.ToString("N"), DescribeDriver(config),
                        config?.NormalizedSerialPort ?? "unknown port");
                }
            }
            else if (line.Health is ConnectionHealth.Unknown or ConnectionHealth.Disabled)
            {
                // Re-configuring is the one sanctioned way out of a fault, so the episode closes
                // rather than staying silenced.
                m_faultedSerialLines.Remove(line.Id);
            }
        }
    }

    /// <summary>
    /// Configured brokers come first in name order, followed by any brokers the MQTT driver still
    /// reports but no device references, ordered by id.
    /// </summary>
    private IReadOnlyList<MqttBrokerHealth> SummariseMqttBrokers()
    {
        var brokers = m_communication.Connector.Devices
            .Where(d => d.DriverKind == DriverKind.Mqtt && d.MqttBroker is not null)
            .Select(d => d.MqttBroker!)
            .GroupBy(broker => broker.Id)
            .Select(group => group.First())
            .OrderBy(broker => broker.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var provider = m_worker.FindProtocolDriver(Driver.For(DriverKind.Mqtt).Scheme)?.Item1 as ISharedTransportHealthProvider;
        var snapshotsById = provider?.GetSharedTransportHealth().ToDictionary(snapshot => snapshot.Id)
                            ?? new Dictionary<Guid, SharedTransportHealthSnapshot>();

        // Nothing is configured and the driver reports nothing, so the list is empty.
        if (brokers.Length == 0 && snapshotsById.Count == 0)
            return Array.Empty<MqttBrokerHealth>();

        var activeBrokerIds = brokers.Select(broker => broker.Id).ToHashSet();

        return
        [
            .. brokers.Select(broker => SummariseMqttBroker(broker, snapshotsById)),
            .. snapshotsById.Values
                .Where(snapshot => !activeBrokerIds.Contains(snapshot.Id))
                .OrderBy(snapshot => snapshot.Id)
                .Select(SummariseBrokerSnapshot),
        ];
    }

    /// <summary>
    /// Checks run in order: disabled, unused with no snapshot (Idle), snapshot present (its state,
    /// even when unused), otherwise Connecting.
    /// </summary>
    private MqttBrokerHealth SummariseMqttBroker(
        MqttBroker broker,
        IReadOnlyDictionary<Guid, SharedTransportHealthSnapshot> snapshotsById)
    {
        if (!broker.Enabled)
            return new MqttBrokerHealth(broker.Id, ConnectionHealth.Disabled, MqttBrokerState.Off, null);

        var inUse = m_communication.Connector.Devices
            .Any(d => d.DriverKind == DriverKind.Mqtt && d.MqttBrokerId == broker.Id && d.Enabled);

        snapshotsById.TryGetValue(broker.Id, out var snapshot);

        if (!inUse && snapshot is null)
            return new MqttBrokerHealth(broker.Id, ConnectionHealth.Unknown, MqttBrokerState.Idle, null);

        if (snapshot is not null)
            return SummariseBrokerSnapshot(snapshot);

        return new MqttBrokerHealth(broker.Id, ConnectionHealth.Partial, MqttBrokerState.Connecting, null);
    }

    /// <summary>
    /// Any transport state other than Online or Faulted is shown as Connecting; only Faulted
    /// carries the diagnostic text.
    /// </summary>
    private static MqttBrokerHealth SummariseBrokerSnapshot(SharedTransportHealthSnapshot snapshot)
        => snapshot.State switch
        {
            SharedTransportHealthState.Online =>
                new MqttBrokerHealth(snapshot.Id, ConnectionHealth.Online, MqttBrokerState.Online, null),
            SharedTransportHealthState.Faulted =>
                new MqttBrokerHealth(snapshot.Id, ConnectionHealth.Offline, MqttBrokerState.Unreachable, snapshot.Diagnostic),
            _ => new MqttBrokerHealth(snapshot.Id, ConnectionHealth.Partial, MqttBrokerState.Connecting, null),
        };

    /// <summary>
    /// Text used in the serial line log messages when the line cannot be resolved.
    /// </summary>
    private static string DescribeDriver(SerialLine? line)
        => line is not null ? Driver.For(line.DriverKind).DisplayName : "an unknown driver";

    /// <summary>The configured line whose resource is this shared transport endpoint.</summary>
    private SerialLine? ResolveSerialLine(Guid id) => m_communication.Connector.Devices
        .Where(d => d.UsesSerialLine)
        .Select(d => d.SerialLine)
        .FirstOrDefault(line => line is not null && line.Id == id);

    /// <summary>
    /// Value equality compares the lists element by element with SequenceEqual, so a rescan that
    /// builds new lists with equal contents counts as unchanged.
    /// </summary>
    private sealed record HealthSnapshot(
        ConnectionHealth ServerHealth,
        string ServerStateText,
        ConnectorHealthSummary Connector,
        IReadOnlyList<DeviceHealth> Devices,
        IReadOnlyList<SerialLineHealth> SerialLines,
        IReadOnlyList<MqttBrokerHealth> MqttBrokers)
    {
        public bool Equals(HealthSnapshot? other) =>
            other is not null
            && ServerHealth == other.ServerHealth
            && ServerStateText == other.ServerStateText
            && Connector == other.Connector
            && Devices.SequenceEqual(other.Devices)
            && SerialLines.SequenceEqual(other.SerialLines)
            && MqttBrokers.SequenceEqual(other.MqttBrokers);

        /// <summary>
        /// Hashes only the list counts, which stays consistent with Equals because equal snapshots
        /// always have equal counts.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(ServerHealth, ServerStateText, Devices.Count, SerialLines.Count, MqttBrokers.Count);
    }
}
