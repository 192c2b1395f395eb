/*
 * Nested helper types for the process service: run snapshots, action and trigger records, cache
 * entries, a run key, a productivity queue context, and ActiveRun, which tracks a run's outcome
 * without locks. ActiveRun packs its outcome into one int where a higher outcome value overrides a
 * lower one and a high flag bit freezes it. It keeps the first failure cause it receives and
 * lazily starts its completion task, which runs the start callback at most once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;

namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {
        private sealed partial record RunSnapshot
        {
            /// <summary>
            /// Supports positional deconstruction, so callers can unpack a snapshot into its
            /// procedure name, metadata and criterion results in one statement.
            /// </summary>
            public void Deconstruct(out string procedureName, out IReadOnlyList<RunMetadataValue> metadata, out IReadOnlyList<RunCriterionResult> criterionResults)
            {
                procedureName = ProcedureName;
                metadata = Metadata;
                criterionResults = CriterionResults;
            }
        }

        private sealed record ProcessActionEntry(Guid CommandId, string GroupName, Guid? LogicActionId, RunVerdictFilter VerdictFilter);

        private sealed record TriggerContext(ProcessActionTrigger Trigger, string UnitName, IReadOnlyList<ProcessActionEntry> Actions);

        private sealed record EvaluationFailure(string OccurrenceName, string UnitName, OccurrenceConditionError Error);

        private sealed record UnitCacheEntry(IReadOnlyList<ProductivityProjectionRow> Rows, UnitProductivitySnapshot Today, UnitProductivitySnapshot Rolling, DateTimeOffset NextExpirationAt, bool RequiresReload);

        /// <summary>
        /// A record struct compares by value over both fields, so two keys with the same session id
        /// and occurrence key match as one Queued dictionary entry.
        /// </summary>
        private readonly record struct RunKey(Guid SessionId, string OccurrenceKey);

        private sealed class ProductivityContext
        {
            public Dictionary<RunKey, RunProductivityRecord> Queued { get; } = new Dictionary<RunKey, RunProductivityRecord>();

            public bool Running { get; set; }

            /// <summary>
            /// Starts already completed, so awaiting Drained before anything is queued returns at
            /// once.
            /// </summary>
            public TaskCompletionSource<bool> Drained { get; set; } = CreateCompletedSource();

            private static TaskCompletionSource<bool> CreateCompletedSource()
            {
                TaskCompletionSource<bool> source = ProcessService.CreateDrainSignal();
                source.SetResult(true);
                return source;
            }
        }

        private sealed partial class ActiveRun
        {
            /// <summary>
            /// This is 2^30. It is OR-ed into disposition so the low bits still hold the outcome:
            /// outcome 2 sealed is stored as 1073741826, and ToDisposition masks it back to 2.
            /// RunOutcome values must stay below this bit.
            /// </summary>
            private const int SealedBit = 1073741824;
            private int disposition;
            private RunActor stoppedBy;
            private const int NoFailure = -1;
            /// <summary>
            /// -1 stands for no cause, so the nullable cause fits in an int that Interlocked can
            /// update.
            /// </summary>
            private int failureCause = NoFailure;
            private readonly Lazy<Task> completionTask;

            public ActiveRun(RunOutcome disposition, Func<ActiveRun, Task> start, RunActor stoppedBy = null, RunFailureCause? failureCause = default)
            {
                RunStartContext context = new RunStartContext();
                context.Callback = start;
                context.Owner = this;
                this.disposition = (int)disposition;
                this.stoppedBy = stoppedBy;
                if (failureCause.HasValue)
                {
                    this.failureCause = (int)failureCause.GetValueOrDefault();
                }
                // ExecutionAndPublication ensures the start callback runs at most once, even if
                // several threads read Completion.Value at the same time.
                completionTask = new Lazy<Task>(new Func<Task>(context.Run), LazyThreadSafetyMode.ExecutionAndPublication);
            }

            public Lazy<Task> Completion => completionTask;

            public RunOutcome Disposition => ToDisposition(Volatile.Read(ref disposition));

            public RunActor StoppedBy => Volatile.Read(ref stoppedBy);

            public RunFailureCause? FailureCause
            {
                get
                {
                    int cause = Volatile.Read(ref failureCause);
                    if (cause != NoFailure)
                    {
                        return (RunFailureCause)cause;
                    }
                    return null;
                }
            }

            public void Stop(RunOutcome outcome, RunActor actor = null, RunFailureCause? cause = default)
            {
                if (cause.HasValue)
                {
                    // The exchange only succeeds while no cause is stored, so the first cause
                    // wins. The cause is kept even if the outcome change below is rejected.
                    Interlocked.CompareExchange(ref failureCause, (int)cause.GetValueOrDefault(), NoFailure);
                }
                int requested = (int)outcome;
                int current;
                do
                {
                    current = Volatile.Read(ref disposition);
                    // An outcome can only be raised. With current 1, a request for 3 stores 3, but
                    // a later request for 1 is ignored. A sealed run ignores every request, and if
                    // another thread changes the value mid-way, the exchange fails and the loop
                    // rereads.
                    if ((current & SealedBit) != 0 || (int)ToDisposition(current) >= requested)
                    {
                        return;
                    }
                }
                while (Interlocked.CompareExchange(ref disposition, requested, current) != current);
                // The actor is recorded only by a call that actually raised the outcome. A null
                // actor leaves any earlier actor in place.
                if (actor is not null)
                {
                    Volatile.Write(ref stoppedBy, actor);
                }
            }

            /// <summary>
            /// Sets the sealed bit with a retrying exchange and returns the outcome that was in
            /// place at that moment; from then on Stop has no effect. A second Seal finds the bit
            /// already set and returns the same outcome.
            /// </summary>
            public RunOutcome Seal()
            {
                int current;
                do
                {
                    current = Volatile.Read(ref disposition);
                }
                while ((current & SealedBit) == 0 && Interlocked.CompareExchange(ref disposition, current | SealedBit, current) != current);
                return ToDisposition(current);
            }

            private static RunOutcome ToDisposition(int value)
            {
                return (RunOutcome)(value & ~SealedBit);
            }

            private sealed partial class RunStartContext
            {
                public Func<ActiveRun, Task> Callback;
                public ActiveRun Owner;

                public Task Run() => Callback(Owner);
            }
        }
    }
}
