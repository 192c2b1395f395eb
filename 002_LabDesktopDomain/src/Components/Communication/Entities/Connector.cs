using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// Holds the device layout of one connector and counts open transition windows, so other services
/// can wait until no transition is in progress.
/// </summary>
public sealed class Connector
{
    public string Name { get; init; } = "EdgeTranslate";
    public ConnectorState State { get; set; }

    // A transition window opens before any observable work and closes only
    // after terminal reporting has finished. Waiting on this is the approved
    // way for config-mutating services to receive a quiescence proof without
    // reaching into runner-owned sessions or asking the UI to coordinate.
    private readonly object _transitionGate = new();
    private int _openTransitions;
    private TaskCompletionSource? _settled;
    private IReadOnlyList<Device> _devices = Array.Empty<Device>();

    /// <summary>
    /// Readers get the list instance that was assigned, so replace the whole list to publish a
    /// change; editing the contents of the current list raises no event.
    /// </summary>
    public IReadOnlyList<Device> Devices
    {
        get => _devices;
        set
        {
            // ShapeChanged is raised only when the packet-affecting shape of
            // the assigned device list differs from the previous one.
            var changed = !SameShape(_devices, value);
            _devices = value;
            if (changed)
                ShapeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? ShapeChanged;

    public bool IsTransitioning
    {
        get
        {
            lock (_transitionGate) return _openTransitions > 0;
        }
    }

    // A monotonically increasing serial over transition WINDOWS - incremented
    // when one opens, never decremented when one closes. A reader that sampled
    // IsTransitioning, did work, and samples again cannot otherwise distinguish
    // "still false" from "one opened and a second window closed in between".
    // The second pass of such a snapshot must check this, not the flag.
    public long TransitionGeneration
    {
        get
        {
            lock (_transitionGate) return _transitionGeneration;
        }
    }

    private long _transitionGeneration;

    /// <summary>
    /// Every lease returned here must be disposed exactly once to close its window. Nested calls
    /// share a single settle task, created when the first window opens.
    /// </summary>
    public IDisposable BeginTransition()
    {
        lock (_transitionGate)
        {
            _openTransitions++;
            _transitionGeneration++;
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // TrySetResult on the thread that closes the last window.
            _settled ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        return new TransitionLease(this);
    }

    /// <summary>
    /// Completes at once when no window is open. Otherwise the task completes when the count next
    /// drops to zero, even if more windows open before then. Cancelling abandons only this wait.
    /// </summary>
    public Task WaitUntilSettledAsync(CancellationToken cancellationToken = default)
    {
        Task task;
        lock (_transitionGate)
        {
            if (_settled is null)
                return Task.CompletedTask;

            task = _settled.Task;
        }

        // Only a token that can actually be cancelled is wrapped in WaitAsync; otherwise the
        // shared task is returned as it is.
        return cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;
    }

    private void EndTransition()
    {
        TaskCompletionSource? settled = null;
        lock (_transitionGate)
        {
            // Guards against the count going negative if a close arrives with no window open.
            if (_openTransitions == 0) return;

            _openTransitions--;
            if (_openTransitions == 0)
            {
                // The source is taken and cleared under the lock, but completed outside it, so
                // continuations never run while the gate is held.
                settled = _settled;
                _settled = null;
            }
        }

        settled?.TrySetResult();
    }

    private sealed class TransitionLease(Connector connector) : IDisposable
    {
        private Connector? _connector = connector;

        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent and thread-safe: only the first call
        /// reaches EndTransition, so a double dispose cannot close a window that someone else
        /// opened.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _connector, null)?.EndTransition();
    }

    // Compares only the members of devices and tags that the packet path reads.
    private static bool SameShape(IReadOnlyList<Device> current, IReadOnlyList<Device> published)
    {
        // Order matters: the same devices in a different order count as a changed shape.
        if (current.Count != published.Count) return false;

        for (int i = 0; i < current.Count; i++)
            if (!SameDeviceShape(current[i], published[i])) return false;

        return true;
    }

    private static bool SameDeviceShape(Device current, Device published)
    {
        // IsOperationallyEnabled is included, so enabling or disabling a serial line or broker
        // also changes the shape once the list is reassigned.
        if (current.Id != published.Id || current.DriverKind != published.DriverKind
            || current.IsOperationallyEnabled != published.IsOperationallyEnabled
            || !string.Equals(current.Name, published.Name, StringComparison.Ordinal)
            || current.Tags.Count != published.Tags.Count)
            return false;

        using var ours = current.Tags.GetEnumerator();
        using var theirs = published.Tags.GetEnumerator();
        // The counts are already known to be equal, so both enumerators end together. Tags are
        // compared in enumeration order.
        while (ours.MoveNext() && theirs.MoveNext())
            if (!SameTagShape(ours.Current, theirs.Current)) return false;
        return true;
    }

    private static bool SameTagShape(Tag current, Tag published) =>
        current.Id == published.Id && current.Enabled == published.Enabled
        && current.AccessType == published.AccessType && current.OpcUaType == published.OpcUaType
        && string.Equals(current.Name, published.Name, StringComparison.Ordinal)
        && string.Equals(current.Alias, published.Alias, StringComparison.Ordinal)
        && string.Equals(current.GatewayKey, published.GatewayKey, StringComparison.Ordinal);
}
