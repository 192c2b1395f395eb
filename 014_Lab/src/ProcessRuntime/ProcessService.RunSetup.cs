/*
 * Checks edits to a process definition against the persisted one and the live counters, turns an
 * operator's input into ordered run metadata and acquisition columns, reads live values through
 * tag or variable bindings, and starts and releases runs. Per-unit occurrence state (counter
 * bumps, action gates, the shared cycleLimit and observation reasons) changes only while
 * actionGates is locked. ExecuteRun binds a run before resetting the unit's occurrences and undoes
 * the bind if the reset throws. ReleaseRunState sends a session with a unit through
 * RefreshOccurrenceState and DetachUnit, and removes the session's maps itself only for sessions
 * without a unit.
 */
using System.Collections.Concurrent;
using System.Linq;
using Admission;
using App.Mqtt;
using Lab.Desktop.Application.Models;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Repository;
using Entity = Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{

    private void CollectLatchedUnits(ISet<Guid> unitIds)
    {
        // The set is filled while syncRoot is held, so it is read in one piece; an id already in
        // the set is simply not added twice.
        lock (syncRoot)
        {
            foreach (var (id, state) in cachedSettings)
            {
                if (state.Latched) unitIds.Add(id);
            }
        }
    }

    private static void ValidateSequentialCounters(Entity candidate, Entity? persisted, IReadOnlyList<MetadataCounterState> currentCounters)
    {
        foreach (var field in candidate.MetadataFields)
        {
            // Every candidate field has its sequential configuration checked, including new ones
            // and non-sequential ones, before the counter check below.
            var refusal = field.ValidateSequentialConfiguration();
            if (refusal is not null) throw new ProcessConfigurationException(refusal);
            if (field.Kind != MetadataFieldKind.Sequential) continue;
            var old = persisted?.FindMetadataField(field.Id);
            // Counters are compared only when the field was already sequential with the same
            // counter scope; a new field, a kind change or a scope change passes without a counter
            // check.
            if (old is null || old.Kind != MetadataFieldKind.Sequential || old.CounterScope != field.CounterScope) continue;
            // A counter of the field blocks the edit when its next value no longer fits the
            // field's digits.
            var counter = currentCounters.FirstOrDefault(c => c.MetadataFieldId == field.Id && c.NextValue > field.MaximumCounterValue);
            if (counter is not null) throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.SequentialCounterDigitsBelowNextValue, field.Name, counter.NextValue));
        }
    }

    private void ValidateStopInterlocks(Entity? persisted, Entity candidate, IReadOnlySet<Guid> matchedUnitIds)
    {
        // A new definition, or one sharing no unit with matchedUnitIds, has nothing protected and
        // passes.
        if (persisted is null) return;
        var oldUnits = persisted.Units.Where(u => matchedUnitIds.Contains(u.Id))
            .ToDictionary(u => u.Id);
        if (oldUnits.Count == 0) return;
        // Turning the stop interlock off is refused only when at least one matched unit exists.
        if (persisted.StopInterlockEnabled && !candidate.StopInterlockEnabled)
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.ProtectedInterlockDisableRefused));
        foreach (var oldUnit in oldUnits.Values)
        {
            var newUnit = candidate.FindUnit(oldUnit.Id)
                ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.ProtectedUnitRemovalRefused, oldUnit.Name));
            // Each matched unit must still exist under the same id, and its interlock source must
            // observe the same thing in the old and the new definition.
            if (!persisted.StopInterlockSourceFor(oldUnit)
                .SameObservation(candidate.StopInterlockSourceFor(newUnit)))
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.ProtectedUnitInterlockChangeRefused, oldUnit.Name));
        }
    }

    /// <summary>Reads the current value of a bound tag or variable, or null when it is unbound,
    /// unresolved or not good.</summary>
    public object? ReadBoundValue(ChannelBinding? binding, ApplicationDataType dataType)
    {
        if (binding is null) return null;
        // A binding is checked for a tag first, so a binding that reports both is read as a tag.
        if (binding.BindsToTag)
        {
            var tag = communicationService.ResolveTagByKey(binding.TagKey);
            if (tag is null) return null;
            // The tag is refreshed before its snapshot is taken, so the returned value is as
            // current as RefreshTag makes it.
            communicationService.RefreshTag(tag);
            var snapshot = tag.Snapshot();
            return snapshot.Good
                ? ApplicationDataConverter.ConvertTagValue(snapshot, dataType)
                : null;
        }
        if (binding.BindsToVariable)
        {
            var variable = logicRuntime.ResolveVariableByKey(binding.VariableKey);
            if (variable is null) return null;
            var snapshot = variable.Snapshot();
            return snapshot.Good
                ? ApplicationDataConverter.ConvertVariableValue(snapshot, dataType)
                : null;
        }
        return null;
    }

    /// <summary>
    /// The ordered metadata of a unit's loaded procedure, each matched to what the operator
    /// supplied by its exact name. A required field with no value is refused.
    /// </summary>
    private static List<RunMetadataValue> BuildRunMetadata(ProcedureContext context,
        IReadOnlyDictionary<string, string>? metadata, DecimalSeparatorStyle decimalRule, bool editable = false,
        IReadOnlyCollection<Guid>? includedSequentialFieldIds = null)
    {
        var values = new List<RunMetadataValue>();
        // The list follows OrderedMetadataFields, so its order comes from the procedure and not
        // from the caller's dictionary.
        foreach (var field in context.Procedure.OrderedMetadataFields)
        {
            // A sequential value is not taken from the caller.
            if (field.Kind == MetadataFieldKind.Sequential)
            {
                // A null includedSequentialFieldIds keeps every sequential field; a non-null one
                // drops any field it lacks, and a required field that is dropped is refused.
                if (includedSequentialFieldIds is not null && !includedSequentialFieldIds.Contains(field.Id))
                {
                    if (field.Required) throw new ProcessConfigurationException(ProcedureRefusal
                        .For(ProcedureRefusalReason.MetadataFieldRequired, field.Name));
                    continue;
                }
                SequentialMetadataFormatter.Format(field, 0, DateTimeOffset.Now,
                    context.Unit.Code, context.Procedure.Code);
                // Sequential fields are never added to the returned list.
                continue;
            }

            string? value = null;
            metadata?.TryGetValue(field.Name, out value);
            // Whitespace-only counts as missing, and other input is trimmed: "  12,5 " becomes
            // "12,5" before the numeric check.
            value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (field.Required && value is null)
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.MetadataFieldRequired, field.Name));
            if (value is not null && field.Kind == MetadataFieldKind.Numeric)
            {
                // A metadata number takes the decimal separator the installation uses.
                if (!StationDecimal.TryNormalize(value, decimalRule, out var normalized))
                    throw new ProcessConfigurationException(
                        ProcedureRefusal.For(ProcedureRefusalReason.MetadataFieldMustBeNumeric, field.Name));
                // The stored value is the normalized form, not what the operator typed.
                value = normalized;
            }

            // While editing, an optional field left empty is not listed.
            if (editable && !field.Required && value is null) continue;

            // Outside editing, an optional field with no value is still listed, with a null Value.
            values.Add(new RunMetadataValue
            {
                SourceMetadataFieldId = field.Id,
                Name = field.Name,
                Value = value,
                Kind = field.Kind,
                Order = field.Order
            });
        }
        return values;
    }

    private IReadOnlyList<DaqColumn> BuildDaqColumns(ProcedureContext context)
    {
        // With no datalog there are no channels, and the result is empty.
        var channels = context.Datalog?.OrderedChannels ?? Array.Empty<DatalogChannel>();
        var columns = new List<DaqColumn>(channels.Count);
        // Exactly one column is added per datalog channel in channel order, so column positions
        // line up with the channels.
        foreach (var channel in channels)
        {
            var processChannel = context.Model.FindChannel(channel.ChannelId);
            // A binding is resolved only when the channel is found in the model, so processChannel
            // is set whenever binding is not null.
            var binding = processChannel is null ? null : context.Model.ResolveBinding(processChannel, context.Unit);
            if (binding is not null && binding.BindsToTag)
            {
                var tag = communicationService.ResolveTagByKey(binding.TagKey);
                if (tag is not null)
                {
                    columns.Add(DaqColumn.ForTag(tag, processChannel!.DataType));
                    continue;
                }
            }
            if (binding is not null && binding.BindsToVariable)
            {
                var variable = logicRuntime.ResolveVariableByKey(binding.VariableKey);
                if (variable is not null)
                {
                    columns.Add(DaqColumn.ForVariable(variable));
                    continue;
                }
            }
            // A channel that is missing, unbound or whose tag or variable can't be resolved still
            // takes its slot as an Unbound column.
            columns.Add(DaqColumn.Unbound);
        }
        return columns;
    }

    private void ExecuteRun(DaqSession session, ProcedureContext context, IDaqAcquisitionStore store,
        RenameTarget target, RunPreparationToken? preparation = default, bool resume = false)
    {
        BindRun(target, session, context, store, preparation, resume);
        try
        {
            // If the reset throws, for instance through its checked increments, the bind is undone
            // before the exception passes on, so no half-started run stays bound.
            ResetUnitOccurrences(context);
        }
        catch
        {
            UnbindRun(target, session.Id);
            throw;
        }
        // Evaluation evidence for the unit is dropped only after binding and the reset have both
        // succeeded.
        evaluationEvidence.TryRemove(context.Unit.Id, out _);
    }

    private void ReleaseRunState(Guid sessionId)
    {
        // These two entries are removed for every session, tied to a unit or not.
        flaggedUnits.TryRemove(sessionId, out _);
        frozenMetadata.TryRemove(sessionId, out _);
        // A session still tied to a unit goes through RefreshOccurrenceState and returns early:
        // DetachUnit removes its store, run context and session entries there, with the unit's
        // lease. Only sessions without a unit are removed here.
        if (sessions.TryGetValue(sessionId, out var session) && session.UnitId is { } unitId)
        {
            RefreshOccurrenceState(unitId, sessionId);
            return;
        }
        acquisitionStores.TryRemove(sessionId, out _);
        activeRuns.TryRemove(sessionId, out _);
        sessions.TryRemove(sessionId, out _);
    }

    private void RefreshOccurrenceState(Guid unitId, Guid sessionId)
    {
        DeferredAction? release;
        lock (actionGates)
        {
            // When DetachUnit reports nothing to detach, no occurrence state is touched and no
            // release runs.
            if (!DetachUnit(unitId, sessionId, out release)) return;
            // Bumping the unit's counter value sets apart what comes after this point; a first
            // bump on a unit with no entry stores 1.
            nextCounterValues[unitId] = checked(nextCounterValues.GetValueOrDefault(unitId) + 1);
            // The keys are copied to a list first, so removal does not walk the collection it
            // changes.
            foreach (var key in actionGates.Keys.Where(k => k.Item2 == unitId).ToList())
            {
                actionGates.Remove(key);
            }
            cycleLimit = checked(cycleLimit + 1);
            foreach (var key in EnumerateOccurrenceKeys(unitId))
            {
                // A key already marked DefinitionChanged keeps that reason; every other key of the
                // unit is set to RunStarted.
                if (observationReasons.GetValueOrDefault(key) != OccurrenceObservationReason.DefinitionChanged)
                    observationReasons[key] = OccurrenceObservationReason.RunStarted;
            }
            ClearUnitOccurrenceErrors(unitId);
        }
        // The deferred release runs after the lock is left, so its work never runs while
        // actionGates is held.
        release?.Release();
    }

    /// <summary>The occurrence keys configured for the unit, as a copy.</summary>
    private List<(Guid, Guid)> EnumerateOccurrenceKeys(Guid unitId)
        => [.. lastSettings.Keys.Where(key => key.Item2 == unitId)];

    private void ResetUnitOccurrences(ProcedureContext context)
    {
        lock (actionGates)
        {
            var unitId = context.Unit.Id;
            // This bump and the gate clearing repeat RefreshOccurrenceState, so both starting and
            // releasing a run move the unit's counter on.
            nextCounterValues[unitId] = checked(nextCounterValues.GetValueOrDefault(unitId) + 1);
            foreach (var key in actionGates.Keys.Where(k => k.Item2 == unitId).ToList())
            {
                actionGates.Remove(key);
            }
            ClearUnitOccurrenceErrors(unitId);
            cycleLimit = checked(cycleLimit + 1);
            // Only enabled occurrences armed Always are tracked here, and their reason is set to
            // RunStarted even when it was DefinitionChanged before.
            foreach (var occurrence in context.Model.Occurrences
                .Where(o => o.Enabled && o.ArmedMode == OccurrenceArmedMode.Always))
            {
                var key = (occurrence.Id, unitId);
                trackedOccurrenceKeys.Add(key);
                observationReasons[key] = OccurrenceObservationReason.RunStarted;
            }
        }
    }
}
