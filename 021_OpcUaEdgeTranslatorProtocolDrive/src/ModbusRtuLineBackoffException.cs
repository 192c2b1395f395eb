/*
 * IOException raised while a Modbus RTU line waits out its reconnect backoff; it carries the
 * line's id and the time a retry may happen.
 */
using System;
using System.IO;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class ModbusRtuLineBackoffException : IOException
{
    public ModbusRtuLineBackoffException(Guid lineId, DateTimeOffset retryAt)
        : base($"Modbus RTU line {lineId:N} is waiting until {retryAt:O} before reconnecting.")
    {
        LineId = lineId;
        RetryAt = retryAt;
    }

    public Guid LineId { get; }

    public DateTimeOffset RetryAt { get; }
}
