/*
 * Outcomes of a logic write; Written is value 0, so an unset status reads as Written.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicWriteStatus
{
    Written,

    UnknownTag,

    NotWritable,

    TypeMismatch,

    SourceProtected,

    CommunicationUnavailable,

    RuntimeUnavailable,

    Cancelled,

    DeviceRefused,

    NoResponse,

    Superseded
}
