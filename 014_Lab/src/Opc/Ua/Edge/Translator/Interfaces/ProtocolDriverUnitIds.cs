using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>The Modbus unit identifier a Thing Description's base address names, for the tags the driver creates.</summary>
public static class ProtocolDriverUnitIds
{
    /// <summary>
    /// The unit identifier of the device the description's base address names: the unit of a
    /// <c>modbus+tcp://</c> or <c>modbus+rtu://</c> address, parsed by its endpoint (an invalid unit
    /// id throws <see cref="ArgumentException"/>); 0 for a scheme that addresses no unit.
    /// </summary>
    public static byte ParseUnitId(this IProtocolDriver driver, ThingDescription thingDescription)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(thingDescription);
        string address = thingDescription.Base ?? string.Empty;
        return driver.Scheme switch
        {
            "modbus+tcp" => ModbusTcpEndpoint.Parse(address).UnitId,
            "modbus+rtu" => ModbusRtuEndpoint.Parse(address).UnitId,
            _ => 0,
        };
    }
}
