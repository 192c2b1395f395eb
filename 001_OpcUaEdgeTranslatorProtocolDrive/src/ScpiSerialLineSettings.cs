/*
 * Holds the physical parameters that identify a serial line and decides whether two requests can
 * share the same line.
 */
using System;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed record ScpiSerialLineSettings(
    Guid LineId,
    string SerialPort,
    int BaudRate,
    SerialLineFormat SerialFormat)
{
    public static ScpiSerialLineSettings FromEndpoint(ScpiEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return new ScpiSerialLineSettings(
            endpoint.LineId,
            endpoint.SerialPort,
            endpoint.BaudRate,
            endpoint.SerialFormat);
    }

    /// <summary>
    /// Unlike record equality, port names match ignoring case, so COM3 and com3 count as the same
    /// port. A null argument gives false.
    /// </summary>
    public bool HasSamePhysicalConfiguration(ScpiSerialLineSettings other) =>
        other is not null
        && LineId == other.LineId
        && string.Equals(SerialPort, other.SerialPort, StringComparison.OrdinalIgnoreCase)
        && BaudRate == other.BaudRate
        && SerialFormat == other.SerialFormat;
}
