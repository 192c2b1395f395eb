/*
 * Keeps each process unit's stop-interlock standing in step with the process models and turns held
 * units into write blocks on the sources they write. RefreshInterlocks reconciles the cached
 * per-unit states with the units the models list. RefreshInterlocks and the status-list
 * ApplyStatusChanges both pass new statuses through ApplyStatuses, which commits them under
 * syncRoot and then derives the write blocks again through RebuildSnapshot. RebuildSnapshot skips
 * that work while its recorded inputs still match; otherwise BuildWriteBlocks groups units by
 * bound source and hands the blocks to the source lock registry.
 */
using System.Globalization;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;

#pragma warning disable CS1591

namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {
        // Drops the states of units that left the models, re-arms units whose interlock definition changed and adds the new
        // ones. Returns every unit whose standing changed.
        private List<Guid> RefreshInterlocks()
        {
            // Materialized before the lock is taken, so the model walk runs outside syncRoot and
            // the id set and the loop below see the same units.
            List<(ProcessModel Model, Unit Unit)> units = EnumerateModelUnits().ToList();
            HashSet<Guid> unitIds = units.Select(pair => pair.Unit.Id).ToHashSet();
            List<Guid> changed = new();
            // Changes and additions are only gathered here; state.Status and cachedSettings take
            // them later inside the commit that ApplyStatuses runs, after any tripping status has
            // been published.
            List<StatusChange> changes = new();
            List<(Guid UnitId, InterlockState State)> additions = new();

            lock (syncRoot)
            {
                // ToList copies the stale keys first, so removing entries does not alter the
                // collection being enumerated. A removed unit is reported as changed although no
                // status is built for it.
                foreach (Guid unitId in cachedSettings.Keys.Where(id => !unitIds.Contains(id)).ToList())
                {
                    cachedSettings.Remove(unitId);
                    changed.Add(unitId);
                }

                foreach ((ProcessModel model, Unit unit) in units)
                {
                    InterlockSignature signature = InterlockSignature.Create(model, unit);
                    if (cachedSettings.TryGetValue(unit.Id, out InterlockState? state))
                    {
                        // On a signature mismatch the unit is re-armed. Clearing HasSeenGood makes
                        // EvaluateState report a missing reading as Unavailable again rather than
                        // Tripped, until a good reading arrives.
                        if (!state.Signature.MatchesObservation(signature))
                        {
                            state.Signature = signature;
                            state.HasSeenGood = false;
                            // Built with no reading, so a latched unit stays Tripped and any other
                            // unit becomes Unavailable.
                            StopInterlockStatus status = BuildInterlockStatus(model, unit, InterlockInputs.ForSource(null),
                                state.Latched ? StopInterlockState.Tripped : StopInterlockState.Unavailable);
                            // Only a status that differs from the stored one is recorded. For
                            // example, an unlatched unit that was already Unavailable is re-armed
                            // but not returned as changed.
                            if (status != state.Status)
                            {
                                changes.Add(new StatusChange(state, status));
                                changed.Add(unit.Id);
                            }
                        }
                    }
                    else
                    {
                        // A new unit starts Unavailable, and its state enters cachedSettings only
                        // when the commit runs.
                        additions.Add((unit.Id, new InterlockState
                        {
                            Signature = signature,
                            Status = BuildInterlockStatus(model, unit, InterlockInputs.ForSource(null), StopInterlockState.Unavailable)
                        }));
                        changed.Add(unit.Id);
                    }
                }
            }

            // When units were only removed, nothing is applied and no rebuild runs here, yet the
            // removed ids are still returned.
            if (changes.Count > 0 || additions.Count > 0)
            {
                List<StopInterlockStatus> statuses = new();
                statuses.AddRange(changes.Select(change => change.Status));
                statuses.AddRange(additions.Select(addition => addition.State.Status));
                ApplyStatuses(new ListReadOnlyWrapper<StopInterlockStatus>(statuses), () =>
                {
                    foreach (StatusChange change in changes)
                    {
                        change.Runtime.Status = change.Status;
                    }

                    foreach ((Guid unitId, InterlockState state) in additions)
                    {
                        cachedSettings[unitId] = state;
                    }
                });
            }

            return changed;
        }

        private void EnsureInterlockMonitorStarted()
        {
            // A start is skipped while stopping or while the previous task is still running; a
            // finished or faulted task is replaced by a new one.
            if (isStopping || interlockMonitorTask is { IsCompleted: false })
            {
                return;
            }

            interlockMonitorCancellation = new CancellationTokenSource();
            interlockMonitorTask = Task.Run(RunInterlockMonitorAsync);
        }

        private Task ReportMonitorFaultAsync(CancellationToken cancellationToken)
        {
            // Reports under the stop-interlock monitor name with error severity, handing
            // RunMonitorPassAsync the recovery loop and the retry interval.
            return RunMonitorPassAsync(StopInterlockMonitorName, localizer["Interlock_MonitorConsequence"].Value,
                NotificationSeverity.Error, retryInterval, RunRecoveryLoopAsync, cancellationToken);
        }

        internal Task ScanInterlocksAsync(CancellationToken cancellationToken = default)
        {
            return ScanAsync(true, cancellationToken);
        }

        private void CompleteSessions(IEnumerable<Guid> unitIds)
        {
            // Distinct raises statusChanged once per unit even when an id is listed several times;
            // nothing is raised when there is no subscriber.
            foreach (Guid unitId in unitIds.Distinct())
            {
                statusChanged?.Invoke(this, unitId);
            }
        }

        internal bool IsMonitorIdle()
        {
            // Wait(0) tries the gate without blocking. If a pass holds it, the monitor is busy;
            // otherwise the gate is released at once. The answer can be stale as soon as it
            // returns.
            if (!gate.Wait(0))
            {
                return false;
            }

            gate.Release();
            return true;
        }

        // A latched interlock stays tripped until its source reads good and clear; an unlatched one that has read good once
        // counts a lost reading as a trip.
        private static StopInterlockState EvaluateState(InterlockState state, StopInterlockSource source, InterlockInputs inputs)
        {
            // A latched state never returns Normal. With TripWhenTrue true, a good false reading
            // gives AwaitingReset, while a true or bad reading gives Tripped.
            if (state.Latched)
            {
                return inputs.QualityGood && inputs.Value is bool latchedValue && latchedValue != source.TripWhenTrue
                    ? StopInterlockState.AwaitingReset
                    : StopInterlockState.Tripped;
            }

            // For an unlatched unit that has never read good, a bad reading gives Unavailable.
            // After one good reading, the same bad reading gives Tripped.
            if (!inputs.QualityGood || inputs.Value is not bool value)
            {
                return state.HasSeenGood ? StopInterlockState.Tripped : StopInterlockState.Unavailable;
            }

            // Setting HasSeenGood is a side effect on the cached state, so the next missing
            // reading counts as a trip.
            state.HasSeenGood = true;
            return value == source.TripWhenTrue ? StopInterlockState.Tripped : StopInterlockState.Normal;
        }

        private InterlockInputs ReadSource(StopInterlockSource source)
        {
            // A tag id takes precedence when both a tag and a variable are set.
            if (source.TagId is Guid tagId)
            {
                Tag? tag = communicationService.ResolveTagById(tagId);
                if (tag is null)
                {
                    return InterlockInputs.ForSource(localizer["Source_RemovedTag"].Value);
                }

                communicationService.RefreshTag(tag);
                TagSnapshot snapshot = tag.Snapshot();
                bool? value = snapshot.ValueToBool();
                // Quality counts as good only when the snapshot is good and its value converts to
                // a bool. The alias is preferred over the name for display.
                return new InterlockInputs(tag.Alias ?? tag.Name, value, snapshot.Good && value.HasValue);
            }

            if (source.VariableId is Guid variableId)
            {
                // The variable is looked up by the string form of its Guid.
                VariableDefinition? variable = ((ILogicVariableRegistry)logicRuntime).ResolveVariableByKey(variableId.ToString());
                if (variable is null)
                {
                    return InterlockInputs.ForSource(localizer["Source_RemovedVariable"].Value);
                }

                VariableSnapshot snapshot = variable.Snapshot();
                bool? value = snapshot.ValueToBool();
                return new InterlockInputs(variable.Name, value, snapshot.Good && value.HasValue);
            }

            // Neither a tag nor a variable is set, so the inputs carry only a message and no
            // reading.
            return InterlockInputs.ForSource(localizer["Source_NotConfigured"].Value);
        }

        private void ApplyStatusChanges(IReadOnlyList<StatusChange> changes)
        {
            List<StopInterlockStatus> statuses = new();
            statuses.AddRange(changes.Select(change => change.Status));
            ApplyStatuses(new ListReadOnlyWrapper<StopInterlockStatus>(statuses), () =>
            {
                foreach (StatusChange change in changes)
                {
                    change.Runtime.Status = change.Status;
                }
            });
        }

        // Tripping statuses reach the write blocks before they are committed, so a denial never lags behind its trip.
        private void ApplyStatuses(IReadOnlyList<StopInterlockStatus> statuses, Action commit)
        {
            // Only Tripped statuses are published early; every other status becomes visible
            // through the rebuild after the commit.
            List<StopInterlockStatus> tripping = statuses.Where(status => status.State == StopInterlockState.Tripped).ToList();
            if (tripping.Count > 0)
            {
                lock (syncRoot)
                {
                    foreach (StopInterlockStatus status in tripping)
                    {
                        interlockStatuses[status.UnitId] = status;
                    }
                }

                try
                {
                    // This rebuild runs outside syncRoot and sees the tripping units before their
                    // states are committed.
                    RebuildSnapshot();
                }
                finally
                {
                    // The commit runs even if the early rebuild throws. The temporary entries are
                    // removed in every case, so interlockStatuses holds them only for this window.
                    lock (syncRoot)
                    {
                        try
                        {
                            commit();
                        }
                        finally
                        {
                            foreach (StopInterlockStatus status in tripping)
                            {
                                interlockStatuses.Remove(status.UnitId);
                            }
                        }
                    }
                }
            }
            else
            {
                lock (syncRoot)
                {
                    commit();
                }
            }

            // This second rebuild reflects the committed statuses. If the early rebuild threw, the
            // exception leaves before this point.
            RebuildSnapshot();
        }

        private void RebuildSnapshot()
        {
            // The models are read once into a local so the whole derivation works on one list.
            IReadOnlyList<ProcessModel> models = processModels;
            IReadOnlyList<Device> devices = communicationService.Connector.Devices;
            // The culture is part of the recorded inputs because the block labels come from the
            // localizer.
            CultureInfo culture = CultureInfo.CurrentUICulture;
            List<Guid> unitIds = CollectUnitsAwaitingInterlock(models);
            List<Guid> runOwners = ApplyStatusChanges(unitIds);

            InterlockBlockInputs? previous = monitorState;
            // An unchanged set of inputs leaves the registry as it is. A null monitorState, which
            // the model overload sets, always forces a rebuild.
            if (previous is not null
                && previous.Matches(models, devices, culture, unitIds, runOwners, (ILogicVariableRegistry)logicRuntime))
            {
                return;
            }

            Dictionary<string, Tag> tags = new(StringComparer.Ordinal);
            Dictionary<string, VariableDefinition> variables = new(StringComparer.Ordinal);
            Dictionary<object, SourceWriteBlock> blocks = BuildWriteBlocks(models, unitIds, tags, variables);
            // The registry's whole interlock block set is replaced, not merged.
            sourceLockRegistry.ReplaceInterlockBlocks(new ArrayReadOnlyList<SourceWriteBlock>(blocks.Values.ToArray()));
            monitorState = new InterlockBlockInputs(models, devices, culture, unitIds, runOwners, variables);
        }

        // Blocks for the current and the incoming models together, so no source is released while a change is applied. The
        // shared lookups make one source resolve to the same key in both derivations.
        private void ApplyStatusChanges(IReadOnlyList<ProcessModel> models)
        {
            IReadOnlyList<ProcessModel> current = processModels;
            Dictionary<string, Tag> tags = new(StringComparer.Ordinal);
            Dictionary<string, VariableDefinition> variables = new(StringComparer.Ordinal);
            Dictionary<object, SourceWriteBlock> blocks = BuildWriteBlocks(current, CollectUnitsAwaitingInterlock(current), tags, variables);

            foreach ((object source, SourceWriteBlock block) in BuildWriteBlocks(models, CollectUnitsAwaitingInterlock(models), tags, variables))
            {
                // A source already blocked keeps its existing block with the owner lists united.
                // For example, owner A from the current models and owner B from the incoming ones
                // gives a block owned by A and B.
                blocks[source] = blocks.TryGetValue(source, out SourceWriteBlock? existing)
                    ? existing with
                    {
                        AuthorizedOwnerIds = new ListReadOnlyWrapper<Guid>(existing.AuthorizedOwnerIds.Union(block.AuthorizedOwnerIds).ToList())
                    }
                    : block;
            }

            // Clearing monitorState stops the next RebuildSnapshot from skipping, so it replaces
            // this union with blocks for the models then in force.
            monitorState = null;
            sourceLockRegistry.ReplaceInterlockBlocks(new ArrayReadOnlyList<SourceWriteBlock>(blocks.Values.ToArray()));
        }

        private void RebuildSafely()
        {
            try
            {
                RebuildSnapshot();
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed so the caller's own error path goes on.
                AppLog.For(LogSource.Process).Error(ex,
                    "The interlock write denial could not be derived again after a failed configuration change; the monitor's next pass derives it");
            }
        }

        // A source is blocked only when every unit writing to it is held by its interlock; the runs on those units keep write access.
        private Dictionary<object, SourceWriteBlock> BuildWriteBlocks(IReadOnlyList<ProcessModel> models, IReadOnlyList<Guid> unitIds,
            Dictionary<string, Tag> tags, Dictionary<string, VariableDefinition> variables)
        {
            HashSet<Guid> heldUnitIds = unitIds.ToHashSet();
            // Sources are keyed by reference, so the shared tag and variable lookups decide which
            // bindings count as one source.
            Dictionary<object, List<(ProcessModel Model, Unit Unit)>> usages = new(ReferenceEqualityComparer.Instance);

            foreach (ProcessModel model in models)
            {
                // Only channels whose role is writable can lead to a block.
                List<ProcessChannel> channels = model.Channels.Where(channel => channel.Role.IsWritable()).ToList();
                foreach (Unit unit in model.Units)
                {
                    foreach (ProcessChannel channel in channels)
                    {
                        object? source = ResolveBindingValue(model.ResolveBinding(channel, unit), tags, variables);
                        if (source is null)
                        {
                            continue;
                        }

                        if (!usages.TryGetValue(source, out List<(ProcessModel Model, Unit Unit)>? users))
                        {
                            users = new();
                            usages[source] = users;
                        }

                        // A unit binding one source through several channels is counted once.
                        // Because the match is by unit id, the same id met in two models is also
                        // counted once.
                        if (!users.Any(user => user.Unit.Id == unit.Id))
                        {
                            users.Add((model, unit));
                        }
                    }
                }
            }

            Dictionary<object, SourceWriteBlock> blocks = new(ReferenceEqualityComparer.Instance);
            foreach ((object source, List<(ProcessModel Model, Unit Unit)> users) in usages)
            {
                // If units U1 and U2 both write a source and only U1 is held, the source stays
                // open; it is blocked once both are held.
                if (users.All(user => heldUnitIds.Contains(user.Unit.Id)))
                {
                    // Owners are the ids of active sessions on the holding units; a unit without
                    // an active session adds none.
                    List<Guid> ownerIds = users
                        .Select(user => FindActiveSession(user.Unit.Id))
                        .OfType<DaqSession>()
                        .Select(session => session.Id)
                        .Distinct()
                        .ToList();
                    string unitNames = string.Join(", ", users.Select(user => user.Unit.Name).Distinct());
                    blocks[source] = new SourceWriteBlock(source, localizer["Interlock_LockLabel", unitNames].Value, ownerIds);
                }
            }

            return blocks;
        }
    }
}
