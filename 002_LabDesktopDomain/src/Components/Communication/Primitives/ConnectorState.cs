namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Whether a connector is running; Stopped is the default.</summary>
public enum ConnectorState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted
}
