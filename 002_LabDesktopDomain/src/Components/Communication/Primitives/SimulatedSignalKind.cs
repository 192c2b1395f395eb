namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The shape a simulated tag's value follows, or that it tracks what its connection last wrote or counts at the board's clock.</summary>
public enum SimulatedSignalKind
{
    /// <summary>
    /// Sine is the default shape.
    /// </summary>
    Sine,
    Ramp,
    RandomWalk,
    Counter,
    ToggleBool,
    EnumString,
    Clock,
    RandomGuid,
    RandomBytes,
    SetpointHold,
    Pulse
}
