using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// The procedure editor's statement of what an action RUNS: one sentence naming the commands it fills at the start and at the
/// completion of the procedure, shaped by which triggers are filled and by how many commands of each kind fill them.
/// Beside it, the action's remarks, answered from the model while the operator is assembling the procedure.
/// </summary>
public static class ProcedureActionSelection
{
    /// <summary>
    /// The action's emission as one sentence: its labels and reports, logic runs and database writes at the start of the
    /// procedure, then the same at its completion.
    /// </summary>
    public static string Emission(ProcessAction action, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(text);

        var commands = action.OrderedCommands;

        if (commands.Count == 0)
        {
            return text["ActionSelection_NoCommands"];
        }

        var parts = new List<string>(4);
        // Clauses keep a fixed order: labels and reports, logic, database, first for start and
        // then for completion; a trigger with none of a kind adds no clause.
        AppendTriggerPart(parts, commands, ProcessActionTrigger.Start, StartKeys, text);
        AppendLogicPart(parts, commands, ProcessActionTrigger.Start, text);
        AppendDatabasePart(parts, commands, ProcessActionTrigger.Start, text);
        AppendTriggerPart(parts, commands, ProcessActionTrigger.Completion, CompletionKeys, text);
        AppendLogicPart(parts, commands, ProcessActionTrigger.Completion, text);
        AppendDatabasePart(parts, commands, ProcessActionTrigger.Completion, text);

        // With commands present but no clause added, the result is an empty string rather than the
        // no-commands text.
        return string.Join(", ", parts);
    }

    /// <summary>The clause naming the action's database writes at one action trigger, or nothing where it has none.</summary>
    private static void AppendDatabasePart(
        ICollection<string> parts,
        IReadOnlyList<ProcessActionCommand> commands,
        ProcessActionTrigger trigger,
        IStringLocalizer text)
    {
        var writes = commands.Count(command => command.Trigger == trigger && command.Kind == ProcessActionKind.DatabaseRow);

        if (writes == 0)
        {
            return;
        }

        // The tuple picks singular or plural wording and start or completion; any trigger other
        // than StartOfProcedure is worded as completion.
        var key = (trigger == ProcessActionTrigger.Start, writes == 1) switch
        {
            (true, true) => "ActionSelection_DatabaseOneAtStart",
            (true, false) => "ActionSelection_DatabaseManyAtStart",
            (false, true) => "ActionSelection_DatabaseOneAtCompletion",
            (false, false) => "ActionSelection_DatabaseManyAtCompletion",
        };
        parts.Add(text[key, writes]);
    }

    /// <summary>The clause naming the action's logic runs at one action trigger, or nothing where it has none.</summary>
    private static void AppendLogicPart(
        ICollection<string> parts,
        IReadOnlyList<ProcessActionCommand> commands,
        ProcessActionTrigger trigger,
        IStringLocalizer text)
    {
        var runs = commands.Count(command => command.Trigger == trigger && command.Kind == ProcessActionKind.LogicAction);

        if (runs == 0)
        {
            return;
        }

        var key = (trigger == ProcessActionTrigger.Start, runs == 1) switch
        {
            (true, true) => "ActionSelection_LogicOneAtStart",
            (true, false) => "ActionSelection_LogicManyAtStart",
            (false, true) => "ActionSelection_LogicOneAtCompletion",
            (false, false) => "ActionSelection_LogicManyAtCompletion",
        };
        parts.Add(text[key, runs]);
    }

    /// <summary>The clause naming one action trigger's labels and reports — or nothing where neither fills it.</summary>
    private static void AppendTriggerPart(
        ICollection<string> parts,
        IReadOnlyList<ProcessActionCommand> commands,
        ProcessActionTrigger trigger,
        IReadOnlyList<string> keys,
        IStringLocalizer text)
    {
        var labels = commands.Count(command => command.Trigger == trigger && command.Kind == ProcessActionKind.Label);
        var reports = commands.Count(command => command.Trigger == trigger && command.Kind == ProcessActionKind.Report);

        if (labels == 0 && reports == 0)
        {
            return;
        }

        int key;

        // The label-only case with many labels is reached through the reports == 0 branch, and the
        // report-only cases through labels == 0, so the order of these tests matters.
        if (labels == 1)
        {
            // Key indexes the keys table: 0 one label, 1 many labels, 2 one report, 3 many
            // reports, 4 and 5 one label with one or many reports, 6 and 7 many labels with one or
            // many reports. Two labels and three reports give 7.
            key = reports == 0 ? 0 : reports == 1 ? 4 : 5;
        }
        else if (reports == 0)
        {
            key = 1;
        }
        else if (labels == 0)
        {
            key = reports == 1 ? 2 : 3;
        }
        else
        {
            key = reports == 1 ? 6 : 7;
        }
        // Labels and reports are both passed so every resource string can use either count,
        // whichever key it is.
        parts.Add(text[keys[key], labels, reports]);
    }

    /// <summary>
    /// The procedure editor's per-action remarks, for this model as it stands, each noted once: the logic action that can no
    /// longer be found, the database device that can no longer be found, a database column or label mapping whose metadata field
    /// the procedure does not prompt for, whose criterion the procedure's evaluation does not declare (or where the procedure has
    /// no evaluation), and a label mapping whose cycle lies beyond the cycles the procedure times.
    /// Document commands draw no remark here.
    /// </summary>
    public static IReadOnlyList<string> Diagnostics(
        ProcessModel model,
        Procedure procedure,
        ProcessAction action,
        IStringLocalizer text,
        Func<Guid, Lab.Desktop.Domain.Features.Logic.Definitions.ActionDefinition?>? logicAction = null,
        Func<Guid, Device?>? databaseDevice = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(text);

        // A field counts as prompted when the model requires it or when the procedure selects it.
        var prompted = model.MetadataFields.Where(field => field.Required).Select(field => field.Id)
            .Concat(procedure.MetadataFields.Select(selection => selection.MetadataFieldId)).ToHashSet();
        // No evaluation, or one the model cannot find, leaves an empty set, so every criterion
        // source draws a remark.
        var criteria = (procedure.EvaluationId is { } evaluationId ? model.FindEvaluation(evaluationId)?.OrderedCriteria : null)
            ?? Array.Empty<EvaluationCriterion>();
        var criterionIds = criteria.Select(criterion => criterion.Id).ToHashSet();
        // Only by-sample procedures time more than one cycle; every other mode counts as a single
        // cycle, so any cycle index of 1 or more is out of range.
        var cycles = procedure.Mode == ProcessMode.Instant ? procedure.EffectiveCycleCount : 1;

        var diagnostics = new List<string>();
        // Deduplication is by the localised remark text, so two commands pointing at the same
        // missing logic action, or two mappings with the same marker and fault, give one remark.
        var emitted = new HashSet<string>(StringComparer.Ordinal);

        foreach (var command in action.OrderedCommands)
        {
            if (command.Kind == ProcessActionKind.Report)
            {
                continue;
            }

            if (command.Kind == ProcessActionKind.LogicAction)
            {
                // A lookup left null skips this check, so IsReady, which passes neither lookup,
                // never reports missing logic actions or database devices.
                if (logicAction is not null && command.LogicActionId is { } actionId && logicAction(actionId) is null
                    && emitted.Add(text["ActionRemark_LogicActionGone"]))
                {
                    diagnostics.Add(text["ActionRemark_LogicActionGone"]);
                }
            }
            else if (command.Kind == ProcessActionKind.DatabaseRow)
            {
                if (databaseDevice is not null && command.DatabaseDeviceId is { } deviceId && databaseDevice(deviceId) is null
                    && emitted.Add(text["ActionRemark_DatabaseDeviceGone"]))
                {
                    diagnostics.Add(text["ActionRemark_DatabaseDeviceGone"]);
                }

                foreach (var column in command.OrderedDatabaseColumns)
                {
                    if (DatabaseColumnDiagnostic(column, prompted, criterionIds, procedure, text) is { } remark && emitted.Add(remark))
                    {
                        diagnostics.Add(remark);
                    }
                }
            }
            else foreach (var mapping in command.Mappings.OrderBy(mapping => mapping.Marker, StringComparer.Ordinal))
            {
                if (MappingDiagnostic(mapping, prompted, criterionIds, procedure, cycles, text) is { } remark
                    && emitted.Add(remark))
                {
                    diagnostics.Add(remark);
                }
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// The remark one mapping's source draws now, or nothing when it is sound: a metadata field the procedure does not prompt
    /// for, a criterion its evaluation does not declare (or no evaluation at all), or a criterion cycle beyond the procedure's
    /// cycle count.
    /// </summary>
    private static string? MappingDiagnostic(
        LabelFieldMapping mapping,
        HashSet<Guid> prompted,
        HashSet<Guid> criterionIds,
        Procedure procedure,
        int cycles,
        IStringLocalizer text)
    {
        var marker = Marker(mapping.Marker);

        if (mapping.SourceKind == LabelFieldSourceKind.Metadata)
        {
            return mapping.SourceId is { } fieldId && prompted.Contains(fieldId)
                ? null
                : text["ActionSelection_MetadataNotPrompted", marker].Value;
        }

        if (!IsCriterionSource(mapping.SourceKind))
        {
            return null;
        }

        // A criterion source with no id is treated the same as one the evaluation does not
        // declare.
        if (mapping.SourceId is not { } criterionId || !criterionIds.Contains(criterionId))
        {
            return procedure.EvaluationId is null
                ? text["ActionSelection_NoEvaluation", marker]
                : text["ActionSelection_CriterionNotDeclared", marker];
        }

        // Cycle indexes are zero-based against the cycle count: with 3 cycles, index 3 is out of
        // range and 2 is not. The cycle is only checked once the criterion is declared.
        return mapping.SourceCycleIndex is { } cycle && cycle >= cycles
            ? cycles == 1
                ? text["ActionSelection_CycleOnSingleCycle", marker, cycle]
                : text["ActionSelection_CycleAboveCount", marker, cycle, cycles]
            : null;
    }

    /// <summary>
    /// The remark one database column's source draws now, or nothing when it is sound: a metadata field the procedure does not
    /// prompt for, or a criterion its evaluation does not declare (or no evaluation at all).
    /// </summary>
    private static string? DatabaseColumnDiagnostic(
        DatabaseColumnMapping column,
        HashSet<Guid> prompted,
        HashSet<Guid> criterionIds,
        Procedure procedure,
        IStringLocalizer text)
    {
        if (column.SourceKind == DatabaseColumnSourceKind.Metadata)
        {
            return column.SourceId is { } fieldId && prompted.Contains(fieldId)
                ? null
                : text["ActionSelection_DatabaseMetadataNotPrompted", column.Column].Value;
        }

        // Database columns use the resolver's own criterion test, so the set of column kinds
        // checked follows whatever the resolver treats as a criterion.
        if (!Lab.Desktop.Application.Services.Process.DatabaseRowValueResolver.IsCriterionSource(column.SourceKind))
        {
            return null;
        }

        return column.SourceId is { } criterionId && criterionIds.Contains(criterionId)
            ? null
            : procedure.EvaluationId is null
                ? text["ActionSelection_DatabaseNoEvaluation", column.Column]
                : text["ActionSelection_DatabaseCriterionNotDeclared", column.Column];
    }

    /// <summary>True where <paramref name="action"/> draws no remark.</summary>
    public static bool IsReady(ProcessModel model, Procedure procedure, ProcessAction action, IStringLocalizer text)
        => Diagnostics(model, procedure, action, text).Count == 0;

    /// <summary>
    /// Markers are shown in their double-brace form, as the operator would see them in a label.
    /// </summary>
    private static string Marker(string marker) => "{{" + marker + "}}";

    /// <summary>
    /// Criterion sources are recognised by the numeric range of the enum, so reordering or
    /// inserting LabelFieldSourceKind members changes which mappings are checked.
    /// </summary>
    private static bool IsCriterionSource(LabelFieldSourceKind source) => (int)source is >= 15 and <= 28;

    private static readonly string[] StartKeys =
    [
        "ActionSelection_LabelOneAtStart", "ActionSelection_LabelManyAtStart",
        "ActionSelection_ReportOneAtStart", "ActionSelection_ReportManyAtStart",
        "ActionSelection_LabelOneReportOneAtStart", "ActionSelection_LabelOneReportManyAtStart",
        "ActionSelection_LabelManyReportOneAtStart", "ActionSelection_LabelManyReportManyAtStart",
    ];

    private static readonly string[] CompletionKeys =
    [
        "ActionSelection_LabelOneAtCompletion", "ActionSelection_LabelManyAtCompletion",
        "ActionSelection_ReportOneAtCompletion", "ActionSelection_ReportManyAtCompletion",
        "ActionSelection_LabelOneReportOneAtCompletion", "ActionSelection_LabelOneReportManyAtCompletion",
        "ActionSelection_LabelManyReportOneAtCompletion", "ActionSelection_LabelManyReportManyAtCompletion",
    ];
}
