namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
/// Judges whether a background fault is the harmless tail end of shutting an OPC UA
/// server down — which must not be written to the log — or a real fault that must stay.
/// </summary>
/// <remarks>
/// Only an <see cref="ObjectDisposedException"/> thrown from the OPC UA stack's request
/// queue is treated that way, and only when the stack trace of the fault says so, not
/// its message.
/// </remarks>
public static class UnobservedFaultNoise
{
    // The area of the OPC UA stack that responds to a client request.
    private const string RequestQueueArea = "Opc.Ua.ServerBase.RequestQueue";

    /// <summary>
    /// An <see cref="AggregateException"/> whose flattened tree holds any
    /// <see cref="ObjectDisposedException"/> thrown by the OPC UA stack's own
    /// request queue.
    /// </summary>
    public static bool IsOpcUaShutdownRace(AggregateException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Flatten unwraps nested aggregates, so a shutdown fault buried inside one is still found;
        // a single match is enough for the whole aggregate.
        return exception.Flatten().InnerExceptions.Any(static inner => IsOpcUaShutdownRace(inner, inner.StackTrace));
    }

    /// <summary>
    /// The judgement itself: a disposed-object fault whose stack trace passes through
    /// the request queue.
    /// </summary>
    public static bool IsOpcUaShutdownRace(Exception fault, string? stackTrace)
        => fault is ObjectDisposedException
            && stackTrace?.Contains(RequestQueueArea, StringComparison.Ordinal) == true;
}
