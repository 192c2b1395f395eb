/*
 * Builds localized warning strings that an editor shows for process action commands of four kinds:
 * label, report, logic action and database row. The first CommandDiagnostics overload resolves the
 * referenced template or layout through caller callbacks and takes marker lists from a
 * caller-owned dictionary via SnapshotFor. The second overload does the checks themselves. The
 * label path matches mappings against markers and hands each slot's first mapping to
 * MappingDiagnostics, while the database row path goes through DatabaseRowDiagnostics and
 * DatabaseColumnDiagnostic. The remaining helpers format a command card header from localized kind
 * and trigger names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Reports whether the action command's mappings reach the template's markers — the inline <c>{{Name}}</c>
/// slots in the template's commands. Marker scans are cached per template and refreshed when the
/// template's <c>UpdatedAt</c> changes.
/// </summary>
public static class ActionCommandDiagnostics
{
    /// <summary>
    /// Error is non-null only when the scan threw, and in that case Markers is empty; UpdatedAt is
    /// the template stamp that the scan belongs to.
    /// </summary>
    public sealed record MarkerSnapshot(DateTimeOffset UpdatedAt, IReadOnlyList<string> Markers, string? Error);

    /// <summary>
    /// Mutates the dictionary the caller passes in, storing one entry per template Id, so the
    /// caller decides how long scans are kept and who shares them.
    /// </summary>
    public static MarkerSnapshot SnapshotFor(
        IDictionary<Guid, MarkerSnapshot> cache,
        LabelTemplate template)
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(template);
        // The stamps must be exactly equal, so any change to UpdatedAt, earlier or later, causes a
        // rescan and overwrites the old entry.
        if (cache.TryGetValue(template.Id, out MarkerSnapshot? cached) && cached.UpdatedAt == template.UpdatedAt)
        {
            return cached;
        }

        MarkerSnapshot snapshot;
        try
        {
            snapshot = new MarkerSnapshot(template.UpdatedAt, LabelTemplateRenderer.ExtractMarkers(template.Commands), null);
        }
        catch (Exception unreadable)
        {
            // A failed scan is cached as well, so an unreadable template is not rescanned until
            // its UpdatedAt changes; CommandDiagnostics reports the stored message.
            snapshot = new MarkerSnapshot(template.UpdatedAt, [], unreadable.Message);
        }

        cache[template.Id] = snapshot;
        return snapshot;
    }

    /// <summary>
    /// The guidance shown above a command group. Non-null exactly while the group has no commands.
    /// </summary>
    public static string? GroupDiagnostic(ProcessAction action, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(action);
        return action.Commands.Count == 0 ? text["ActionRemark_GroupEmpty"].Value : null;
    }

    /// <summary>
    /// Diagnostics for one command, resolving the label template or report layout the command refers to —
    /// the convenience over <see cref="CommandDiagnostics(ProcessModel, ProcessActionCommand, LabelTemplate?, MarkerSnapshot?, ReportTemplate?, IStringLocalizer, Func{Guid?, ActionDefinition?}?, Func{Guid?, Device?}?)"/>.
    /// </summary>
    public static IReadOnlyList<string> CommandDiagnostics(
        ProcessModel model,
        ProcessActionCommand command,
        Func<Guid?, LabelTemplate?> labelTemplate,
        Func<Guid?, ReportTemplate?> reportLayout,
        IDictionary<Guid, MarkerSnapshot> markerCache,
        IStringLocalizer text,
        Func<Guid?, ActionDefinition?>? logicAction = null,
        Func<Guid?, Device?>? databaseDevice = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(labelTemplate);
        ArgumentNullException.ThrowIfNull(reportLayout);

        // Only a Label command looks up a template, and only a Report command looks up a layout.
        // Other kinds pass null, so markerCache is touched, and null-checked, only when a label
        // template was actually found.
        LabelTemplate? template = command.Kind == ProcessActionKind.Label
            ? labelTemplate(command.LabelTemplateId) : null;
        return CommandDiagnostics(model, command, template,
            template is null ? null : SnapshotFor(markerCache, template),
            command.Kind == ProcessActionKind.Report ? reportLayout(command.ReportTemplateId) : null,
            text, logicAction, databaseDevice);
    }

    /// <summary>
    /// Checks the verdict filter first for every kind, then returns early for Report, LogicAction
    /// and DatabaseRow. Any other kind falls through to the label checks, which rely on the
    /// template and snapshot the caller supplied.
    /// </summary>
    public static IReadOnlyList<string> CommandDiagnostics(
        ProcessModel model,
        ProcessActionCommand command,
        LabelTemplate? template,
        MarkerSnapshot? snapshot,
        ReportTemplate? reportLayout,
        IStringLocalizer text,
        Func<Guid?, ActionDefinition?>? logicAction = null,
        Func<Guid?, Device?>? databaseDevice = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(command);

        List<string> remarks = [];
        // This remark applies whatever the kind is, so it always comes first in the list.
        if (command.Trigger == ProcessActionTrigger.Completion && command.VerdictFilter == RunVerdictFilter.All)
        {
            remarks.Add(text["ActionRemark_PickVerdict"]);
        }

        // A missing id asks the user to choose a report; an id whose layout resolved to null means
        // the report no longer exists.
        if (command.Kind == ProcessActionKind.Report)
        {
            if (command.ReportTemplateId is null)
            {
                remarks.Add(text["ActionRemark_ChooseReport"]);
            }
            else if (reportLayout is null)
            {
                remarks.Add(text["ActionRemark_ReportGone"]);
            }

            return remarks;
        }

        // When no logicAction callback is given, only the presence of the id is checked; existence
        // and the enabled flag go unchecked.
        if (command.Kind == ProcessActionKind.LogicAction)
        {
            if (command.LogicActionId is null)
            {
                remarks.Add(text["ActionRemark_ChooseLogicAction"]);
            }
            else if (logicAction is not null)
            {
                ActionDefinition? action = logicAction(command.LogicActionId);
                if (action is null)
                {
                    remarks.Add(text["ActionRemark_LogicActionGone"]);
                }
                else if (!action.Enabled)
                {
                    remarks.Add(text["ActionRemark_LogicActionDisabled"]);
                }
            }

            return remarks;
        }

        if (command.Kind == ProcessActionKind.DatabaseRow)
        {
            // Any verdict remark added above stays in front of the database row remarks.
            remarks.AddRange(DatabaseRowDiagnostics(model, command, text, databaseDevice));
            return remarks;
        }

        if (template is null)
        {
            // Three cases: no id and no mappings gives ChooseLabel; no id but leftover mappings
            // gives LabelCleared; an id that did not resolve gives LabelGone.
            remarks.Add(command.LabelTemplateId is null
                ? command.Mappings.Count == 0
                    ? text["ActionRemark_ChooseLabel"]
                    : text["ActionRemark_LabelCleared"]
                : text["ActionRemark_LabelGone"]);
            return remarks;
        }

        // Missing printer commands are only noted, and the marker checks still run.
        if (!template.HasPrinterCommands)
        {
            remarks.Add(text["ActionRemark_LabelHasNoCommands"]);
        }

        // The markers come from the cached snapshot, so no scan happens here.
        string? unreadable = snapshot?.Error;
        // Returns before the marker checks, because an empty marker list would otherwise report
        // every mapping as removed.
        if (unreadable is not null)
        {
            remarks.Add(text["ActionRemark_MarkersUnreadable", unreadable]);
            return remarks;
        }

        // A null snapshot counts as a template with no markers, so every mapping would then be
        // reported as removed.
        IReadOnlyList<string> markers = snapshot?.Markers ?? [];
        // Ordinal comparison is case-sensitive, so a mapping for "lot" does not fill the marker
        // "Lot".
        HashSet<string> available = markers.ToHashSet(StringComparer.Ordinal);
        foreach (string marker in markers)
        {
            List<LabelFieldMapping> slotMappings = command.Mappings.Where(mapping =>
                string.Equals(mapping.Marker, marker, StringComparison.Ordinal)).ToList();
            if (slotMappings.Count == 0)
            {
                remarks.Add(text["ActionRemark_MarkerNeedsSource", MarkerText(marker)]);
            }
            else
            {
                // When a marker has several mappings, it gets one MappedTwice remark, and only the
                // first mapping in list order is checked further.
                if (slotMappings.Count > 1)
                {
                    remarks.Add(text["ActionRemark_MarkerMappedTwice", MarkerText(marker)]);
                }

                // Each mapping remark is wrapped with the marker's braced text through the
                // MarkerRemark key, so the user can tell which slot it refers to.
                remarks.AddRange(MappingDiagnostics(model, command, slotMappings[0], text)
                    .Select(m => text["ActionRemark_MarkerRemark", MarkerText(marker), m].Value));
            }
        }

        // Mappings whose marker no longer exists in the template.
        foreach (string stale in command.Mappings.Select(mapping => mapping.Marker)
                     .Where(marker => !available.Contains(marker))
                     .Distinct(StringComparer.Ordinal))
        {
            // Distinct gives one removal remark per missing marker, even when several mappings
            // point at it.
            remarks.Add(text["ActionRemark_MarkerRemoved", MarkerText(stale)]);
        }

        return remarks;
    }

    /// <summary>
    /// Diagnostics for one column-mapped Database Row command, shaped like the label's per-slot
    /// warnings so the editor surfaces it the same way. The per-column checks use
    /// <see cref="DatabaseRowValueResolver"/>.
    /// </summary>
    public static IReadOnlyList<string> DatabaseRowDiagnostics(
        ProcessModel model,
        ProcessActionCommand command,
        IStringLocalizer text,
        Func<Guid?, Device?>? databaseDevice = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(text);
        List<string> remarks = [];

        // Without a databaseDevice callback, only the presence of the id is checked, not whether
        // the device exists or uses the Database driver.
        if (command.DatabaseDeviceId is null)
        {
            remarks.Add(text["ActionRemark_ChooseDatabaseDevice"]);
        }
        else if (databaseDevice is not null)
        {
            Device? device = databaseDevice(command.DatabaseDeviceId);
            if (device is null)
            {
                remarks.Add(text["ActionRemark_DatabaseDeviceGone"]);
            }
            else if (device.DriverKind != DriverKind.Database)
            {
                remarks.Add(text["ActionRemark_DatabaseDeviceNotDatabase", device.Name]);
            }
        }

        // A blank table stops here, so column checks are skipped, while any device remarks above
        // are kept.
        if (string.IsNullOrWhiteSpace(command.DatabaseTable))
        {
            remarks.Add(text["ActionRemark_ChooseDatabaseTable"]);
            return remarks;
        }

        // Remarks follow the order of OrderedDatabaseColumns.
        IReadOnlyList<DatabaseColumnMapping> columns = command.OrderedDatabaseColumns;
        // All is true on an empty list, so a table with no column mappings at all also gets
        // DatabaseNoColumn.
        if (columns.All(column => column.SourceKind == DatabaseColumnSourceKind.None))
        {
            remarks.Add(text["ActionRemark_DatabaseNoColumn"]);
        }

        foreach (DatabaseColumnMapping column in columns)
        {
            // An unmapped column warns only when it is required and never reaches
            // DatabaseColumnDiagnostic.
            if (column.SourceKind == DatabaseColumnSourceKind.None)
            {
                if (column.Required)
                {
                    remarks.Add(text["ActionRemark_DatabaseColumnRequired", column.Column]);
                }

                continue;
            }

            // Yields at most one remark per column, namely the first check that fails.
            string? remark = DatabaseColumnDiagnostic(model, command.Trigger, column, text);
            if (remark is not null)
            {
                remarks.Add(remark);
            }
        }

        return remarks;
    }

    /// <summary>
    /// One column's diagnostic: a source not available at the command's trigger, or a metadata field
    /// or criterion that is missing or no longer exists in the model.
    /// </summary>
    public static string? DatabaseColumnDiagnostic(
        ProcessModel model,
        ProcessActionTrigger trigger,
        DatabaseColumnMapping column,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(text);
        // Checks run in a fixed order: availability at the trigger, then the metadata field, then
        // the criterion. The first failure is returned and the later checks are skipped.
        if (column.SourceKind == DatabaseColumnSourceKind.None)
        {
            return null;
        }

        if (trigger == ProcessActionTrigger.Start && !DatabaseRowValueResolver.AvailableAtStart(column.SourceKind))
        {
            return text["ActionRemark_DatabaseColumnNotAtStart", column.Column];
        }

        // Flags a metadata column with no SourceId, or with an id that matches none of the model's
        // metadata fields.
        if (column.SourceKind == DatabaseColumnSourceKind.Metadata
            && (column.SourceId is not { } metadataId
                || model.MetadataFields.All(field => field.Id != metadataId)))
        {
            return text["ActionRemark_DatabaseColumnPickMetadata", column.Column];
        }

        // Criteria of every evaluation are searched together, so an id from any evaluation passes.
        return DatabaseRowValueResolver.IsCriterionSource(column.SourceKind)
               && (column.SourceId is not { } criterionId
                   || model.Evaluations.SelectMany(evaluation => evaluation.Criteria)
                       .All(criterion => criterion.Id != criterionId))
            ? text["ActionRemark_DatabaseColumnPickCriterion", column.Column]
            : null;
    }

    /// <summary>
    /// Diagnostics for one marker's mapping.
    /// </summary>
    public static IReadOnlyList<string> MappingDiagnostics(
        ProcessModel model,
        ProcessActionCommand command,
        LabelFieldMapping mapping,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(mapping);
        List<string> remarks = [];

        // A mapping with no source gets only this remark; the other checks would say nothing
        // useful.
        if (mapping.SourceKind == LabelFieldSourceKind.None)
        {
            remarks.Add(text["ActionRemark_MappingNoSource"]);
            return remarks;
        }

        // Uses this class's AvailableAtStart wrapper for label source kinds, not the database
        // resolver's.
        if (command.Trigger == ProcessActionTrigger.Start && !AvailableAtStart(mapping.SourceKind))
        {
            remarks.Add(text["ActionRemark_MappingNotAtStart"]);
        }

        // Metadata and criterion checks exclude each other; only the criterion branch also
        // validates a cycle index.
        if (mapping.SourceKind == LabelFieldSourceKind.Metadata
            && (mapping.SourceId is not { } metadataId
                || model.MetadataFields.All(field => field.Id != metadataId)))
        {
            remarks.Add(text["ActionRemark_MappingPickMetadata"]);
        }
        else if (IsCriterionSource(mapping.SourceKind))
        {
            if (mapping.SourceId is not { } criterionId
                || model.Evaluations.SelectMany(evaluation => evaluation.Criteria)
                    .All(criterion => criterion.Id != criterionId))
            {
                remarks.Add(text["ActionRemark_MappingPickCriterion"]);
            }

            int cycleCount = AvailableCycleCount(model);
            // The index must lie in [0, cycleCount). With cycleCount 5, indexes 0 to 4 pass, a
            // missing index or 5 is flagged, and the message shows 4 as the highest valid index.
            if (mapping.SourceCycleIndex is not { } cycle || cycle < 0 || cycle >= cycleCount)
            {
                remarks.Add(text["ActionRemark_MappingPickCycle", cycleCount - 1]);
            }
        }

        // A date has no decimal places at all
        if (UsesDateFormat(mapping))
        {
            // Only DecimalPlaces is checked for dates; any ValueFormat is accepted on a date.
            if (mapping.DecimalPlaces is not null)
            {
                remarks.Add(text["ActionRemark_MappingNoDecimalsOnDate"]);
            }
        }
        // Decimals exist only where the value is a number
        else if (UsesDecimalPlaces(model, mapping))
        {
            // A number keeps the default format. The pattern below is false for null, so null
            // decimals pass, 2 passes and 10 is flagged.
            if (mapping.ValueFormat != LabelValueFormat.Default)
            {
                remarks.Add(text["ActionRemark_MappingDefaultFormat"]);
            }

            if (mapping.DecimalPlaces is < 0 or > 9)
            {
                remarks.Add(text["ActionRemark_MappingDecimalRange"]);
            }
        }
        else if (mapping.ValueFormat != LabelValueFormat.Default || mapping.DecimalPlaces is not null)
        {
            // Text values accept neither a format nor decimals. A metadata mapping whose field was
            // deleted also lands here, because UsesDecimalPlaces returns false for it.
            remarks.Add(text["ActionRemark_MappingNoFormattingOnText"]);
        }

        return remarks;
    }

    /// <summary>
    /// The per-cycle summary's range — the maximum cycle count over the model's procedures, at least 1.
    /// </summary>
    public static int AvailableCycleCount(ProcessModel model)
    {
        // The outer Math.Max keeps the result at least 1, even when a temporal procedure reports
        // an EffectiveCycleCount of 0.
        ArgumentNullException.ThrowIfNull(model);
        // Procedures in other modes count as one cycle, and DefaultIfEmpty keeps Max from throwing
        // on a model with no procedures; e.g. temporal procedures with 3 and 5 cycles give 5.
        return Math.Max(1, model.Procedures
            .Select(procedure => procedure.Mode == ProcessMode.Temporal ? procedure.EffectiveCycleCount : 1)
            .DefaultIfEmpty(1)
            .Max());
    }

    /// <summary>
    /// Whether the mapping carries a date rather than a number — a date takes no decimal places.
    /// </summary>
    public static bool UsesDateFormat(LabelFieldMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        return mapping.SourceKind.IsDateTime();
    }

    /// <summary>
    /// Whether the mapping formats a number: a numeric source, or a Number metadata field.
    /// </summary>
    public static bool UsesDecimalPlaces(ProcessModel model, LabelFieldMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mapping);
        // A numeric source kind is enough. Otherwise only a metadata mapping whose id resolves to
        // a Numeric field counts; a missing id or field gives false.
        if (!mapping.SourceKind.IsNumber())
        {
            if (mapping.SourceKind == LabelFieldSourceKind.Metadata && mapping.SourceId is { } metadataId)
            {
                MetadataField? field = model.MetadataFields.FirstOrDefault(field => field.Id == metadataId);
                return field is { Kind: MetadataFieldKind.Numeric };
            }

            return false;
        }

        return true;
    }

    /// <summary>Whether the source has a value from process start.</summary>
    public static bool AvailableAtStart(LabelFieldSourceKind source) => source.AvailableAtStart();

    /// <summary>
    /// Relies on enum declaration order: every kind declared between CriterionName and
    /// CriterionWorstExcursion counts as a criterion source.
    /// </summary>
    public static bool IsCriterionSource(LabelFieldSourceKind source)
        => source is >= LabelFieldSourceKind.CriterionName and <= LabelFieldSourceKind.CriterionWorstExcursion;

    /// <summary>The command card's header line, e.g. <c>#1 - Label - On completion</c>.</summary>
    public static string CommandLabel(ProcessActionCommand command, int index, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The index is zero-based and is shown one-based, so index 0 becomes "#1".
        return text["ActionRemark_CommandLabel", index + 1, KindLabel(command.Kind, text), TriggerLabel(command.Trigger, text)];
    }

    /// <summary>
    /// A kind not listed falls back to its enum name, which is not localized.
    /// </summary>
    public static string KindLabel(ProcessActionKind kind, IStringLocalizer text) => kind switch
    {
        ProcessActionKind.Label => text["ActionKind_Label"],
        ProcessActionKind.Report => text["ActionKind_Report"],
        ProcessActionKind.LogicAction => text["ActionKind_LogicAction"],
        ProcessActionKind.DatabaseRow => text["ActionKind_DatabaseRow"],
        _ => kind.ToString()
    };

    /// <summary>
    /// A trigger not listed falls back to its enum name, which is not localized.
    /// </summary>
    public static string TriggerLabel(ProcessActionTrigger trigger, IStringLocalizer text) => trigger switch
    {
        ProcessActionTrigger.Start => text["ActionTrigger_Start"],
        ProcessActionTrigger.Completion => text["ActionTrigger_Completion"],
        _ => trigger.ToString()
    };

    /// <summary>
    /// Wraps a marker name in double braces, so "Lot" becomes "{{Lot}}", the form the template
    /// uses.
    /// </summary>
    public static string MarkerText(string marker) => "{{" + marker + "}}";
}
