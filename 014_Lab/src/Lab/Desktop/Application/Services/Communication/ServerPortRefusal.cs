using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// Names a failure to accept a port, apart from other causes. No other cause
/// is refused here, so the judgement cannot refuse something else on the
/// server.
/// </summary>
public static class ServerPortRefusal
{
    /// <summary>
    /// Why this port cannot be taken, or <c>null</c> when the failure is not one
    /// a port explains.
    /// Walks the whole failure chain rather than reading the head of it.
    /// </summary>
    public static ConnectorRefusalReason? Of(Exception? exception, bool someoneListens = false)
    {
        // Walks from the outer exception inward, so a socket error wrapped by a host or transport
        // exception is still found.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is SocketException socket)
            {
                switch (socket.SocketErrorCode)
                {
                    case SocketError.AccessDenied:
                        // Windows can report an exclusively held port as access denied. The
                        // caller's knowledge that something already listens turns that into "in
                        // use".
                        return someoneListens
                            ? ConnectorRefusalReason.ServerPortInUse
                            : ConnectorRefusalReason.ServerPortNotAllowed;
                    case SocketError.AddressAlreadyInUse:
                        return ConnectorRefusalReason.ServerPortInUse;
                }
            }

            // A failure inside one of several listeners surfaces as an aggregate
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    // Each inner exception is searched recursively with the same hint. The first
                    // one a port explains wins.
                    var found = Of(inner, someoneListens);
                    if (found.HasValue)
                    {
                        return found.Value;
                    }
                }
            }
        }

        // No socket error explained it, so the caller reports the failure by its own cause.
        return null;
    }
}
