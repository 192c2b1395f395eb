using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>What a serial line opens its port with, and the line it is.</summary>
internal sealed record GenericSerialLineSettings(
    Guid LineId,
    string SerialPort,
    int BaudRate,
    SerialLineFormat SerialFormat)
{
    public static GenericSerialLineSettings FromEndpoint(GenericEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return new GenericSerialLineSettings(endpoint.LineId, endpoint.SerialPort, endpoint.BaudRate, endpoint.SerialFormat);
    }

    /// <summary>Port names compare case-insensitively, so a change of letter case does not force a new line.</summary>
    public bool HasSamePhysicalConfiguration(GenericSerialLineSettings other) =>
        other is not null
        && LineId == other.LineId
        && string.Equals(SerialPort, other.SerialPort, StringComparison.OrdinalIgnoreCase)
        && BaudRate == other.BaudRate
        && SerialFormat == other.SerialFormat;
}
