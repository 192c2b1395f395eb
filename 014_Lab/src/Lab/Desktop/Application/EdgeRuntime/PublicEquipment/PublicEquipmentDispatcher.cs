using Microsoft.Extensions.Logging;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

/// <summary>
/// The single per-instance implementation of <see cref="IPublicEquipmentPort"/>.
///
/// It holds no server state and no reference to the runtime. It receives the
/// handler by registration — NOT by resolving it in the constructor, which
/// would close a cycle: the runtime consumes the port, and the port delegates
/// to the runtime.
///
/// While unbound, calls receive a defined refusal rather than a hanging result.
/// </summary>
public sealed class PublicEquipmentDispatcher : IPublicEquipmentPort
{
    // Read on the request path; written from the application lifecycle thread.
    private IPublicEquipmentHandler? _handler;

    internal void Bind(IPublicEquipmentHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The volatile write pairs with the volatile reads on the request path, so a request sees
        // either no handler or a fully published one.
        Volatile.Write(ref _handler, handler);
    }

    /// <summary>
    /// Takes the handler being stopped so the swap below can compare it with the one bound now.
    /// </summary>
    internal void Unbind(IPublicEquipmentHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Only the current handler may unbind itself; a stale stop must not
        // remove a newer instance's binding.
        Interlocked.CompareExchange(ref _handler, null, handler);
    }

    public Task<PublicTagWriteResult> WriteAsync(
        PublicTagWriteRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A cancelled request is answered with a status rather than an exception, before any
        // handler is reached.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(new PublicTagWriteResult(PublicTagWriteStatus.Cancelled));
        }

        // Read once into a local so an Unbind between the null check and the call cannot leave a
        // null reference.
        var handler = Volatile.Read(ref _handler);
        return handler is null
            ? Task.FromResult(new PublicTagWriteResult(PublicTagWriteStatus.ServiceUnavailable))
            : handler.WriteAsync(request, cancellationToken);
    }

    public Task<PublicTagWriteResult> WriteVariableAsync(
        PublicVariableWriteRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Same defined refusal as the entry above for a request that was cancelled.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(new PublicTagWriteResult(PublicTagWriteStatus.Cancelled));
        }

        // Same single read as in WriteAsync, for the same race with Unbind.
        var handler = Volatile.Read(ref _handler);
        return handler is null
            ? Task.FromResult(new PublicTagWriteResult(PublicTagWriteStatus.ServiceUnavailable))
            : handler.WriteVariableAsync(request, cancellationToken);
    }

    /// <remarks>
    /// While no handler is bound the call is refused here, the same way the write
    /// entries above are.
    /// </remarks>
    public Task<PublicCommandResult> CallAsync(
        PublicCommandRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(new PublicCommandResult(
                PublicCommandStatus.Cancelled,
                Cause: "the request ended before the command was issued"));
        }

        // Same single read as in WriteAsync; with no handler the cause text tells the client the
        // runtime is stopped.
        var handler = Volatile.Read(ref _handler);
        return handler is null
            ? Task.FromResult(new PublicCommandResult(
                PublicCommandStatus.ServiceUnavailable,
                Cause: "the Logic runtime is stopped"))
            : handler.CallAsync(request, cancellationToken);
    }
}
