namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The registers a Modbus server serves a row from.</summary>
public enum ModbusRegisterEntity
{
    /// <summary>
    /// HoldingRegister is the default.
    /// </summary>
    HoldingRegister,
    InputRegister,
    Coil,
    DiscreteInput
}

/// <summary>Whether a gap among a row's served addresses is free, and why when it is not.</summary>
public enum ModbusServedGap
{
    /// <summary>
    /// None is the default, so an unset gap reads as free.
    /// </summary>
    None,
    NoSource,
    SourceRemoved,
    NoGoodValue,
    NotRepresentable
}

/// <summary>Why the Modbus server will not publish the registers it was given.</summary>
public enum ModbusServerRefusalReason
{
    /// <summary>
    /// Each reason keeps the server from publishing; ports held by the other listeners are refused
    /// by name.
    /// </summary>
    PortOutOfRange,
    PortIsWebServer,
    PortIsAgentAccess,
    PortIsOpcUaServer,
    PortIsMqttBroker,
    PortInUse,
    RegisterOutOfRange,
    TypeNotCarried,
    BitClassNeedsBoolean,
    LengthOutOfRange,
    PastAddressSpace,
    /// <summary>
    /// Two rows whose addresses overlap.
    /// </summary>
    Overlap,
    ClassReadOnly,
    SourceRequiredForWrites,
    SourceNotWritable,
    SourceHoldsText,
    AlarmReadOnly,
    RowGone
}

/// <summary>What a Modbus server is at the moment: not asked to serve, asked to and listening, asked to and refused because the port is taken, failed, or stopped for a reason the Runtime reported.</summary>
public enum ModbusServerStatus
{
    /// <summary>
    /// Off is the default, so a server never started reads as off.
    /// </summary>
    Off,
    Listening,
    PortInUse,
    Failed,
    RuntimeStopped
}

/// <summary>Whether a Modbus TCP exchange arrives on its own socket, or wrapped inside an outside controller's serial RTU stream.</summary>
public enum ModbusTcpFraming
{
    /// <summary>
    /// Mbap is the default framing.
    /// </summary>
    Mbap,
    Rtu
}

/// <summary>How a Modbus serial line frames its messages: RTU or ASCII.</summary>
public enum ModbusSerialMode
{
    /// <summary>
    /// Rtu is the default mode.
    /// </summary>
    Rtu,
    Ascii
}
