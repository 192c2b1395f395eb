namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How an NI-DAQmx tag reads or drives its channel.</summary>
public enum DaqmxMeasurement
{
    VoltageInput,
    CurrentInput,
    Thermocouple,
    DigitalInput,
    DigitalOutput,
    VoltageOutput,
    EdgeCount
}

/// <summary>Where a thermocouple's cold-junction temperature comes from.</summary>
public enum DaqmxCjcSource
{
    BuiltIn,
    ConstantValue
}

/// <summary>Where a current channel's shunt resistor sits; Default leaves it to the device.</summary>
public enum DaqmxShuntLocation
{
    Default,
    Internal,
    External
}

/// <summary>The edge an edge count is taken on.</summary>
public enum DaqmxEdge
{
    Rising,
    Falling
}

/// <summary>The direction a counter counts in.</summary>
public enum DaqmxCountDirection
{
    Up,
    Down
}

/// <summary>Why a typed NI-DAQmx device name cannot be kept; None means it can.</summary>
public enum DaqmxDeviceFault
{
    None,
    NameInvalid
}
