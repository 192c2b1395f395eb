/*
 * Helpers for driver calls. WaitedInVain classifies an exception chain as a timeout, and the
 * Complete overloads block the calling thread until a driver task finishes, rethrowing its
 * exception directly rather than wrapped in an AggregateException.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Opc.Ua;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    /// <summary>
    /// Waited and heard nothing: a timeout, or a transport error that reports a timeout.
    /// </summary>
    private static bool WaitedInVain(Exception exception)
    {
        // Walks the exception and its inner exceptions. For example, an InvalidOperationException
        // wrapping a TimeoutException counts, and so does an IOException whose message contains
        // "timed out" in any case.
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            if (current is TimeoutException or SocketException { SocketErrorCode: SocketError.TimedOut } ||
                current is IOException io && io.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // Driver calls are completed synchronously on the calling thread.
    private static void Complete(Task driverCall) =>
        driverCall.GetAwaiter().GetResult();

    private static T Complete<T>(Task<T> driverCall) =>
        driverCall.GetAwaiter().GetResult();

    /// <summary>
    /// A ValueTask that has already succeeded is read directly; otherwise it is converted to a Task
    /// once and waited on.
    /// </summary>
    private static T Complete<T>(ValueTask<T> driverCall) =>
        driverCall.IsCompletedSuccessfully
            ? driverCall.Result
            : driverCall.AsTask().GetAwaiter().GetResult();
}
