/*
 * Plain value sets for DAQmx tags: the fault codes a tag's settings can carry, the analog terminal
 * configurations and the thermocouple types.
 */
namespace Lab.Desktop.Domain.Components.Communication.Primitives;

public enum DaqmxTagFault
{
    /// <summary>
    /// As the first member, None has the value zero, so it is the default of an unset
    /// DaqmxTagFault.
    /// </summary>
    None,
    ChannelRequired,
    ChannelOfAnotherDevice,
    AnalogInputChannelRequired,
    AnalogOutputChannelRequired,
    DigitalLineChannelRequired,
    CounterChannelRequired,
    RangeInvalid,
    ShuntResistanceInvalid,
    CjcTemperatureInvalid,
    InitialCountOutOfRange,
    CounterTerminalInvalid,
    TypeNotOfMeasurement,
    AccessNotOfMeasurement,
    CounterTerminalRequired
}

public enum DaqmxTerminalConfiguration
{
    Default,
    Differential,
    ReferencedSingleEnded,
    NonReferencedSingleEnded,
    PseudoDifferential
}

public enum DaqmxThermocoupleType
{
    J,
    K,
    N,
    R,
    S,
    T,
    B,
    E
}
