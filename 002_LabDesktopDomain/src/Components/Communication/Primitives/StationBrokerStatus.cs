namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The condition of the dashboard: turned off, accepting station bridges on the port, refusing them because it is taken, or without it having come up at all and no longer listening for trying.</summary>
public enum StationBrokerStatus
{
    /// <summary>
    /// Off is the default, so a dashboard never started reads as off.
    /// </summary>
    Off,
    Listening,
    PortInUse,
    Failed,
    RuntimeStopped
}
