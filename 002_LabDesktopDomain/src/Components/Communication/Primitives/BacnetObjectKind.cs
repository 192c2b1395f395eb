namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// The BACnet object type a tag reads, numbered as the BACnet standard numbers them (a tag's
/// address writes the number).
/// </summary>
public enum BacnetObjectKind
{
    AnalogInput = 0,
    AnalogOutput = 1,
    AnalogValue = 2,
    BinaryInput = 3,
    BinaryOutput = 4,
    BinaryValue = 5,
    MultiStateInput = 13,
    MultiStateOutput = 14,
    MultiStateValue = 19
}
