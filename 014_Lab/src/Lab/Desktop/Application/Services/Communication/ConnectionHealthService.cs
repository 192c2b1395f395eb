using System.Threading;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// Source of each registered device's PLC <see cref="ConnectionHealth"/>. The
/// Devices view (and the Tray) render one chip per device from this. Lives in
/// Application so the UI (Presentation) needn't reference the Connector worker
/// directly — the device-connection chip belongs to the device, not to Edge.
/// </summary>
public interface IConnectionHealthService
{
    /// <summary>The Edge Server's own <see cref="ConnectionHealth"/> (its status
    /// chip) — its lifecycle / readiness, distinct from per-device connection
    /// health in <see cref="Devices"/>.</summary>
    ConnectionHealth ServerHealth { get; }

    /// <summary>The resolved localized text for <see cref="ServerHealth"/>, or
    /// <see langword="null"/> when it carries none.</summary>
    string? ServerStateText { get; }

    /// <summary>One entry per supervised communication device. Order is stable
    /// across calls so a view can keep row position.</summary>
    IReadOnlyList<DeviceHealth> Devices { get; }

    /// <summary>Raised after any device transitions its connection.</summary>
    event EventHandler? Changed;

    /// <summary>Start supervision for every registered device; returns
    /// immediately, the workers run in the background until
    /// <see cref="StopAsync"/>.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Signal every worker to wind down.</summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The device section's summary, derived from <see cref="Devices"/> on
    /// read (never stored).
    /// </summary>
    ConnectorHealthSummary Connector
        => ConnectorHealthSummary.Of(Devices, true);

    /// <summary>
    /// The serial lines this server opens for device assets; empty by default.
    /// </summary>
    IReadOnlyList<SerialLineHealth> SerialLines
        => Array.Empty<SerialLineHealth>();

    /// <summary>
    /// The configured MQTT brokers; empty by default.
    /// </summary>
    IReadOnlyList<MqttBrokerHealth> MqttBrokers
        => Array.Empty<MqttBrokerHealth>();
}

/// <summary>
/// One device's live connection health, as the Devices view renders it. Id is the
/// <see cref="Device"/> Guid; Name is its display name (empty if vacant / stale);
/// Health is its current <see cref="ConnectionHealth"/>. A device bound to inbound
/// equipment that has connected but not yet declared its device id also carries that
/// equipment's certificate fingerprint, and one that is listed but holds no address
/// carries <see cref="AwaitingAddress"/> — either tells the operator what to do next.
/// </summary>
public sealed record DeviceHealth(
    Guid Id,
    string Name,
    ConnectionHealth Health,
    string? AwaitingCertificateFingerprint = null,
    bool AwaitingAddress = false);
