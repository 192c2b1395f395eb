using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Workers;

/// <summary>
/// Reads the metadata values of the runs the history index has not carried yet — every run
/// recorded before the index stored them, which until now were found by name only — out of
/// their finished files.
/// <para>
/// The idle half of index evolution: the schema reconciliation never reads a recording file,
/// so opening the station stays instant however long the old history is, and this catches
/// the carried values up afterwards. It runs once per application start, in the background
/// behind everything the operator can do first; the index is already usable for name
/// searching, so a run whose files are missing or unreadable keeps that capability and
/// simply stays marked as not yet carrying values.
/// </para>
/// </summary>
public sealed class HistoryIndexBackfillWorker : IDisposable
{
    // How long to wait before asking the station again when an engineering session has held
    // the station away from the fill, in case the station is handed over without the Changed
    // event that would normally restart the pass.
    internal static readonly TimeSpan StationRecheck = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopes;
    private readonly ConfigurationMutationGate _station;
    private readonly TimeProvider _time;

    public HistoryIndexBackfillWorker(
        IServiceScopeFactory scopes, ConfigurationMutationGate station,
        TimeProvider? timeProvider = null)
    {
        _scopes = scopes;
        _station = station;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Starts the backfill pass. Safe to call once at startup and nothing else; a repeated call
    /// does nothing, and a disposed worker never starts.
    /// </summary>
    public void Start()
    {
        // The lock makes the check and the assignment one step, so concurrent Start calls launch
        // at most one pass.
        lock (_lifecycle)
        {
            // A cancelled token means Dispose already ran; starting then would leave a pass nobody
            // stops.
            if (_pass is not null || _stopping.IsCancellationRequested)
            {
                return;
            }

            _pass = Task.Run(() => RunAsync(_stopping.Token));
        }
    }

    private readonly Lock _lifecycle = new();

    private Task? _pass;

    // Application shutdown while the pass reads a long backlog ends it through this token.
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// Completes when the pass has nothing left to run — immediately when <see cref="Start"/>
    /// has not been called — so a host's shutdown can wait the backfill out instead of
    /// abandoning it mid-pass.
    /// </summary>
    internal Task Completion
    {
        get { lock (_lifecycle) { return _pass ?? Task.CompletedTask; } }
    }

    /// <summary>
    /// Stops the pass; the remaining backlog is picked up on the next start. Idempotent.
    /// </summary>
    public void Dispose() => _stopping.Cancel();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<Guid> awaiting;
            // The scope is closed before the long per-run loop, so no database-bound service stays
            // open across the whole backlog.
            await using (AsyncServiceScope scope = _scopes.CreateAsyncScope())
            {
                IHistoryIndexMaintenance maintenance =
                    scope.ServiceProvider.GetRequiredService<IHistoryIndexMaintenance>();

                awaiting = await maintenance
                    .GetRunsAwaitingMetadataAsync(cancellationToken).ConfigureAwait(false);
            }

            // An empty backlog ends quietly, without logging.
            if (awaiting.Count == 0)
            {
                return;
            }

            AppLog.For(LogSource.Process).Information(
                "Reading the metadata values of {Count} runs recorded before the history index carried them",
                awaiting.Count);

            int filled = 0;
            int unreadable = 0;
            // Runs are filled one at a time, each taking the station separately, so an engineering
            // session can claim it between runs.
            foreach (Guid sessionId in awaiting)
            {
                RunMetadataIndexOutcome outcome =
                    await FillWhenTheStationAllowsAsync(sessionId, cancellationToken)
                        .ConfigureAwait(false);
                // Outcomes other than Filled and Unreadable are counted in neither total.
                if (outcome == RunMetadataIndexOutcome.Filled)
                {
                    filled++;
                }
                else if (outcome == RunMetadataIndexOutcome.Unreadable)
                {
                    unreadable++;
                }
            }

            if (unreadable > 0)
            {
                AppLog.For(LogSource.Process).Warning(
                    "{Unreadable} run files could not be read for their metadata values; those runs are found by name only until the history index is rebuilt",
                    unreadable);
            }

            AppLog.For(LogSource.Process).Information(
                "The history index carries the metadata values of every run: {Filled} read, {Unreadable} skipped",
                filled, unreadable);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Shutdown: the next start classifies whatever is left.
        }
        catch (Exception ex)
        {
            // Losing the pass loses nothing but the extra search capability; the next start
            // retries from the database.
            AppLog.For(LogSource.Process).Warning(
                ex, "The metadata values of the older runs could not all be read into the history index");
        }
    }

    /// <summary>
    /// Reads one run's file while holding the station, the same way every index write does,
    /// and waits out the moments the station is away instead of skipping the run.
    /// </summary>
    private async Task<RunMetadataIndexOutcome> FillWhenTheStationAllowsAsync(
        Guid sessionId, CancellationToken cancellationToken)
    {
        while (true)
        {
            // A fresh source per attempt; asynchronous continuations keep the event raiser from
            // running this pass inline.
            TaskCompletionSource changed =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnChanged(object? _, EventArgs __) => changed.TrySetResult();
            _station.Changed += OnChanged;
            try
            {
                // The subscription precedes the attempt so a release between the engineering
                // check and the wait below still wakes this pass up.
                try
                {
                    // A successful fill returns from inside the try, and the finally still
                    // unsubscribes the handler.
                    return await _station.RunSerializedAsync(
                        () => FillAsync(sessionId, cancellationToken), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (EngineeringLockedException)
                {
                    // An engineering session holds the station.
                }
                catch (StationReadOnlyException)
                {
                    // The station is read-only for now.
                }

                using CancellationTokenSource recheck =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Whichever comes first, a Changed event or the 30-second recheck, triggers
                // another attempt; neither outcome is inspected.
                await Task.WhenAny(changed.Task, Task.Delay(StationRecheck, _time, recheck.Token))
                    .ConfigureAwait(false);
                // Cancels the pending delay so its timer does not outlive this wait when Changed
                // won.
                await recheck.CancelAsync().ConfigureAwait(false);
                // Shutdown surfaces here as an exception that RunAsync recognises by its own
                // token.
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally
            {
                _station.Changed -= OnChanged;
            }
        }
    }

    private async Task<RunMetadataIndexOutcome> FillAsync(
        Guid sessionId, CancellationToken cancellationToken)
    {
        // A scope per run keeps each fill's services separate and released once that run is done.
        await using AsyncServiceScope scope = _scopes.CreateAsyncScope();
        IHistoryIndexMaintenance maintenance =
            scope.ServiceProvider.GetRequiredService<IHistoryIndexMaintenance>();
        return await maintenance.FillMetadataAsync(sessionId, cancellationToken)
            .ConfigureAwait(false);
    }
}
