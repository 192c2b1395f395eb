using Admission;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.ThingDescriptions;

/// <summary>
/// Builds the WoT thing description of a communication device, per driver.
/// </summary>
public static class ThingDescriptionFactory
{
    /// <summary>
    /// Builds the thing description of the specified device.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <returns>The thing description document.</returns>
    public static ThingDescriptionDocument Create(Device device)
    {
        // Checked here because every builder below reads the device's tags and identity without
        // its own null check.
        ArgumentNullException.ThrowIfNull(device);

        // Modbus TCP and serial share one builder. Any driver kind without its own arm, including
        // values added later, falls through to the generic builder instead of throwing.
        return device.DriverKind switch
        {
            DriverKind.OpcUa => OpcUaThingBuilder.BuildOpcUaDocument(device),
            DriverKind.ModbusTcp or DriverKind.ModbusRtu =>
                ModbusThingBuilder.BuildModbusThingDescription(device),
            DriverKind.Siemens => S7ThingBuilder.BuildS7ThingDescription(device),
            DriverKind.Omron => EipVariantThingBuilder.BuildEipVariantThingDescription(device),
            DriverKind.LoRaWan => LoRaThingBuilder.BuildLoRaThingDescription(device),
            DriverKind.Ocpp => ChargePointThingBuilder.BuildChargePointThingDescription(device),
            DriverKind.Rockwell => EipThingBuilder.BuildEipThingDescription(device),
            _ => GenericThingBuilder.BuildGenericThingDescription(device)
        };
    }
}
