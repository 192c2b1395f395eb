namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Probes TCP ports for the network-backed drivers.
/// </summary>
public interface IServerPortProbe
{
    /// <summary>True when something is already listening on the local port.</summary>
    bool IsListening(int port);

    /// <summary>
    /// True when the port is free to be used.
    /// </summary>
    bool IsFree(int port);
}
