/*
 * Holds the worker's constructor wiring and the per-session state its loops share. Each started
 * session gets one RunningSession that bundles its store, heartbeat callback, admission and
 * cancellation source, so the snapshot and heartbeat loops and StopAsync all act on the same
 * record.
 */
using System.Collections.Concurrent;
using Lab.Desktop.Application.Models;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Serilog;

namespace Lab.Desktop.Application.Workers;

public sealed partial class DataAcquisitionWorker
{
    /// <summary>
    /// Only the public constructor uses this; the internal one takes the heartbeat pace directly.
    /// </summary>
    private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(10);
    private readonly ICommunicationService _communication;
    private readonly TimeSpan _heartbeatInterval;
    private readonly TimeProvider _time;

    public DataAcquisitionWorker(
        ICommunicationService communication,
        TimeProvider? timeProvider = null)
        : this(communication, DefaultHeartbeatInterval, timeProvider)
    {
    }

    internal DataAcquisitionWorker(
        ICommunicationService communication,
        TimeSpan heartbeatInterval,
        TimeProvider? timeProvider = null)
    {
        _communication = communication;
        _heartbeatInterval = heartbeatInterval;
        // Falls back to the system clock; this one provider stamps each row and paces both the
        // snapshot timer and the heartbeat delay.
        _time = timeProvider ?? TimeProvider.System;
    }

    private sealed class RunningSession(
        DaqSession session, IDaqAcquisitionStore store,
        Func<DaqSession, CancellationToken, Task> heartbeat,
        Func<DaqAcquisition, IReadOnlyCollection<RunCriterionWindowMarker>>? admit)
    {
        public DaqSession Session { get; } = session;
        public IDaqAcquisitionStore Store { get; } = store;
        public Func<DaqSession, CancellationToken, Task> Heartbeat { get; } = heartbeat;
        // The pass's admission, returning the window markers that commit atomically with their
        // row. Absent, every row commits with no markers.
        public Func<DaqAcquisition, IReadOnlyCollection<RunCriterionWindowMarker>> Admit { get; } =
            admit ?? (_ => Array.Empty<RunCriterionWindowMarker>());
        /// <summary>
        /// StopAsync, a failed heartbeat and a faulted pass all cancel this source, ending both
        /// loops that share its token.
        /// </summary>
        public CancellationTokenSource Cts { get; } = new();
        /// <summary>
        /// Start assigns this only after registering the session, so StopAsync can find it null;
        /// AwaitLoopAsync then returns early.
        /// </summary>
        public Task? Loop { get; set; }
        // The cause reported should the pass in progress fail.
        public RunFailureCause Step { get; set; } = RunFailureCause.Model;
        // Set by the heartbeat loop when its provider failed and it cancelled the run.
        public volatile bool HeartbeatFailed;
    }
}
