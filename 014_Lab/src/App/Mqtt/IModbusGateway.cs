using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace App.Mqtt;

/// <summary>
/// Where the station's Modbus server reads and writes the values its register map serves: the
/// device tags, logic variables and alarms each register point names.
/// </summary>
internal interface IModbusGateway
{
    /// <summary>The current value of the point's source, or why it cannot be served.</summary>
    ModbusServedReading ReadServedValue(RegisterPoint point);

    /// <summary>Writes a client's value into the point's source through the logic write path.</summary>
    Task<LogicWriteOutcome> WriteAsync(RegisterPoint point, object value, string? actor, CancellationToken cancellationToken);
}
