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
            // Non-terminal sessions may still be producing data, so their records are returned as
            // given and nothing is written to the store.
            if (!ProductivityRecovery.IsTerminal(session.State))
            {
                return records;
            }

            // Works on a copy so the caller's list stays as it was. Records that ShouldSeal
            // rejects keep their original entry.
            var sealedRecords = records.ToList();
            for (var index = 0; index < sealedRecords.Count; index++)
            {
                var record = sealedRecords[index];
                if (!ProductivityRecovery.ShouldSeal(record, session.State))
                {
                    continue;
                }

                // Falls back to LastUpdatedAt when the session has no FinishedAt, so a sealed
                // record always gets a finish time.
                ProductivityRecovery.Seal(
                    record,
                    session.State,
                    session.Verdict,
                    session.FinishedAt ?? session.LastUpdatedAt);
                // Replaces the entry with the store's returned record, so the caller gets the
                // stored copy and not the local one that was sealed.
                sealedRecords[index] = await store.UpsertProductivityRecordAsync(record, cancellationToken);
            }

            return sealedRecords;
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
            var attempt = new RunDatabaseRowAttempt
            {
                RowId = rowId,
                StartedAt = timeProvider.GetUtcNow(),
                Status = DatabaseRowAttemptStatus.Sending,
            };
            // The Pending attempt is stored before the insert runs. A crash during the insert then
            // leaves a Pending row that shows an attempt was started.
            await WithAcquisitionStore(session, store => store.AddDatabaseRowAttemptAsync(rowId, attempt))
                .ConfigureAwait(false);

            DatabaseRowAnswer answer;
            try
            {
                // CancellationToken.None lets the insert finish, so the stored attempt always ends
                // as Written or Failed.
                answer = await databaseTableService
                    .InsertRowAsync(connectionId, tableName, values, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception becomes a refusal, so the code below records it as Failed and the
                // caller gets an attempt back instead of an exception.
                answer = DatabaseRowAnswer.Refused(ex.Message);
            }

            attempt.Status = answer.Written ? DatabaseRowAttemptStatus.Written : DatabaseRowAttemptStatus.Refused;
            // The error is cleared on success so no refusal text stays on a written row.
            attempt.Error = answer.Written ? null : answer.Refusal;
            attempt.CompletedAt = timeProvider.GetUtcNow();
            await WithAcquisitionStore(session, store => store.UpdateDatabaseRowAttemptAsync(rowId, attempt))
                .ConfigureAwait(false);

            return attempt;
        }

        /// <summary>
        /// Sets the next value of a sequential metadata counter and notifies the owning model.
        /// </summary>
        private async Task StartRunAsync2(Guid counterId, long nextValue, CancellationToken cancellationToken)
        {
            // Checks run in a fixed order: unknown counter, unknown field, non-sequential field,
            // value out of range. Each failure throws before the repository is touched.
            var counterState = metadataCounterStates.Values.FirstOrDefault(state => state.Id == counterId)
                ?? throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.MetadataCounterStateMissing));
            var field = processModels
                .SelectMany(model => model.MetadataFields)
                .FirstOrDefault(candidate => candidate.Id == counterState.FieldId)
                ?? throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.MetadataFieldMissing));

            if (field.Kind != MetadataFieldKind.Sequential)
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.MetadataFieldNoLongerSequential, field.Name));
            }

            // Both bounds are inclusive. With a MaximumCounterValue of 999, values 0 through 999
            // are accepted and 1000 or -1 are refused.
            if (nextValue < 0 || nextValue > field.MaximumCounterValue)
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(
                        ProcedureRefusalReason.MetadataCounterNextValueOutOfRange,
                        field.Name,
                        field.MaximumCounterValue));
            }

            await using var scope = scopeFactory.CreateAsyncScope();
            var counterRepository = scope.ServiceProvider.GetRequiredService<ISequentialMetadataCounterRepository>();
            // The gate is taken only around the write and the reload, so counter states are never
            // reloaded while another write is half done.
            await metadataGate.WaitAsync(cancellationToken);
            try
            {
                await counterRepository.SetNextValueAsync(counterId, nextValue, cancellationToken);
                // Reloads every counter state from the repository so the in-memory values match
                // what was just stored.
                await InitializeCountersAsync(counterRepository, cancellationToken);
            }
            finally
            {
                metadataGate.Release();
            }

            // The handler is raised after the gate is released. The owning model can be null if no
            // model still holds the field.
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
            var (_, unit, automation, runtime) = context;

            string? error;
            string? detail;
            try
            {
                var outcome = await writeTask.ConfigureAwait(false);
                // A Skipped write counts as success and leaves no error. Only other statuses that
                // did not write are failures.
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
                lock (sessionsSync)
                {
                    state.Pending = false;
                }

                return;
            }
            catch (Exception ex)
            {
                error = localizer["Automation_ReturnWriteFailed"];
                detail = ex.Message;
            }

            var now = timeProvider.GetUtcNow();
            // The return state and the runtime status are updated under one lock, so readers never
            // see one without the other.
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
                // The status is rebuilt only from the return statuses. The three null arguments
                // are passed as null to WithAutomationOverrides.
                runtime.Status = WithAutomationOverrides(
                    runtime.Status,
                    null,
                    null,
                    null,
                    BuildReturnStatuses(automation, runtime));
            }

            if (error == null)
            {
                LogWriteRecovered(unit, returnKind);
            }
            else
            {
                // Logging uses the detail when there is one and falls back to the localized error.
                LogWriteFailure(unit, returnKind, detail ?? error);
            }

            automationChanged?.Invoke(this, unit.Id);
        }
    }
}
