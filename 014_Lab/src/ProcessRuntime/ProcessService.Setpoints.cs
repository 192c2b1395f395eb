/*
 * Validates and writes recipe setpoints, takes one-off recipe samples, keeps per-cycle
 * productivity records, and resumes the status and stop-interlock monitors. A setpoint passes
 * channel, role, value and binding checks before it is written, and any refusal is thrown. A
 * recipe sample goes through the run's evaluator by way of AcquisitionState and is judged before
 * it reaches the run's recorder. Cycle records are opened and closed only in per-completed-cycle
 * mode, and closing one also stops the session and queues the record. The monitor-resume paths
 * hold semaphores for their whole work, taking stopGate before gate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {
        /// <summary>
        /// Checks run in a fixed order and each one throws a ProcessConfigurationException carrying
        /// its refusal reason, so nothing is written unless the unit is unblocked, the channel
        /// exists and is writable, the value parses and the channel is bound.
        /// </summary>
        private async Task ApplySetpointCoreAsync(
            ProcedureContext context,
            RecipeSetpoint setpoint,
            string origin,
            Guid requestId,
            CancellationToken cancellationToken)
        {
            ThrowIfUnitBlocked(context.Unit.Id);

            ProcessChannel channel = context.Model.FindChannel(setpoint.ChannelId)
                ?? throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.RecipeSetpointChannelMissing));

            if (!channel.Role.IsWritable())
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.ChannelNotWritable, channel.Name));
            }

            // The value is parsed into the channel's data type, and that parsed object is what
            // gets written rather than the raw setpoint.Value.
            if (!setpoint.TryParseValue(channel.DataType, out object value))
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.SetpointValueDoesNotFitCategory, setpoint.Value, channel.DataType));
            }

            ChannelBinding binding = context.Model.ResolveBinding(channel, context.Unit);
            // A missing binding and a binding that exists but is not bound are refused in the same
            // way.
            if (binding is null || !binding.IsBound)
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.ChannelNotBoundOnUnit, channel.Name, context.Unit.Name));
            }

            LogicWriteOutcome outcome = await WriteChannelValue(
                channel,
                binding,
                value,
                origin,
                requestId,
                cancellationToken,
                false,
                LogicWriteKind.Ordinary);

            // A write that completes but reports failure becomes an InvalidOperationException with
            // the error text from IsWriteFailure.
            if (IsWriteFailure(outcome, out string error))
                throw new InvalidOperationException(error);
        }

        private async Task RunRecipeAsync(
            DaqSession session,
            ProcedureContext context,
            IDaqAcquisitionStore store,
            CancellationToken cancellationToken)
        {
            var state = new AcquisitionState();
            // Without a datalog the method returns before sampling, evaluating or recording
            // anything.
            if (context.Datalog is null)
                return;

            // If the session has no evaluator entry, Evaluator stays null and the worker gets no
            // window callback.
            evaluationEntries.TryGetValue(session.Id, out state.Evaluator);
            // Result keeps this Refused value unless the worker calls GetOpenedWindows, which
            // replaces it with the evaluator's admission.
            state.Result = EvaluationAdmission.Refused;

            DaqAcquisition acquisition = await dataAcquisitionWorker.SampleOnceAsync(
                store,
                BuildDaqColumns(context),
                state.Evaluator == null
                    ? null
                    : new Func<DaqAcquisition, IReadOnlyCollection<RunCriterionWindowMarker>>(state.GetOpenedWindows),
                cancellationToken);

            // Waiting for the judgment here means the row is judged by the evaluator before the
            // recorder receives it.
            if (state.Evaluator != null)
                await state.Result.AwaitJudgedAsync(cancellationToken);

            // If the session has no recorder, the sampled acquisition is not submitted anywhere
            // after judging.
            if (recorders.TryGetValue(session.Id, out ActiveRecorder recorder))
                await recorder.SubmitAsync(acquisition, cancellationToken);
        }

        /// <summary>
        /// Opens the productivity record of a starting cycle. Only the per-cycle mode keeps a
        /// record per cycle; the other modes record once per run.
        /// </summary>
        private async Task LoadRunRecordsAsync(
            DaqSession session,
            ProcedureContext context,
            IDaqAcquisitionStore store,
            int cycleIndex,
            CancellationToken cancellationToken)
        {
            if (context.Procedure.ProductiveOutputMode != ProductiveOutputMode.PerCompletedCycle)
                return;

            // The record is keyed by FormatCycleKey(cycleIndex) and stamped with the current UTC
            // time as its start.
            await CreateRunProductivityAsync(
                session, context, store, FormatCycleKey(cycleIndex), cycleIndex, timeProvider.GetUtcNow(), cancellationToken);
        }

        private async Task SaveRunRecordsAsync(
            DaqSession session,
            ProcedureContext context,
            IDaqAcquisitionStore store,
            int cycleIndex,
            CancellationToken cancellationToken)
        {
            if (context.Procedure.ProductiveOutputMode != ProductiveOutputMode.PerCompletedCycle)
                return;

            RunVerdict verdict = RunVerdict.None;
            // With no evaluator the verdict stays RunVerdict.None, and the session's
            // FailedCycleCount is left as it was.
            if (evaluationEntries.TryGetValue(session.Id, out CriterionEvaluator evaluator))
            {
                verdict = await evaluator.CompleteCycleAsync(cycleIndex, cancellationToken);
                session.FailedCycleCount = evaluator.FailedCycleCount;
            }

            DateTimeOffset completedAt = timeProvider.GetUtcNow();
            RunProductivityRecord record = await FinishRunProductivityAsync(
                session,
                context,
                store,
                FormatCycleKey(cycleIndex),
                cycleIndex,
                true,
                MapVerdictToOutcome(verdict),
                completedAt,
                cancellationToken);

            // Math.Max keeps the index from moving backwards, so completing cycle 2 after cycle 3
            // leaves it at 3.
            session.LastCompletedCycleIndex = Math.Max(session.LastCompletedCycleIndex, cycleIndex);
            // The session is stopped before the record is queued and run-state listeners are
            // notified.
            await StopSessionAsync(session, cancellationToken);
            Enqueue(record);
            OnRunStateChanged(session.Id);
        }

        private async Task ProcessEventAsync(DaqSession session, AcquisitionSink sink)
        {
            if (session is null)
                return;

            // TryRemove takes the completion source out of the map, so only one caller awaits a
            // given pending completion.
            if (completionSources.TryRemove(session.Id, out TaskCompletionSource<bool> completion))
                await completion.Task.ConfigureAwait(false);

            if (sink is null)
                return;

            try
            {
                // CancellationToken.None keeps label printing from being cancelled. A label
                // failure is only logged, so the terminal state already committed stands.
                await labelService.PrintCompletionLabelsAsync(sink, session, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.Process).Warning(
                    ex,
                    "Completion label actions failed for run {Run}; terminal state remains committed",
                    session.Name);
            }
        }

        /// <summary>
        /// Gets or creates the record for the key, then closes it. A run-level record (no
        /// cycleIndex) uses session.StartedAt as its start, and a cycle record uses the current
        /// time.
        /// </summary>
        private async Task<RunProductivityRecord> FinishRunProductivityAsync(
            DaqSession session,
            ProcedureContext context,
            IDaqAcquisitionStore store,
            string key,
            int? cycleIndex,
            bool hasQuantity,
            ProductivityOutcome outcome,
            DateTimeOffset completedAt,
            CancellationToken cancellationToken)
        {
            RunProductivityRecord record = await CreateRunProductivityAsync(
                session,
                context,
                store,
                key,
                cycleIndex,
                !cycleIndex.HasValue ? session.StartedAt : timeProvider.GetUtcNow(),
                cancellationToken);

            // Completion fields are filled only once, so a repeated call keeps the first
            // completion time, quantity and outcome. When hasQuantity is false the quantity is set
            // to 0.
            if (!record.IsCompleted)
            {
                record.IsCompleted = true;
                record.CompletedAt = completedAt;
                record.Quantity = hasQuantity ? record.Quantity : 0d;
                record.Outcome = outcome;
            }

            // The record returned is the one the store hands back from the upsert, not the local
            // instance.
            return await store.UpsertProductivityRecordAsync(record, cancellationToken);
        }

        private async Task ContinueMonitoringCore(CancellationToken cancellationToken)
        {
            // Holding sessionGate makes applying the monitor state and starting the monitor a
            // single step with respect to other holders of that gate.
            await sessionGate.WaitAsync(cancellationToken);
            try
            {
                await ApplyMonitorStateAsync(false, cancellationToken);
                EnsureMonitorStarted();
            }
            finally
            {
                sessionGate.Release();
            }
        }

        /// <summary>
        /// After a pause, reads every unit's interlock source again under the status gate and adds
        /// the units whose status changed to <paramref name="changedUnits"/>.
        /// </summary>
        private async Task ClearSessionStopInterlocksAsync(List<Guid> changedUnits, CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                changedUnits.AddRange(await PollStopInterlockAsync(cancellationToken));
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task ContinueStopInterlockMonitoringCoreAsync(CancellationToken cancellationToken)
        {
            var ids = new List<Guid>();
            try
            {
                // stopGate is taken before gate, and any other path that holds both needs the same
                // order.
                await stopGate.WaitAsync(cancellationToken);
                try
                {
                    await ClearSessionStopInterlocksAsync(ids, cancellationToken);
                    EnsureInterlockMonitorStarted();
                }
                finally
                {
                    stopGate.Release();
                }
            }
            finally
            {
                // CompleteSessions runs in the outer finally, so it also runs if a wait is
                // cancelled or polling throws. In that case it gets whatever ids were collected,
                // possibly none.
                CompleteSessions(ids);
            }
        }
    
        /// <summary>
        /// One sample taken outside the acquisition loop: the row goes to the run's evaluator,
        /// whose admission is kept so the caller can wait for the row to be judged.
        /// </summary>
        private sealed class AcquisitionState
        {
            /// <summary>
            /// Evaluator is null when the session has no evaluator, and RunRecipeAsync passes the
            /// callback only when it is set.
            /// </summary>
            public CriterionEvaluator? Evaluator;
            public EvaluationAdmission Result;

            public IReadOnlyCollection<RunCriterionWindowMarker> GetOpenedWindows(DaqAcquisition acquisition)
            {
                // This runs inside the worker's sampling call and blocks on SubmitAndWait. The
                // admission is stored so RunRecipeAsync can await its judgment afterwards.
                Result = Evaluator!.SubmitAndWait(acquisition);
                return Result.OpenedWindows;
            }
        }
    }
}
