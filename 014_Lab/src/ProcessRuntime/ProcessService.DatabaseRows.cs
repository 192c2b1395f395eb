/*
 * Writes database rows for a run's process actions and keeps the related run state up to date. A
 * trigger's database-row commands are built into a plan, filtered by verdict and written in a
 * background task. Each row is first appended to the run's acquisition store with its resolved
 * values, then inserted through the database table service. The attempt's start and outcome are
 * recorded in that same store, and a resend reuses the stored values. The file also seals
 * productivity records of finished sessions, updates sequential metadata counters under the
 * metadata gate, and records automation return writes under the sessions lock.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle,
        IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {
        /// <summary>
        /// For a finished session, seals every productivity record that is still open and stores
        /// the sealed copy; other sessions get their records back unchanged.
        /// </summary>
        private static async Task<IReadOnlyList<RunProductivityRecord>> LoadRunRecordsAsync(
            DaqSession session,
            IDaqAcquisitionStore store,
            IReadOnlyList<RunProductivityRecord> records,
            CancellationToken cancellationToken)
        {
            // A session that has not finished gets back the very list it passed in, with no copy
            // and no store writes.
            if (!ProductivityRecovery.IsTerminal(session.State))
            {
                return records;
            }

            // The copy keeps the caller's list untouched while sealed records replace the
            // originals at the same index, so order is preserved.
            var sealedRecords = records.ToList();
            for (var index = 0; index < sealedRecords.Count; index++)
            {
                var record = sealedRecords[index];
                if (!ProductivityRecovery.ShouldSeal(record, session.State))
                {
                    continue;
                }

                // The seal time falls back to LastUpdatedAt when the session has no FinishedAt.
                ProductivityRecovery.Seal(
                    record,
                    session.State,
                    session.Verdict,
                    session.FinishedAt ?? session.LastUpdatedAt);
                // Records are sealed and upserted one at a time, in order, and the stored result
                // takes the record's place in the returned list.
                sealedRecords[index] = await store.UpsertProductivityRecordAsync(record, cancellationToken);
            }

            return sealedRecords;
        }

        /// <summary>
        /// Runs the action against the run's live store, or against its file opened for this call
        /// when the run has ended.
        /// </summary>
        private async Task WithAcquisitionStore(DaqSession session, Func<IDaqAcquisitionStore, Task> action)
        {
            // A live store belongs to the running session and is not disposed here; only the store
            // opened below is disposed, when the action completes.
            if (acquisitionStores.TryGetValue(session.Id, out var live))
            {
                await action(live).ConfigureAwait(false);
                return;
            }

            // Opening is not cancellable, so a write for an ended run still reaches its file.
            await using var store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, CancellationToken.None)
                .ConfigureAwait(false);
            await action(store).ConfigureAwait(false);
        }

        /// <summary>
        /// The database-row commands of a trigger, each with its column bindings in column order.
        /// </summary>
        private static ActionPlan BuildActionPlan(ProcessModel model, Procedure procedure, Unit unit, ProcessActionTrigger trigger)
        {
            // Only database-row commands with this exact trigger are kept, and columns whose
            // source is None are dropped. A metadata column's field name is taken from the
            // procedure's field with the same id, or is empty when none matches; a missing table
            // becomes an empty string.
            var rows = model.CommandsFor(procedure)
                .Where(pair => pair.Command.Kind == ProcessActionKind.DatabaseRow && pair.Command.Trigger == trigger)
                .Select(pair => new DatabaseRowCommand(
                    pair.Command.Id,
                    pair.Action.Name,
                    pair.Command.DatabaseDeviceId,
                    pair.Command.DatabaseTable ?? string.Empty,
                    pair.Command.VerdictFilter,
                    [.. pair.Command.OrderedDatabaseColumns
                        .Where(column => column.SourceKind != DatabaseColumnSourceKind.None)
                        .Select(column => new ColumnBinding(
                            column.Column,
                            column.SourceKind,
                            column.SourceId,
                            procedure.OrderedMetadataFields.FirstOrDefault(field => field.Id == column.SourceId)?.Name ?? string.Empty,
                            column.FixedText ?? string.Empty))]))
                .ToList();
            return new ActionPlan(trigger, unit.Name, unit.Code ?? string.Empty, rows);
        }

        /// <summary>
        /// Queues the plan's rows for the run in the background: each row is frozen into the run
        /// file, then inserted, and the attempt is recorded. With a verdict, only rows whose filter
        /// admits it are written. The task stays findable per run and trigger until it ends.
        /// </summary>
        private void WriteDatabaseRows(DaqSession session, ActionPlan plan, RunVerdict? verdict, LastRunSnapshot? lastRun)
        {
            // With no verdict every row is kept. With a verdict, each row's filter decides, so a
            // row filtered for another verdict is skipped.
            var rows = plan.Rows
                .Where(row => verdict is not { } judged || MatchesVerdictFilter(row.VerdictFilter, judged))
                .ToList();
            // When nothing matches, no task is queued and any pending task for this run and
            // trigger is left as it is.
            if (rows.Count == 0)
                return;

            // A second call for the same run and trigger replaces the map entry, so the newest
            // task is the one that can be found.
            var key = (session.Id, plan.Trigger);
            var task = WriteDatabaseRowsAsync(session, plan, rows, verdict, lastRun);
            pendingActionTasks[key] = task;
            // The pair overload of TryRemove removes the entry only while it still holds this
            // task, so an older task finishing cannot evict a newer one.
            task.ContinueWith(
                _ => pendingActionTasks.TryRemove(new KeyValuePair<(Guid, ProcessActionTrigger), Task>(key, task)),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private async Task WriteDatabaseRowsAsync(
            DaqSession session, ActionPlan plan, IReadOnlyList<DatabaseRowCommand> rows, RunVerdict? verdict, LastRunSnapshot? lastRun)
        {
            // Rows are written one after another, and a failure in one row is logged without
            // stopping the rest.
            foreach (var definition in rows)
            {
                // A command without a device uses Guid.Empty, and the display name falls back to
                // the id's text when no connector device matches.
                var deviceId = definition.DeviceId ?? Guid.Empty;
                var deviceName = communicationService.Connector.Devices
                    .FirstOrDefault(device => device.Id == deviceId)?.AssetName ?? deviceId.ToString();
                try
                {
                    // Values are resolved now, at write time, in the binding's column order.
                    var values = definition.Columns
                        .Select(column => new DatabaseRowValue(column.Column, ResolveColumnValue(column, session, plan, verdict, lastRun)))
                        .ToList();
                    var row = new RunDatabaseRow
                    {
                        SourceCommandId = definition.CommandId,
                        ActionName = definition.GroupName,
                        Trigger = plan.Trigger,
                        DeviceId = deviceId,
                        DeviceName = deviceName,
                        TableName = definition.Table,
                    };
                    // Each value keeps its position index, so the stored row can later be read
                    // back in the same column order.
                    for (var index = 0; index < values.Count; index++)
                        row.Values.Add(RunDatabaseRowValue.From(values[index].Column, values[index].Value, index));
                    // The row is frozen in the run file before the insert, so its values stay
                    // available for a resend even if the insert fails.
                    await WithAcquisitionStore(session, store => store.AppendDatabaseRowAsync(row)).ConfigureAwait(false);
                    var attempt = await WriteRowAsync(session, row.Id, deviceId, definition.Table, values).ConfigureAwait(false);
                    // The flag is false because this is the first send; a manual resend passes
                    // true.
                    LogRowAttempt(session.Name, definition.GroupName, definition.Table, deviceName, attempt, false);
                }
                catch (Exception ex)
                {
                    // This catches failures in resolving values, appending the row or recording
                    // the attempt. Insert failures themselves are recorded as refused attempts by
                    // WriteRowAsync and do not reach here.
                    AppLog.For(LogSource.Process).Warning(ex,
                        "The row of action {Group} for run {Run} could not be recorded", definition.GroupName, session.Name);
                }
            }
        }

        /// <summary>The value a column takes from the run, as its binding names it.</summary>
        private object? ResolveColumnValue(
            ColumnBinding column, DaqSession session, ActionPlan plan, RunVerdict? verdict, LastRunSnapshot? lastRun)
        {
            // A criterion is looked up only when the binding has a source id and a last-run
            // snapshot exists; otherwise every criterion column resolves to null.
            var criterion = column.SourceId is Guid criterionId ? lastRun?.FindCriterion(criterionId) : null;
            // Metadata prefers the last run's snapshot and falls back to the running metadata of
            // the session's unit, found by source id and field name. Times are UTC. Elapsed is in
            // seconds, so a start at 10:00:00 and a finish at 10:01:30 give 90.0, and an
            // unfinished run gives null. Any other source kind resolves to null.
            return column.Source switch
            {
                DatabaseColumnSourceKind.FixedText => column.FixedText,
                DatabaseColumnSourceKind.Metadata => (lastRun?.Metadata ?? FindRunningMetadata(session.UnitId ?? Guid.Empty))
                    .Find(column.SourceId ?? Guid.Empty, column.FieldName)?.Value,
                DatabaseColumnSourceKind.RunId => session.Id.ToString(),
                DatabaseColumnSourceKind.Procedure => lastRun?.Procedure ?? session.Name,
                DatabaseColumnSourceKind.UnitName => plan.UnitName,
                DatabaseColumnSourceKind.UnitCode => plan.UnitCode,
                DatabaseColumnSourceKind.Status => (lastRun?.Status ?? session.State).ToString(),
                DatabaseColumnSourceKind.Verdict => (verdict ?? session.Verdict).ToString(),
                DatabaseColumnSourceKind.StartedAt => session.StartedAt.UtcDateTime,
                DatabaseColumnSourceKind.FinishedAt => session.FinishedAt?.UtcDateTime,
                DatabaseColumnSourceKind.Elapsed => session.FinishedAt is { } finishedAt
                    ? (finishedAt - session.StartedAt).TotalSeconds
                    : null,
                DatabaseColumnSourceKind.CycleCount => session.CycleCount,
                DatabaseColumnSourceKind.FailedCycles => session.FailedCycleCount,
                DatabaseColumnSourceKind.CriterionOutcome => criterion?.Outcome.ToString(),
                DatabaseColumnSourceKind.CriterionPassed => criterion?.Passed,
                DatabaseColumnSourceKind.CriterionValue => criterion?.Value,
                DatabaseColumnSourceKind.CriterionMinValue => criterion?.MinValue,
                DatabaseColumnSourceKind.CriterionMaxValue => criterion?.MaxValue,
                DatabaseColumnSourceKind.CriterionLimits => criterion?.Limits,
                DatabaseColumnSourceKind.CriterionWorstExcursion => criterion?.WorstExcursion,
                DatabaseColumnSourceKind.CriterionFailedCycles => criterion?.FailedCycles,
                _ => null,
            };
        }

        /// <summary>
        /// Sends a recorded row again by hand, with the values frozen when it was first recorded.
        /// </summary>
        private async Task<RunDatabaseRowAttempt> ResendDatabaseRowCore(DaqSession session, Guid rowId, CancellationToken cancellationToken)
        {
            var rows = await GetDatabaseRowsAsync(session, cancellationToken).ConfigureAwait(false);
            // A row id that is not among the session's recorded rows is refused with
            // DatabaseRowMissing.
            var row = rows.FirstOrDefault(candidate => candidate.Id == rowId)
                ?? throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.DatabaseRowMissing));
            // Values come from the stored row in recorded order and are not resolved again from
            // the run, so a resend carries the content first recorded.
            var values = row.OrderedValues.Select(value => new DatabaseRowValue(value.Column, value.ToValue())).ToList();
            // Every resend makes a new attempt for the same row, so its earlier attempts stay on
            // record.
            var attempt = await WriteRowAsync(session, row.Id, row.DeviceId, row.TableName, values).ConfigureAwait(false);
            LogRowAttempt(session.Name, row.ActionName, row.TableName, row.DeviceName, attempt, true);
            return attempt;
        }

        /// <summary>
        /// Inserts one database row and records the attempt (start, outcome and completion time)
        /// in the session's acquisition store. A failed insert is recorded, not thrown.
        /// </summary>
        private async Task<RunDatabaseRowAttempt> WriteRowAsync(
            DaqSession session,
            Guid rowId,
            Guid connectionId,
            string tableName,
            IReadOnlyList<DatabaseRowValue> values)
        {
            // The attempt starts as Sending and is stored before the insert, so an interrupted
            // send leaves a Sending record behind.
            var attempt = new RunDatabaseRowAttempt
            {
                RowId = rowId,
                StartedAt = timeProvider.GetUtcNow(),
                Status = DatabaseRowAttemptStatus.Sending,
            };
            await WithAcquisitionStore(session, store => store.BeginDatabaseRowAttemptAsync(rowId, attempt))
                .ConfigureAwait(false);

            DatabaseRowAnswer answer;
            try
            {
                // The insert is not cancellable once started.
                answer = await databaseTableService
                    .InsertRowAsync(connectionId, tableName, values, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception becomes a refusal carrying its message, so the attempt is always
                // completed in the store rather than left in Sending.
                answer = DatabaseRowAnswer.Refused(ex.Message);
            }

            // A written row clears the error, and a refused one keeps the refusal text.
            attempt.Status = answer.Written ? DatabaseRowAttemptStatus.Written : DatabaseRowAttemptStatus.Refused;
            attempt.Error = answer.Written ? null : answer.Refusal;
            attempt.CompletedAt = timeProvider.GetUtcNow();
            // CompletedAt was set just above, so the null-forgiving read cannot fail.
            await WithAcquisitionStore(session, store => store.CompleteDatabaseRowAttemptAsync(attempt.Id, attempt.Status, attempt.Error, attempt.CompletedAt!.Value))
                .ConfigureAwait(false);

            return attempt;
        }

        /// <summary>
        /// Sets the next value of a sequential metadata counter and notifies the owning model.
        /// </summary>
        /// <summary>
        /// Reloads every counter state from the repository and publishes them as a whole, keyed
        /// by field and scope key. Callers hold the metadata gate.
        /// </summary>
        private async Task InitializeCountersAsync(
            ISequentialMetadataCounterRepository counterRepository, CancellationToken cancellationToken)
        {
            // The repository is the one from the caller's scope, so reloading uses the same scope
            // that just changed a counter.
            var states = await counterRepository.GetAllAsync(cancellationToken);
            // The whole dictionary is replaced, not updated in place. The repository must hold at
            // most one state per field and scope key, because ToDictionary throws on a duplicate
            // key.
            metadataCounterStates = states.ToDictionary(state => (state.MetadataFieldId, state.ScopeKey));
        }

        private async Task SetMetadataCounterNextValueCoreAsync(Guid counterId, long nextValue, CancellationToken cancellationToken)
        {
            // The counter is found by its state id among the cached states, so a counter missing
            // from the last load is refused.
            var counterState = metadataCounterStates.Values.FirstOrDefault(state => state.Id == counterId)
                ?? throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.MetadataCounterStateMissing));
            // The field is searched across every loaded process model.
            var field = processModels
                .SelectMany(model => model.MetadataFields)
                .FirstOrDefault(candidate => candidate.Id == counterState.MetadataFieldId)
                ?? throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.MetadataFieldMissing));

            // A field that has since changed to another kind is refused by name.
            if (field.Kind != MetadataFieldKind.Sequential)
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.MetadataFieldNoLongerSequential, field.Name));
            }

            // The range is inclusive: with a maximum of 999, both 0 and 999 are accepted, while -1
            // and 1000 are refused.
            if (nextValue < 0 || nextValue > field.MaximumCounterValue)
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(
                        ProcedureRefusalReason.MetadataCounterNextValueOutOfRange,
                        field.Name,
                        field.MaximumCounterValue));
            }

            // Checks above run outside the gate; the repository comes from a fresh DI scope
            // disposed at the end of the method.
            await using var scope = scopeFactory.CreateAsyncScope();
            var counterRepository = scope.ServiceProvider.GetRequiredService<ISequentialMetadataCounterRepository>();
            // The gate is held across the write and the reload, so the cached states match the
            // repository when it is released.
            await metadataGate.WaitAsync(cancellationToken);
            try
            {
                await counterRepository.SetNextValueAsync(counterId, nextValue, cancellationToken);
                await InitializeCountersAsync(counterRepository, cancellationToken);
            }
            finally
            {
                metadataGate.Release();
            }

            // Listeners are notified after the gate is released, with the model whose fields
            // contain this field.
            var owningModel = processModels.FirstOrDefault(
                model => model.MetadataFields.Any(candidate => candidate.Id == field.Id));
            modelsChangedHandlers?.Invoke(this, owningModel);
        }

        /// <summary>
        /// Awaits one automation return write and records its outcome in the return state and
        /// the unit's automation status.
        /// </summary>
        private async Task WriteReturnAsync(
            AutomationContext context,
            UnitAutomationReturnKind returnKind,
            Guid tagId,
            string tagName,
            object value,
            ReturnWriteState state,
            Task<LogicWriteOutcome> writeTask,
            CancellationToken cancellationToken)
        {
            // Only the unit, the automation and its runtime are needed; the first part of the
            // context is discarded.
            var (_, unit, automation, runtime) = context;

            string? error;
            string? detail;
            try
            {
                var outcome = await writeTask.ConfigureAwait(false);
                // A write that reports Cancelled is not treated as an error and takes the success
                // branch below.
                if (!outcome.Written && outcome.Status != LogicWriteStatus.Cancelled)
                {
                    error = DescribeWriteOutcome(outcome, localizer);
                    detail = outcome.Reason ?? outcome.Status.ToString();
                }
                else
                {
                    error = null;
                    detail = null;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation of this call's own token only clears Pending. State, status, logs
                // and the change event are left untouched.
                lock (sessionsSync)
                {
                    state.Pending = false;
                }

                return;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a localized failure, with the exception message as
                // the logged detail.
                error = localizer["Automation_ReturnWriteFailed"];
                detail = ex.Message;
            }

            // One timestamp serves both the written time and the failure time.
            var now = timeProvider.GetUtcNow();
            // The return state and the unit's runtime status change together under sessionsSync,
            // so readers holding that lock never see one without the other.
            lock (sessionsSync)
            {
                if (error == null)
                {
                    state.TagId = tagId;
                    state.TagName = tagName;
                    state.LastValue = value;
                    state.Healthy = true;
                    state.Error = null;
                    state.WrittenAt = now;
                    state.NextAttemptAt = null;
                }
                else
                {
                    MarkReturnFailed(state, tagId, error, now, localizer, tagName);
                }

                state.Pending = false;
                // Only the return statuses are rebuilt from the updated states; the other
                // overrides are passed as null.
                runtime.Status = WithAutomationOverrides(
                    runtime.Status,
                    null,
                    null,
                    null,
                    BuildReturnStatuses(automation, runtime));
            }

            // Logging and the change event run after the lock is released.
            if (error == null)
            {
                LogWriteRecovered(unit, returnKind);
            }
            else
            {
                LogWriteFailure(unit, returnKind, detail ?? error);
            }

            automationChanged?.Invoke(this, unit.Id);
        }
    }
}
