using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// The coded refusal vocabulary of a pure-logic write — names what the arm step found,
/// so a task-sequence ladder can branch instead of comparing prose.
/// </summary>
public enum LogicWriteStatus
{
    /// <summary>
    /// The write left this machine and met every guard.
    /// </summary>
    Written,

    /// <summary>
    /// The author switched the source off — no writes from this run.
    /// </summary>
    Refused,

    /// <summary>
    /// An external writer has claimed the route, or the substrate is a passive run-mode
    /// observer.
    /// </summary>
    RefusedByExternalWriterMode,

    /// <summary>
    /// The connection substrate has no writer for this route — the false of <c>CanWrite</c>.
    /// </summary>
    RefusedNoWriter,

    /// <summary>
    /// The connection is not yet Connected (no acting client).
    /// </summary>
    NotConnected,

    /// <summary>
    /// A declared response door blocks the write.
    /// </summary>
    RefusedByDoor,

    /// <summary>
    /// A live value has moved away since the source was planned.
    /// </summary>
    RefusedDrifted,

    /// <summary>
    /// The route is of a shape the pure-logic write path does not issue.
    /// </summary>
    Unsupported,

    /// <summary>
    /// The write was sent and the wait closed without the source acknowledging.
    /// </summary>
    TimedOut,

    // The values below are those of the enum's other copy (LogicWriteStatus.cs, kept out of the
    // build as a repeat), which the logic runtime reports.
    UnknownTag,

    NotWritable,

    TypeMismatch,

    SourceProtected,

    CommunicationUnavailable,

    RuntimeUnavailable,

    Cancelled,

    DeviceRefused,

    NoResponse,

    Superseded,

    /// <summary>
    /// The value cannot be written as it is: not finite, outside the point type's range, or not
    /// convertible to it.
    /// </summary>
    InvalidValue,

    /// <summary>
    /// The tag is not mapped to a live point yet, so nothing could be sent.
    /// </summary>
    NotMaterialized,

    /// <summary>
    /// The write did not go through, for a reason no other status names.
    /// </summary>
    Failed,

    /// <summary>
    /// The write was taken by triggered logic, which started on it; the logic, not the write,
    /// settles the value.
    /// </summary>
    TriggeredLogicStarted,

    /// <summary>
    /// The write was handed over as an operation the device carries out; the readback settles
    /// the shown state.
    /// </summary>
    OperationSubmitted,

    /// <summary>
    /// The write was sent and its effect awaits the point's semantics to be known.
    /// </summary>
    AwaitingSemantics,
}

/// <summary>
/// The result of one write.
/// </summary>
/// <param name="Status">The coded verdict — the seam a task-sequence ladder branches on.</param>
/// <param name="Reason">
/// Operator-facing prose for the row status line; null when the status speaks
/// for itself.
/// </param>
/// <param name="CodedRefusal">
/// The coded refusal when the source supplied one.
/// </param>
public readonly record struct LogicWriteOutcome(
    LogicWriteStatus Status,
    string? Reason = null,
    WriteRefusal? CodedRefusal = null)
{
    /// <summary>True exactly when the write was made.</summary>
    public bool Written => Status == LogicWriteStatus.Written;

    /// <summary>True when the arm step itself refused, before anything moved.</summary>
    public bool RefusedBeforeSending =>
        Status is LogicWriteStatus.Refused
            or LogicWriteStatus.RefusedByExternalWriterMode
            or LogicWriteStatus.RefusedNoWriter
            or LogicWriteStatus.NotConnected
            or LogicWriteStatus.RefusedByDoor
            or LogicWriteStatus.RefusedDrifted
            or LogicWriteStatus.Unsupported;

    /// <summary>The one shared success outcome.</summary>
    public static LogicWriteOutcome Success { get; } = new(LogicWriteStatus.Written);
}
