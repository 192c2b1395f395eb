namespace Admission;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Process.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Address conventions under an enabled process.
///
/// <para>
/// All values live under a single process tree. Live command overrides stay beneath
/// <see cref="ProcessAddress(ProcessModel, string)"/>. Captured evaluations and metadata live under a distinct
/// <see cref="LastRunSegment"/> subtree of that same process. Productivity summaries live under a
/// distinct <c>.Productivity</c> subtree of each unit.
/// </para>
/// </summary>
internal static class ProcessTagAddresses
{
    /// <summary>Root segment of a process's captured evaluation subtree.</summary>
    internal const string LastRunSegment = "LastRun";

    /// <summary>Group segment of metadata captured on the last run.</summary>
    internal const string MetadataSegment = "Metadata";

    /// <summary>Group segment of evaluations captured on the last run.</summary>
    internal const string EvaluationsSegment = "Evaluations";

    /// <summary>Builds the snapshot root for one physical unit.</summary>
    internal static string UnitAddress(ProcessModel process, Unit unit) =>
        ProcessAddress(process, TagAddressing.Segment(unit.Name));

    /// <summary>Builds a process-owned relative snapshot root from a logic address segment.</summary>
    internal static string ProcessAddress(ProcessModel process, string segment) =>
        "Process." + TagAddressing.Segment(process.Name) + "." + segment;

    /// <summary>Builds the address of one channel beneath a unit segment.</summary>
    internal static string ChannelAddress(ProcessModel process, string unitSegment, ProcessChannel channel) =>
        ProcessAddress(process, unitSegment) + ".Channels." + TagAddressing.Segment(channel.Name);

    /// <summary>Builds the address of one channel beneath a physical unit.</summary>
    internal static string UnitChannelAddress(ProcessModel process, Unit unit, ProcessChannel channel) =>
        ChannelAddress(process, TagAddressing.Segment(unit.Name), channel);

    /// <summary>Resolves the process and unit named by the first two segments of a process logic address.</summary>
    internal static (ProcessModel Process, Unit Unit)? FindUnitByAddress(
        IEnumerable<ProcessModel> processes,
        LogicAddress? address)
    {
        // Only process-rooted addresses with at least a process segment and a unit segment can
        // name a unit. Any further segments are ignored here.
        if (address is null || address.Root != LogicRoot.Process || address.Segments.Count < 2)
        {
            return null;
        }

        // Both segments are compared ordinally against TagAddressing.Segment of each name, so
        // callers must pass already-segmented text rather than raw display names.
        string processSegment = address.Segments[0];
        string unitSegment = address.Segments[1];
        foreach (ProcessModel process in processes)
        {
            // Processes whose segment differs are skipped but the search does not stop. If two
            // processes share a segment, the first one that contains a matching unit wins.
            if (!string.Equals(TagAddressing.Segment(process.Name), processSegment, StringComparison.Ordinal))
            {
                continue;
            }

            foreach (Unit unit in process.Units)
            {
                // Within one process, the first unit whose segment matches is returned. Unlike
                // FindUnique, this lookup does not reject duplicate unit segments.
                if (string.Equals(TagAddressing.Segment(unit.Name), unitSegment, StringComparison.Ordinal))
                {
                    return (process, unit);
                }
            }
        }

        // Also reached when the process segment matches but no unit in it does.
        return null;
    }

    /// <summary>Builds an address beneath the selected unit's Procedure snapshot.</summary>
    internal static string ProcedureAddress(
        ProcessModel process,
        string unitSegment,
        string childSegment) =>
        ProcessAddress(process, unitSegment) + ".Procedure." + childSegment;

    /// <summary>Builds the command area for one named command.</summary>
    internal static string CommandAddress(ProcessModel process, string unitSegment, string commandSegment) =>
        ProcessAddress(process, unitSegment) + ".Commands." + commandSegment;

    /// <summary>Builds the next-procedure selector for one metadata field.</summary>
    internal static string NextAddress(ProcessModel process, string unitSegment, MetadataField field) =>
        ProcessAddress(process, unitSegment) + ".Next." + TagAddressing.Segment(field.Name);

    /// <summary>Builds the persistent PLC productivity summary mailbox for one unit and period.</summary>
    internal static string ProductivitySummaryAddress(
        ProcessModel process,
        Unit unit,
        ProductivityPeriod period,
        string childSegment) =>
        $"{UnitAddress(process, unit)}.Productivity.{period}.Summary.{childSegment}";

    /// <summary>Builds one PLC productivity output mailbox for a V system or procedure.</summary>
    internal static string ProductivityOutputAddress(
        ProcessModel process,
        Unit unit,
        ProductivityPeriod period,
        string outputKey,
        string outputName) =>
        $"{UnitAddress(process, unit)}.Productivity.{period}.Outputs.{SegmentName(outputKey)}.{outputName}";

    /// <summary>Builds one PLC procedure counter mailbox for a V-system procedure.</summary>
    internal static string ProductivityProcedureAddress(
        ProcessModel process,
        Unit unit,
        ProductivityPeriod period,
        string procedureKey,
        string counterName) =>
        $"{UnitAddress(process, unit)}.Productivity.{period}.Procedures.{SegmentName(procedureKey)}.{counterName}";

    /// <summary>
    /// Builds an address beneath the captured values root of one unit.
    /// </summary>
    internal static string LastRunAddress(ProcessModel process, string unitSegment, string childSegment) =>
        $"{ProcessAddress(process, unitSegment)}.{LastRunSegment}.{childSegment}";

    /// <summary>Builds the captured address for one captured metadata value from the selected procedure.</summary>
    internal static string LastRunMetadataAddress(
        ProcessModel process,
        string unitSegment,
        MetadataField field) =>
        $"{ProcessAddress(process, unitSegment)}.{LastRunSegment}.{MetadataSegment}.{TagAddressing.Segment(field.Name)}";

    /// <summary>Builds the selected procedure's address for one metadata field.</summary>
    internal static string ProcedureMetadataAddress(
        ProcessModel process,
        string unitSegment,
        MetadataField field) =>
        $"{ProcessAddress(process, unitSegment)}.Procedure.{MetadataSegment}.{TagAddressing.Segment(field.Name)}";

    /// <summary>Builds one captured evaluation's root address from its segment.</summary>
    internal static string EvaluationAddress(
        ProcessModel process,
        string unitSegment,
        string evaluationSegment) =>
        $"{ProcessAddress(process, unitSegment)}.{LastRunSegment}.{EvaluationsSegment}.{evaluationSegment}";

    /// <summary>Builds one captured criterion-child address from already-derived capture segments.</summary>
    internal static string EvaluationFieldAddress(
        ProcessModel process,
        string unitSegment,
        string evaluationSegment,
        string criterionSegment,
        string childSegment) =>
        $"{EvaluationAddress(process, unitSegment, evaluationSegment)}.{criterionSegment}.{childSegment}";

    /// <summary>Returns the address segment of one evaluation.</summary>
    internal static string DefinitionKey(EvaluationDefinition evaluation) =>
        TagAddressing.Segment((evaluation.Name ?? string.Empty).Trim());

    /// <summary>Returns the user-facing name of one evaluation criterion.</summary>
    internal static string? CriterionName(ProcessModel process, EvaluationCriterion criterion)
    {
        // An explicit name wins over the channel name. For example, a criterion named "  Peak "
        // yields "Peak" even when its channel is called "Flow".
        if (!string.IsNullOrWhiteSpace(criterion.Name))
        {
            return criterion.Name.Trim();
        }

        // Falls back to the linked channel's name. The result is null when the channel cannot be
        // found, and such a criterion then has no address key.
        return process.FindChannel(criterion.ChannelId)?.Name;
    }

    /// <summary>Returns the address segment of one evaluation criterion.</summary>
    internal static string? CriterionKey(ProcessModel process, EvaluationCriterion criterion)
    {
        // The key is derived from the same resolved name used for display, so renaming a channel
        // changes the address of any unnamed criterion that falls back to it.
        string? name = CriterionName(process, criterion);
        // Returns no key when the name cannot be resolved, instead of segmenting an empty string.
        return name is null ? null : TagAddressing.Segment(name);
    }

    /// <summary>Finds the single evaluation with the given address segment, or null when none or several match.</summary>
    internal static EvaluationDefinition? FindEvaluation(
        ProcessModel process,
        string segment) =>
        FindUnique(process.Evaluations, definition =>
            string.Equals(DefinitionKey(definition), segment, StringComparison.Ordinal));

    /// <summary>Finds the single criterion with the given address segment, or null when none or several match.</summary>
    internal static EvaluationCriterion? FindCriterion(
        ProcessModel process,
        EvaluationDefinition evaluation,
        string segment) =>
        FindUnique(evaluation.Criteria, criterion =>
            string.Equals(CriterionKey(process, criterion), segment, StringComparison.Ordinal));

    /// <summary>Finds the single metadata field with the given address segment, or null when none or several match.</summary>
    internal static MetadataField? FindMetadataField(
        ProcessModel process,
        string segment) =>
        FindUnique(process.MetadataFields, field =>
            string.Equals(TagAddressing.Segment(field.Name), segment, StringComparison.Ordinal));

    /// <summary>
    /// Returns the groups of evaluations whose address segments collide.
    /// </summary>
    internal static IReadOnlyList<IGrouping<string, EvaluationDefinition>> GroupEvaluationsByName(
        ProcessModel process)
    {
        // The results are copied into a list and then wrapped, so callers get a read-only view of
        // groups that are computed once. They do not re-run the grouping query on each
        // enumeration.
        var groups = new List<IGrouping<string, EvaluationDefinition>>();
        // Only keys held by two or more evaluations are kept, matching the null-on-ambiguity rule
        // in FindUnique. Evaluations with a null or blank name all map to the segment of an empty
        // string, so several unnamed evaluations are reported together as one collision group.
        groups.AddRange(process.Evaluations
            .GroupBy(definition => DefinitionKey(definition), StringComparer.Ordinal)
            .Where(group => group.Skip(1).Any()));
        // The wrapper keeps callers from adding or removing groups. The groups themselves are
        // still LINQ groupings.
        return new ListReadOnlyWrapper<IGrouping<string, EvaluationDefinition>>(groups);
    }

    /// <summary>
    /// Returns the groups of named criteria beneath one evaluation whose address segments collide.
    /// </summary>
    internal static IReadOnlyList<IGrouping<string, EvaluationCriterion>> GroupCriteriaByName(
        ProcessModel process,
        EvaluationDefinition evaluation)
    {
        // Same copy-then-wrap pattern as GroupEvaluationsByName.
        var groups = new List<IGrouping<string, EvaluationCriterion>>();
        // Criteria whose name cannot be resolved (blank name and no channel found for its id) have
        // no key and are dropped before grouping. They therefore never show up as a collision,
        // even when several of them exist.
        groups.AddRange(evaluation.Criteria
            .Where(criterion => CriterionKey(process, criterion) is not null)
            .GroupBy(criterion => CriterionKey(process, criterion)!, StringComparer.Ordinal)
            .Where(group => group.Skip(1).Any()));
        return new ListReadOnlyWrapper<IGrouping<string, EvaluationCriterion>>(groups);
    }

    /// <summary>
    /// Returns null both when nothing matches and when two or more items match, so callers cannot
    /// tell "missing" from "ambiguous". The scan stops at the second match rather than walking the
    /// rest of the sequence. Items must be reference types so that null can mean "no single match".
    /// </summary>
    private static T? FindUnique<T>(IEnumerable<T> items, Func<T, bool> matches)
        where T : class
    {
        // Holds the only match seen so far. It stays null until the first match is found.
        T? found = null;
        foreach (T item in items)
        {
            // Non-matching items never affect the result, whatever their order in the sequence.
            if (!matches(item))
            {
                continue;
            }

            // A second match makes the lookup ambiguous. Returning the first match instead would
            // silently bind an address to one of several definitions that share a segment.
            if (found is not null)
            {
                // Returning here leaves the remaining items unexamined.
                return null;
            }

            // Recorded here; it is returned only if no later item also matches.
            found = item;
        }

        // Null here means no item matched at all.
        return found;
    }

    /// <summary>Returns the address key of one productivity output.</summary>
    internal static string ProductivityOutputKey(Guid systemId, string outputName) =>
        ProductivityAddressKey.Output(systemId, outputName);

    /// <summary>Returns the address key of one procedure counter.</summary>
    internal static string ProductivityProcedureKey(Guid procedureId, string counterName) =>
        ProductivityAddressKey.Procedure(procedureId, counterName);

    /// <summary>Returns the address segment of one name.</summary>
    internal static string SegmentName(string name) =>
        TagAddressing.Segment(name);
}
