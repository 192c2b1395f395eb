namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How a write to equipment ended.</summary>
public enum EquipmentWriteStatus
{
    /// <summary>
    /// Delivered is the default member, so an unset status reads as a delivered write.
    /// </summary>
    Delivered,
    Refused,
    NoResponse,
    /// <summary>
    /// The write gave way to a later one before it went out.
    /// </summary>
    Superseded,
    Disconnected,
    UnknownTag,
    HostUnavailable,
    /// <summary>
    /// The write was not sent because its source is protected.
    /// </summary>
    SourceProtected
}

/// <summary>Which server equipment connects in to.</summary>
public enum InboundEquipmentServer
{
    Ocpp,
    LoRaWan
}

/// <summary>What equipment connecting in has been decided.</summary>
public enum InboundEquipmentTrustState
{
    /// <summary>
    /// Pending is the default, so equipment no one has decided on stays neither trusted nor
    /// blocked.
    /// </summary>
    Pending,
    Trusted,
    Blocked
}

/// <summary>What a piece of equipment's TLS certificate has been decided.</summary>
public enum TlsEquipmentTrustState
{
    /// <summary>
    /// Pending is the default, so a certificate no one has decided on is neither trusted nor
    /// blocked.
    /// </summary>
    Pending,
    Trusted,
    Blocked
}

/// <summary>Why a write to a point is not taken.</summary>
public enum PointWriteRefusal
{
    NoValueNamed,
    UnknownValue,
    ReportedOnly,
    NotWritableFromHmi
}

/// <summary>Why a write is refused.</summary>
public enum WriteRefusalReason
{
    /// <summary>
    /// Each reason names why a single write is refused; the write is not sent.
    /// </summary>
    ReadOnlyPoint,
    DeviceTakesNoWrites,
    AddressNotWritable,
    ValueNotAccepted,
    ValueOutOfRange,
    TextTooManyBytes,
    CommandOnTrueOnly,
    NotConnected,
    TargetMissing,
    ManyRows,
    AccessRefused,
    EquipmentCode,
    TextNeedsWString,
    /// <summary>
    /// The target's block access is optimized, so it cannot be reached as it is addressed.
    /// </summary>
    OptimizedBlockAccess
}
