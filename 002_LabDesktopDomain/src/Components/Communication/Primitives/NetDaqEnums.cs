namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What an input is measuring: volts, ohms, frequency, a resistance thermometer, a thermocouple, current, or a thermistor.</summary>
public enum NetDaqFunction
{
    /// <summary>
    /// VoltsDc is the default function.
    /// </summary>
    VoltsDc,
    VoltsAc,
    Ohms,
    Frequency,
    Rtd,
    Thermocouple,
    Current,
    Thermistor
}

/// <summary>
/// What kind of point a NetDAQ tag is.
/// </summary>
public enum NetDaqPointKind
{
    Analog,
    DigitalLine,
    Relay,
    Totalizer
}

/// <summary>The range an input's up-down arrows step through.</summary>
public enum NetDaqRange
{
    /// <summary>
    /// Auto is the default, so an unset range means automatic ranging.
    /// </summary>
    Auto,
    Millivolts90,
    Millivolts300,
    Volts3,
    Volts30,
    Volts50,
    Volts300,
    Ohms300,
    Kilohms3,
    Kilohms30,
    Kilohms300,
    Megohms3,
    Milliamps100,
    Loop4To20
}

/// <summary>
/// How fast a NetDAQ unit scans.
/// </summary>
public enum NetDaqScanSpeed
{
    Slow,
    Medium,
    Fast
}

/// <summary>Everything wrong with one NetDAQ point's form, with a reason for none.</summary>
public enum NetDaqTagFault
{
    /// <summary>
    /// None is the default, so an unset fault means the form is usable.
    /// </summary>
    None,
    AddressRequired,
    AddressInvalid,
    ChannelOutOfRange,
    LineOutOfRange,
    RelayOutOfRange,
    FourWireChannelOutOfRange,
    R0OutOfRange,
    ShuntOutOfRange,
    CoefficientOutOfRange,
    TypeNotOfPoint,
    AccessNotOfPoint
}

/// <summary>An analog input's thermocouple type.</summary>
public enum NetDaqThermocouple
{
    /// <summary>
    /// J is the default thermocouple type.
    /// </summary>
    J,
    K,
    E,
    T,
    R,
    S,
    B,
    C,
    N,
    L,
    U
}

/// <summary>How an input is wired: two wires, or four.</summary>
public enum NetDaqWiring
{
    /// <summary>
    /// TwoWire is the default wiring.
    /// </summary>
    TwoWire,
    FourWire
}
