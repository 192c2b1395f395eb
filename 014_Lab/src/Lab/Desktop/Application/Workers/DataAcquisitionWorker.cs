using System.Collections.Concurrent;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Models;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Serilog;

namespace Lab.Desktop.Application.Workers;

/// <summary>
/// The production-data acquisition worker. While a requested session runs it captures a
/// snapshot of its ordered columns — variables and communication Tags — on the sampling
/// interval and durably appends each one to the session's store. Each session runs its own
/// loop, so a fault on one session's loop never reaches the others.
/// </summary>
public sealed partial class DataAcquisitionWorker
{
    /// <summary>
    /// Notified once per recorded acquisition pass, after the row is durably appended — from a
    /// background worker thread. The event exposes only the session identity and the stored
    /// row, never the live session's mutable surface.
    /// </summary>
    public event EventHandler<AcquisitionRecordedEventArgs>? AcquisitionRecorded;

    /// <summary>
    /// Raised when a running data loop ends for a cause — distinct from the operator's own Stop.
    /// </summary>
    public event EventHandler<SessionFaultedEventArgs>? SessionFaulted;

    /// <summary>
    /// Keyed by session identity; an entry exists from Start until StopAsync removes it, so a
    /// second Start for the same session fails while its loop still runs.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RunningSession> _running = new();

    /// <summary>The identities of the sessions whose acquisition loops are running.</summary>
    public IReadOnlyCollection<Guid> RunningSessionIds => _running.Keys.ToList();

    /// <summary>
    /// Whether the acquisition loop is running for the identified session.
    /// </summary>
    public bool IsRunning(Guid sessionId) => _running.ContainsKey(sessionId);

    /// <summary>
    /// Begins one acquisition. The first capture runs immediately, then one per
    /// <paramref name="interval"/>; every pass runs <paramref name="admit"/> for the window
    /// markers that commit together with its row, while a separate heartbeat loop stamps the
    /// session's liveness. Throws when the session is already running.
    /// </summary>
    public void Start(
        DaqSession session, IDaqAcquisitionStore store,
        IReadOnlyList<DaqColumn> columns, TimeSpan interval,
        Func<DaqSession, CancellationToken, Task> heartbeat,
        Func<DaqAcquisition, IReadOnlyCollection<RunCriterionWindowMarker>>? admit = null)
    {
        // The run is built before the add so a losing concurrent Start leaves no loop behind; its
        // unused token source is simply dropped.
        RunningSession run = new(session, store, heartbeat, admit);
        if (!_running.TryAdd(session.Id, run))
        {
            throw new InvalidOperationException($"Session '{session.Id}' is already running.");
        }

        // Loop is assigned after the entry is visible, so a StopAsync racing this line may find
        // Loop null and return without waiting, though the cancel still stops the loop.
        run.Loop = Task.Run(() => RunAsync(run, columns, interval, run.Cts.Token));
    }

    /// <summary>
    /// Captures one snapshot of the columns outside any running session and appends it to the
    /// store, together with the window markers <paramref name="admit"/> returns for it.
    /// </summary>
    public async Task<DaqAcquisition> SampleOnceAsync(
        IDaqAcquisitionStore store,
        IReadOnlyList<DaqColumn> columns,
        Func<DaqAcquisition, IReadOnlyCollection<RunCriterionWindowMarker>>? admit = null,
        CancellationToken cancellationToken = default)
    {
        // The instant is stamped before any column is read, so every value in the row is dated to
        // the start of the capture, not its end.
        DaqAcquisition acquisition = Capture(columns, _time.GetUtcNow());
        IReadOnlyCollection<RunCriterionWindowMarker> markers = admit is null
            ? Array.Empty<RunCriterionWindowMarker>()
            : admit(acquisition);
        await store.AppendAsync(acquisition, markers, cancellationToken);
        return acquisition;
    }

    /// <summary>
    /// Stops the acquisition of the session, waiting for its loop to finish.
    /// </summary>
    public async Task StopAsync(Guid sessionId)
    {
        // Removing first makes StopAsync idempotent: a second or concurrent call for the same
        // session finds nothing and returns at once.
        if (!_running.TryRemove(sessionId, out RunningSession? run))
        {
            return;
        }

        try
        {
            // Cancelling also ends the heartbeat loop, which shares this token, so the wait below
            // covers both loops.
            await run.Cts.CancelAsync();
            await AwaitLoopAsync(run);
        }
        finally
        {
            // Disposed only after the loop has drained, since the heartbeat loop may still call
            // CancelAsync on this source until then.
            run.Cts.Dispose();
        }
    }

    private static async Task AwaitLoopAsync(RunningSession run)
    {
        if (run.Loop is null)
        {
            return;
        }

        try
        {
            await run.Loop;
        }
        catch (OperationCanceledException)
        {
            // The stop itself cancelled the loop.
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Process).Error(ex,
                "Acquisition loop for run {Run} did not drain cleanly", run.Session.Name);
        }
    }

    // The loop ends when the session stops (operator request, shutdown, or the heartbeat
    // failing). A heartbeat failure or a faulted pass raises SessionFaulted with its cause; any
    // other cancellation is a normal stop and raises nothing.
    private async Task RunAsync(
        RunningSession run,
        IReadOnlyList<DaqColumn> columns,
        TimeSpan interval,
        CancellationToken cancellationToken)
    {
        // Started with no token so the task always runs its body and observes cancellation itself;
        // a pre-cancelled start would otherwise leave a cancelled task.
        Task heartbeatLoop = Task.Run(
            () => HeartbeatLoopAsync(run, cancellationToken),
            CancellationToken.None);

        try
        {
            RunFailureCause? cause;
            try
            {
                await SnapshotLoopAsync(run, columns, interval, cancellationToken);
                // A loop that returns normally may still have been ended by the heartbeat's
                // cancel, so the heartbeat flag decides the cause here too.
                cause = HeartbeatFault(run);
            }
            catch (OperationCanceledException)
            {
                // A heartbeat failure cancels the run and surfaces here — classify that as
                // failure, not as the operator's normal stop.
                cause = HeartbeatFault(run);
            }
            catch (Exception ex)
            {
                // The pass failed at the step run.Step names.
                cause = run.Step;
                // Step still holds Admission if the store append threw, or Model if the append
                // committed and something later failed.
                AppLog.For(LogSource.Process).Error(
                    ex, "Acquisition loop faulted for run {Run} ({Cause})", run.Session.Name, cause);
                // The faulted pass ends the session, so the heartbeat sharing this token ends too.
                await run.Cts.CancelAsync();
            }

            // Only a classified cause is reported; an operator stop leaves cause null and raises
            // nothing.
            if (cause is { } faultCause)
            {
                SessionFaulted?.Invoke(
                    this,
                    new SessionFaultedEventArgs(run.Session.Id, faultCause));
            }
        }
        finally
        {
            try
            {
                // The heartbeat is always awaited, even after a fault, so its failure is observed
                // and logged instead of going unobserved.
                await heartbeatLoop;
            }
            catch (OperationCanceledException)
            {
                // The heartbeat ends with the session; this cancellation is shutdown, not a fault.
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Error(ex,
                    "Run heartbeat for {Run} did not drain cleanly", run.Session.Name);
            }
        }
    }

    // The first capture runs immediately, then the TimeProvider-based timer paces every later
    // capture.
    private async Task SnapshotLoopAsync(
        RunningSession run,
        IReadOnlyList<DaqColumn> columns,
        TimeSpan interval,
        CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(interval, _time);

        while (!cancellationToken.IsCancellationRequested)
        {
            // A capture or admission exception escapes here and ends this session's loop as
            // faulted; no later pass is attempted.
            DaqAcquisition acquisition = Capture(columns, _time.GetUtcNow());
            // Admission runs at the head of every tick — the first included — and its markers
            // commit together with this same row.
            await AppendAsync(run, acquisition, cancellationToken);
            // Touched only after a successful append, so the session is marked alive only by rows
            // that were stored.
            run.Session.Touch();
            // Cancellation throws from the wait rather than returning false, so the normal exit
            // reaches RunAsync as OperationCanceledException.
            if (!await timer.WaitForNextTickAsync(cancellationToken))
            {
                break;
            }
        }
    }

    // A Tag column reads its communication point; a variable column reads the variable's
    // current value.
    private (object? Value, DaqValueQuality Quality) ReadColumn(DaqColumn column)
    {
        if (column.Tag is not null)
        {
            // Refreshed before the snapshot so the reading reflects the point now, not a value
            // left from the previous pass.
            _communication.RefreshTag(column.Tag);
            TagSnapshot snapshot = column.Tag.Snapshot();
            object? tagValue = ApplicationDataConverter.ConvertTagValue(snapshot, column.DataType);
            // A null conversion is treated like a bad reading, so a Good flag always carries a
            // non-null value.
            return !snapshot.Good || tagValue is null
                ? ((object?)null, DaqValueQuality.Unavailable)
                : (tagValue, DaqValueQuality.Good);
        }

        if (column.Variable is { } variable)
        {
            VariableSnapshot snapshot = variable.Snapshot();
            object? variableValue = ApplicationDataConverter.ConvertVariableValue(snapshot, column.DataType);
            return !snapshot.Good || variableValue is null
                ? ((object?)null, DaqValueQuality.Unavailable)
                : (variableValue, DaqValueQuality.Good);
        }

        // A column with neither a Tag nor a variable still yields a slot, keeping values aligned
        // with column order.
        return (null, DaqValueQuality.Unavailable);
    }

    /// <summary>
    /// Captures one snapshot of the session's columns, as of the stamped instant: one value and
    /// one likewise-ordered quality flag per column, ready to append as a
    /// <see cref="DaqAcquisition"/> row. A column whose Tag or variable cannot be resolved, or
    /// whose reading is not good, is recorded as absent — never as a stale or mismatched value
    /// under a good flag.
    /// </summary>
    private DaqAcquisition Capture(IReadOnlyList<DaqColumn> columns, DateTimeOffset timestamp)
    {
        // Values and qualities are filled in lockstep, so index i of both lists always describes
        // column i.
        List<object?> values = new(columns.Count);
        List<DaqValueQuality> qualities = new(columns.Count);
        foreach (DaqColumn column in columns)
        {
            (object? value, DaqValueQuality quality) = ReadColumn(column);
            values.Add(value);
            qualities.Add(quality);
        }

        return new DaqAcquisition { Timestamp = timestamp, Values = values, Qualities = qualities };
    }

    // The durable step: admission runs first, then the row commits together with its window
    // markers, then publication to session subscribers. Step names the cause reported should
    // the pass fail from that point on.
    private async Task AppendAsync(
        RunningSession run,
        DaqAcquisition acquisition,
        CancellationToken cancellationToken)
    {
        // The ordering is load-bearing — a run's committed row must not precede its window
        // markers, so admission always completes before the row commits.
        IReadOnlyCollection<RunCriterionWindowMarker> markers = run.Admit(acquisition);
        // Set after admission returns, so an admission failure reports whatever Step held before,
        // Model on every pass after the first.
        run.Step = RunFailureCause.Admission;
        await run.Store.AppendAsync(acquisition, markers, cancellationToken);
        // Past this point the row is committed; a failure here is reported as a model fault, not a
        // storage one.
        run.Step = RunFailureCause.Model;
        PublishAcquisitionRecorded(run.Session, acquisition);
    }

    // A loop ended by the heartbeat's own failure reports it; any other end reports nothing.
    private static RunFailureCause? HeartbeatFault(RunningSession run) =>
        run.HeartbeatFailed ? RunFailureCause.DatabaseWriteFailure : null;

    private void PublishAcquisitionRecorded(DaqSession session, DaqAcquisition acquisition)
    {
        // The invocation list is copied so a subscriber added or removed during dispatch does not
        // change this pass.
        Delegate[]? handlers = AcquisitionRecorded?.GetInvocationList();
        if (handlers is null)
        {
            return;
        }

        AcquisitionRecordedEventArgs args = new(session.Id, acquisition);
        foreach (Delegate handler in handlers)
        {
            try
            {
                ((EventHandler<AcquisitionRecordedEventArgs>)handler)(this, args);
            }
            catch (Exception ex)
            {
                // A subscriber's failure must neither skip later subscribers nor fail the pass,
                // whose row is already durably committed.
                AppLog.For(LogSource.Process).Warning(ex,
                    "Recorded-row subscriber failed for run {Run}; notifying the remaining subscribers", session.Name);
            }
        }
    }

    // The liveness stamp: awaits the delay first, then Touch runs before the injected
    // provider, so a failing provider still leaves the in-memory session current.
    private async Task HeartbeatLoopAsync(
        RunningSession run,
        CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes first, so the first heartbeat fires one interval after start,
                // not immediately.
                await Task.Delay(_heartbeatInterval, _time, cancellationToken);
                run.Session.Touch();
                await run.Heartbeat(run.Session, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The session stopped: the loop ends without ceremony.
        }
        catch (Exception ex)
        {
            // A failing provider stops the recording and the faulted end reports the failure
            // with its cause.
            AppLog.For(LogSource.Process).Error(ex,
                "Run heartbeat failed for {Run}; the recording is ending as failed", run.Session.Name);
            // The flag is set before cancelling, so the snapshot loop always sees it once its wait
            // observes the cancellation.
            run.HeartbeatFailed = true;
            await run.Cts.CancelAsync();
        }
    }
}
