namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Which of the two protocols talks to the controller: FINS, or the one an NJ/NX speaks.</summary>
public enum OmronProtocol
{
    /// <summary>
    /// Fins is the default protocol.
    /// </summary>
    Fins,
    NjNx
}

/// <summary>How a FINS device reaches its controller: FINS over UDP or TCP, or a Host Link conversation on the device's own serial port.</summary>
public enum FinsTransport
{
    /// <summary>
    /// Udp is the default transport.
    /// </summary>
    Udp,
    Tcp,
    HostLink
}
