/*
 * Computes productivity figures for a unit from projection rows: outcome counts, yield,
 * reference-rate productivity, median cycle time and output per hour. It also holds the per-unit
 * snapshot cache updates, local-day and window arithmetic, and the mapping from run results to
 * productivity outcomes. Runners are built from a procedure context with callbacks owned by this
 * service. A background loop watches occurrences on units without a run and routes each transition
 * to the log and to UI notifications. The snapshot cache is guarded by snapshotLock, occurrence
 * judges by actionGates, and the polling start by cacheSync. Observers are notified outside those
 * locks.
 */
using Serilog.Context;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Repository;
using Admission;
using Cycling;

#pragma warning disable CA1416

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, System.IAsyncDisposable
{
    /// <summary>
    /// Builds one snapshot from the rows, which are read once into a list so every figure below
    /// sees the same set.
    /// </summary>
    private static ProductivityMetricsSnapshot ArchiveUnitsAsync(IEnumerable<ProductivityProjectionRow> rows)
    {
        var values = rows.ToList();
        var outcomes = CountOutcomes(values);
        var qualifiedTotal = outcomes.Ok + outcomes.Nok;
        // Yield is Ok over Ok plus Nok, as a percentage; e.g. 9 Ok and 1 Nok give 90. With neither
        // outcome present it is null rather than zero.
        var yield = qualifiedTotal > 0 ? outcomes.Ok * 100.0 / qualifiedTotal : (double?)null;
        var nonSafety = values.Where(x => x.Outcome is ProductivityOutcome.Ok or ProductivityOutcome.Nok).ToList();
        // A row with no duration adds nothing to the observed time but can still add reference
        // time in the sum below.
        var nonSafetyDuration = nonSafety.Sum(x => (x.Duration ?? TimeSpan.Zero).TotalMilliseconds);
        // Productivity is the time the output takes at the reference rate over the observed time,
        // for Ok and Nok rows only, as a percentage; e.g. 45 min at reference rate in 60 min
        // observed gives 75. Zero observed time
        // yields null instead of dividing by zero.
        var availability = nonSafetyDuration > 0
            ? nonSafety.Sum(x => ReferenceTime(x).TotalMilliseconds) * 100.0 / nonSafetyDuration
            : (double?)null;
        // Aborted and failed runs are left out of the cycle-time median so cut-short runs do
        // not pull it down; Invalid and Unknown runs still count.
        var durations = values
            .Where(x => x.Outcome is not ProductivityOutcome.Aborted and not ProductivityOutcome.Failed)
            .Select(x => x.Duration)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Order()
            .ToList();
        // Odd counts take the middle element; even counts average the two middle ones in ticks,
        // e.g. 10 s, 20 s, 30 s and 40 s give 25 s.
        var median = durations.Count == 0 ? (TimeSpan?)null : durations.Count % 2 == 1
            ? durations[durations.Count / 2]
            : TimeSpan.FromTicks((durations[durations.Count / 2 - 1].Ticks + durations[durations.Count / 2].Ticks) / 2);
        return new ProductivityMetricsSnapshot(availability, yield, median, outcomes);
    }
    /// <summary>
    /// The first count totals only Ok, Nok, Indeterminate and Unclassified, so Aborted and Failed
    /// appear separately and are kept out of that total.
    /// </summary>
    private static ProductivityOutcomeCounts CountOutcomes(IReadOnlyCollection<ProductivityProjectionRow> rows)
    {
        var ok = Count(ProductivityOutcome.Ok);
        var nok = Count(ProductivityOutcome.Nok);
        var invalid = Count(ProductivityOutcome.Indeterminate);
        var unknown = Count(ProductivityOutcome.Unclassified);
        return new ProductivityOutcomeCounts(ok + nok + invalid + unknown, ok, nok, invalid, unknown,
            Count(ProductivityOutcome.Aborted), Count(ProductivityOutcome.Failed));
        long Count(ProductivityOutcome outcome) => rows.LongCount(row => row.Outcome == outcome);
    }
    /// <summary>
    /// Both sums run over the same materialised list, so the quantity and the time come from the
    /// same rows; e.g. 30 units over 2 hours gives 15.
    /// </summary>
    private static double? CompleteSessions(IEnumerable<ProductivityProjectionRow> rows)
    {
        var values = rows.ToList();
        var total = values.Sum(DelegateCache.Instance.GetDurationHoursOrZero);
        // Output per hour of observed time; a zero or negative denominator returns null.
        return total <= 0 ? null : values.Sum(DelegateCache.Instance.GetQuantityValue) / total;
    }

    /// <summary>
    /// The time the row's output takes at its reference rate; zero without a reference rate.
    /// </summary>
    private static TimeSpan ReferenceTime(ProductivityProjectionRow row)
        => row.ReferenceOutputRatePerHour is double rate and > 0
            ? TimeSpan.FromHours(row.Quantity / rate)
            : TimeSpan.Zero;
    /// <summary>
    /// Returns the first model, in processModels order, that knows the unit, or null when none
    /// does.
    /// </summary>
    private (ProcessModel Model, Unit Unit)? FindModelForUnit(Guid unitId)
    {
        foreach (var model in processModels)
        {
            var unit = model.FindUnit(unitId);
            if (unit is not null) return (model, unit);
        }
        return null;
    }
    /// <summary>
    /// Both periods get a zero-length range at the current instant, and the entry is stamped five
    /// seconds past it with the flag set.
    /// </summary>
    private void SetUnavailableProductivity(Guid unitId)
    {
        var observedAt = timeProvider.GetUtcNow();
        var day = UnitProductivitySnapshot.Unavailable(unitId, ProductivityPeriod.Today);
        var last24 = UnitProductivitySnapshot.Unavailable(unitId, ProductivityPeriod.Rolling);
        lock (snapshotLock)
            snapshotCache[unitId] = new UnitCacheEntry([],
                day with { From = observedAt, To = observedAt },
                last24 with { From = observedAt, To = observedAt },
                observedAt.AddSeconds(5), true);
        // Observers are called after the lock is released, so a handler that reads the cache
        // cannot block on snapshotLock.
        NotifyProductivityChanged(unitId);
    }
    private void RemoveProductivity(Guid unitId)
    {
        lock (snapshotLock)
            snapshotCache.Remove(unitId);
        NotifyProductivityChanged(unitId);
    }
    /// <summary>
    /// The delegate is copied to a local first, so an unsubscribe on another thread between the
    /// check and the loop cannot leave it null.
    /// </summary>
    private void NotifyProductivityChanged(Guid unitId)
    {
        var handlers = productivityObservers;
        if (handlers is null) return;
        // Each handler is called on its own, so one that throws is logged and the rest still run.
        foreach (EventHandler<Guid> handler in handlers.GetInvocationList())
            try { handler(this, unitId); }
            catch (Exception ex) { AppLog.For(LogSource.Process).Warning(ex, "Productivity observer failed for Unit {UnitId}", unitId); }
    }
    /// <summary>
    /// Midnight of the instant's local date, returned in UTC; e.g. in a UTC+2 zone, 01:30 UTC is
    /// 03:30 local, so the result is 22:00 UTC on the previous day.
    /// </summary>
    private DateTimeOffset StartOfLocalDay(DateTimeOffset instant)
    {
        var local = TimeZoneInfo.ConvertTime(instant, timeProvider.LocalTimeZone);
        var date = local.Date;
        return new DateTimeOffset(date, timeProvider.LocalTimeZone.GetUtcOffset(date)).ToUniversalTime();
    }
    /// <summary>
    /// Same as StartOfLocalDay but one local date later, using that date's own offset, so a change
    /// of offset overnight is taken into account.
    /// </summary>
    private DateTimeOffset StartOfNextLocalDay(DateTimeOffset instant)
    {
        var local = TimeZoneInfo.ConvertTime(instant, timeProvider.LocalTimeZone);
        var date = local.Date.AddDays(1);
        return new DateTimeOffset(date, timeProvider.LocalTimeZone.GetUtcOffset(date)).ToUniversalTime();
    }
    private static TimeSpan GetProductivityWindow(ProcessModel model, Unit unit)
    {
        var window = model.ProductivityWindowFor(unit);
        // A zero or negative configured window falls back to 24 hours.
        return window > TimeSpan.Zero ? window : TimeSpan.FromHours(24);
    }
    /// <summary>
    /// When the window is as long as the instant's UTC ticks or longer, subtracting would
    /// underflow, so the earliest possible value is returned instead.
    /// </summary>
    private static DateTimeOffset SubtractWindow(DateTimeOffset instant, TimeSpan window) =>
        window.Ticks < instant.UtcDateTime.Ticks ? instant - window : DateTimeOffset.MinValue;
    /// <summary>
    /// Returns the instant plus the window plus one tick, in UTC, or MaxValue when that sum would
    /// not fit.
    /// </summary>
    private static DateTimeOffset AddWindowClamped(DateTimeOffset instant, TimeSpan window)
    {
        var utc = instant.ToUniversalTime();
        var remaining = DateTimeOffset.MaxValue.Ticks - utc.Ticks;
        return window.Ticks < remaining - 1
            ? utc + window + TimeSpan.FromTicks(1)
            : DateTimeOffset.MaxValue;
    }
    /// <summary>
    /// Keys match regardless of surrounding spaces and letter case, e.g. " ab " and "AB".
    /// </summary>
    private static string NormalizeKey(string identifier) =>
        identifier.Trim().ToUpperInvariant();
    /// <summary>
    /// E.g. ordinal 3 gives "cycle:3".
    /// </summary>
    private static string FormatCycleKey(int ordinal) => $"cycle:{ordinal}";
    /// <summary>
    /// In fixed-quantity mode a completion counts as the procedure's configured quantity; in every
    /// other mode it counts as 1.
    /// </summary>
    private static double GetProductiveQuantity(Procedure procedure) =>
        procedure.ProductiveOutputMode == ProductiveOutputMode.FixedQuantityPerCompletion
            ? procedure.ProductiveOutputQuantity
            : 1;
    /// <summary>
    /// Interrupted or shut-down runs become Aborted and failed runs Failed whatever their verdict;
    /// only other run outcomes are classified by the verdict.
    /// </summary>
    private static ProductivityOutcome MapRunOutcome(RunOutcome endKind, RunVerdict verdict) => endKind switch
    {
        RunOutcome.Interrupted or RunOutcome.Shutdown => ProductivityOutcome.Aborted,
        RunOutcome.Failed => ProductivityOutcome.Failed,
        _ => MapVerdictToOutcome(verdict),
    };
    /// <summary>
    /// Any verdict other than Ok, Nok or Indeterminate becomes Unclassified.
    /// </summary>
    private static ProductivityOutcome MapVerdictToOutcome(RunVerdict verdict) => verdict switch
    {
        RunVerdict.Ok => ProductivityOutcome.Ok,
        RunVerdict.Nok => ProductivityOutcome.Nok,
        RunVerdict.Indeterminate => ProductivityOutcome.Indeterminate,
        _ => ProductivityOutcome.Unclassified,
    };
    /// <summary>
    /// The engine carries the context, session, store and label. Its methods, together with this
    /// service's ReadBoundValue, are handed to the executor as callbacks, so the executor calls
    /// back into this service.
    /// </summary>
    private RecipeExecutor CreateUnitRunner(
        DaqSession? session, ProcedureContext context, Recipe recipe,
        IDaqAcquisitionStore occurrenceStore)
    {
        var engine = new RecipeRunEngine
        {
            Owner = this,
            Binding = context,
            Session = session,
            Store = occurrenceStore,
            SourceTag = BuildRecipeLabel(recipe, context),
        };
        return new RecipeExecutor(
            context.Model, context.Unit, recipe,
            context.Procedure.EffectiveCycleCount, context.Procedure.Duration, occurrenceStore,
            engine.WriteChannelAsync, ReadBoundValue,
            engine.RunCycleAsync, engine.RunSegmentAsync,
            engine.HoldRunAsync, engine.ScheduleRunAsync,
            engine.OnFaultAsync, engine.ScheduleTeardownAsync,
            engine.RunCycleStepAsync, engine.SetPendingSetpointsAsync, null);
    }
    /// <summary>
    /// Like CreateUnitRunner, but without a recipe and with a session that must not be null; the
    /// builder's methods become the runner's callbacks.
    /// </summary>
    private CycleRunner CreateCycleRunner(
        DaqSession session, ProcedureContext context, IDaqAcquisitionStore occurrenceStore)
    {
        var builder = new CycleRunBuilder
        {
            Session = session,
            Owner = this,
            Binding = context,
            Store = occurrenceStore,
        };
        return new CycleRunner(context.Procedure.EffectiveCycleCount, context.Procedure.Duration,
            builder.RunCycleAsync, builder.ScheduleRunAsync, builder.RunSegmentAsync, builder.OnFaultAsync, null);
    }
    private static string BuildRecipeLabel(Recipe recipe, ProcedureContext context) =>
        $"Recipe '{recipe.Name}' · {context.Unit.Name}";
    private void PostOccurrenceUpdate(
        OccurrenceDefinition definition, string processModelName)
    {
        // The notification is queued to the UI dispatcher rather than shown on the polling thread.
        uiDispatcher.Post(() => NotifyOccurrenceSafetyFault(definition, processModelName));
    }
    /// <summary>
    /// An occurrence started on a unit: shown as a notification naming the occurrence and the unit, by the notifier
    /// that holds them. Runs on the UI dispatcher.
    /// </summary>
    private void NotifyOccurrenceSafetyFault(OccurrenceDefinition definition, string unitName) =>
        new OccurrenceNotifier { Owner = this, Definition = definition, UnitName = unitName }.ShowNotification();

    /// <summary>
    /// The standing occurrence watcher: once a second every always-armed judge of a unit without a
    /// run is given the unit's current channel values; each transition it reports is confirmed,
    /// logged and shown. Every finished pass is counted and announced.
    /// </summary>
    private async Task RunPollingAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), timeProvider);
        // The loop ends when the timer stops or the token is cancelled; cancellation surfaces as
        // an exception handled in StartPolling.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            var now = timeProvider.GetUtcNow();
            foreach (var model in processModels)
            {
                var channels = model.OrderedChannels;
                // Maps each channel name to a display name; when several channels share a name,
                // the first one's display name is kept.
                var labels = channels
                    .GroupBy(channel => channel.Name, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First().DisplayName, StringComparer.Ordinal);
                foreach (var unit in model.Units)
                {
                    // A unit with a run is watched by the run's own recorder.
                    if (unitToSession.ContainsKey(unit.Id)) continue;
                    // Each unit gets its own snapshot of every channel's value, resolved through
                    // that unit's binding.
                    var values = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var channel in channels)
                        values[channel.Name] = ReadBoundValue(model.ResolveBinding(channel, unit), channel.DataType);
                    foreach (var definition in model.Occurrences)
                    {
                        IReadOnlyList<OccurrenceJudge.OccurrenceTransition> transitions;
                        // Evaluation and confirmation happen together under the lock, so no other
                        // user of actionGates sees a transition that is reported but not yet
                        // confirmed.
                        lock (actionGates)
                        {
                            // A definition with no judge for this unit is skipped.
                            if (!actionGates.TryGetValue((definition.Id, unit.Id), out var judge)) continue;
                            transitions = judge.Evaluate(values, new HashSet<string>(StringComparer.Ordinal), now);
                            foreach (var transition in transitions) judge.Confirm(transition);
                        }
                        // Logging and posting happen after the lock is released.
                        foreach (var transition in transitions)
                        {
                            var message = BuildOccurrenceMessage(transition, labels);
                            LogOccurrence(definition, unit.Name, transition.Kind, message);
                            // Activation raises the safety-fault notification; every other
                            // transition kind goes through the event poster with its message.
                            if (transition.Kind == OccurrenceEventKind.Activated)
                                PostOccurrenceUpdate(definition, unit.Name);
                            else
                                PostOccurrenceEvent(definition, unit.Name, transition.Kind, message);
                        }
                    }
                }
            }
            // Raised once per tick, after every model and unit has been visited.
            RaiseSweepCompleted();
        }
    }

    /// <summary>
    /// Only Warning and Critical events reach the system notifier. The body is the occurrence name,
    /// followed by ": " and the message when the message is not blank.
    /// </summary>
    private void NotifySystemOfOccurrence(RunOccurrenceEvent occurrenceEvent, string modelName)
    {
        if (occurrenceEvent.Severity is not (OccurrenceSeverity.Warning or OccurrenceSeverity.Critical))
            return;
        notificationBridge.Request(
            localizer["Occurrence_SystemNotificationTitle", occurrenceEvent.Severity, modelName],
            string.IsNullOrWhiteSpace(occurrenceEvent.Message) ? occurrenceEvent.OccurrenceName : occurrenceEvent.OccurrenceName + ": " + occurrenceEvent.Message);
    }
    /// <summary>
    /// The poster holds the transition details, and its notification method runs later on the UI
    /// dispatcher.
    /// </summary>
    private void PostOccurrenceEvent(
        OccurrenceDefinition occurrence, string signalName, OccurrenceEventKind kind, string message)
    {
        var poster = new OccurrenceEventPoster
        {
            Owner = this,
            Kind = kind,
            SignalName = signalName,
            Definition = occurrence,
            Detail = message,
        };
        uiDispatcher.Post(poster.ShowSignalNotification);
    }
    /// <summary>
    /// Does nothing when polling already started or the service is stopping; the check and the
    /// start share one lock, so two callers cannot both start a loop.
    /// </summary>
    private void StartPolling()
    {
        lock (cacheSync)
        {
            if (pollCancellation is not null || isStopping) return;
            var cancellation = new CancellationTokenSource();
            pollCancellation = cancellation;
            pollTask = Task.Run(async () =>
            {
                // Cancellation is ignored only when it comes from this loop's own token; any other
                // exception is logged and the loop is not restarted.
                var token = cancellation.Token;
                try { await RunPollingAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch (Exception exception)
                {
                    AppLog.For(LogSource.Process).Error(exception,
                        "Occurrence heartbeat failed; stopping the process watchdog");
                }
            });
        }
    }
    /// <summary>
    /// Only Unavailable and Restored transitions get a built message; every other kind returns the
    /// definition's own message.
    /// </summary>
    private static string BuildOccurrenceMessage(
        OccurrenceJudge.OccurrenceTransition transition, IReadOnlyDictionary<string, string> labels)
    {
        var resolver = new LabelResolver { Labels = labels };
        if (transition.Kind is not (OccurrenceEventKind.Unavailable or OccurrenceEventKind.Restored))
            return transition.DefinitionMessage;
        // Identifiers are turned into labels and duplicates removed; e.g. two identifiers that
        // resolve to "Temp" give "Signal unavailable: Temp.".
        var names = transition.AffectedIdentifiers
            .Select(resolver.Resolve)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var subject = names.Count > 0 ? string.Join(", ", names) : "referenced channels";
        return transition.Kind == OccurrenceEventKind.Unavailable
            ? "Signal unavailable: " + subject + "."
            : "Signal restored: " + subject + ".";
    }
    /// <summary>
    /// Activated and Unavailable are logged at the level mapped from the occurrence severity, while
    /// Cleared and Restored use Information. Any other kind is not logged.
    /// </summary>
    private static void LogOccurrence(OccurrenceDefinition occurrence, string unitName, OccurrenceEventKind kind, string message)
    {
        switch (kind)
        {
            case OccurrenceEventKind.Activated:
                // Activation logs the definition's message, or its condition when there is none,
                // and not the built message.
                AppLog.For(LogSource.Process).Write(SeverityLogMapper.ToLogEventLevel(occurrence.Severity),
                    "Occurrence '{Occurrence}' activated on '{Unit}' (no run): {Message}",
                    occurrence.Name, unitName, occurrence.Message ?? occurrence.Condition);
                break;
            case OccurrenceEventKind.Cleared:
                AppLog.For(LogSource.Process).Information(
                    "Occurrence '{Occurrence}' cleared on '{Unit}' (no run).", occurrence.Name, unitName);
                break;
            case OccurrenceEventKind.Unavailable:
                AppLog.For(LogSource.Process).Write(SeverityLogMapper.ToLogEventLevel(occurrence.Severity),
                    "Occurrence '{Occurrence}' lost signal on '{Unit}' (no run): {Message}",
                    occurrence.Name, unitName, message);
                break;
            case OccurrenceEventKind.Restored:
                AppLog.For(LogSource.Process).Information(
                    "Occurrence '{Occurrence}' signal restored on '{Unit}' (no run): {Message}",
                    occurrence.Name, unitName, message);
                break;
        }
    }
}
