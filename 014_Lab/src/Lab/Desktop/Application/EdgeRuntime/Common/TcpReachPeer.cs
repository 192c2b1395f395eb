/*
 * Tells whether a TCP reach is aimed at a device or a broker.
 */
namespace Lab.Desktop.Application.EdgeRuntime.Common;

public enum TcpReachPeer
{
    Device = 0,
    Broker = 1,
}
