/*
 * Declares the station's own MQTT broker as a loadable service. Its settings, status, failure text
 * and connected clients are exposed as properties and changed through async setters, including the
 * sign-in mode and credentials. Each change is announced by Changed.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>The station's own MQTT broker: its configuration, its state and the clients connected to it.</summary>
public interface IStationBrokerService
{
    /// <summary>
    /// Carries no details, so a listener reads the properties again to learn what changed.
    /// </summary>
    event EventHandler Changed;

    bool IsLoaded { get; }

    StationBroker Configuration { get; }

    StationBrokerStatus Status { get; }

    string Failure { get; }

    IReadOnlyList<StationBrokerClient> Clients { get; }

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    Task SetPortAsync(int port, CancellationToken cancellationToken = default);

    Task DeclarePortAsync(int port, CancellationToken cancellationToken = default);

    Task SetSignInAsync(StationBrokerAuthMode? mode, string username, string password, CancellationToken cancellationToken = default);
}
