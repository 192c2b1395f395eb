namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The condition of the OPC UA server: not serving — by choice or because its request did not take — listening on the port, coming up, or having stopped on its own.</summary>
public enum OpcUaServerStatus
{
    /// <summary>
    /// Off is the default, so a server never started reads as off.
    /// </summary>
    Off,
    Listening,
    Starting,
    Failed,
    RuntimeStopped
}
