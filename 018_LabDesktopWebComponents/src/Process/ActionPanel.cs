/*
 * Part of a Blazor component class that holds static lookup tables and builds several render
 * fragments by hand with RenderTreeBuilder. Each table pairs an enum value with a string key in
 * the same "Action_" form that the fragments pass to the localizer L. The fragments read instance
 * state such as OrderedCommands, ConfigurationBlockText, the template error fields, _name and
 * CanConfigure. They emit markup with fixed sequence numbers that Blazor's diffing relies on.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Process;

public partial class ActionPanel
{
    /// <summary>
    /// Maps each DatabaseColumnSourceKind to a key string. The list's element order is the order
    /// anything iterating it will see. CriterionFailedCycles and CycleCount use
    /// "Action_DatabaseSource…" keys, while others share keys with the label source catalogs below.
    /// </summary>
    private static readonly IReadOnlyList<ColumnSourceEntry> CompletionColumnSources =
    [
        new(DatabaseColumnSourceKind.RunId, "Action_SourceRunId"),
        new(DatabaseColumnSourceKind.Procedure, "Action_SourceProcedureName"),
        new(DatabaseColumnSourceKind.UnitName, "Action_SourceUnitName"),
        new(DatabaseColumnSourceKind.UnitCode, "Action_SourceUnitCode"),
        new(DatabaseColumnSourceKind.Status, "Action_SourceRunTerminalState"),
        new(DatabaseColumnSourceKind.Verdict, "Action_SourceRunVerdict"),
        new(DatabaseColumnSourceKind.StartedAt, "Action_SourceRunStartedAt"),
        new(DatabaseColumnSourceKind.FinishedAt, "Action_SourceRunFinishedAt"),
        new(DatabaseColumnSourceKind.Elapsed, "Action_SourceRunDuration"),
        new(DatabaseColumnSourceKind.CycleCount, "Action_DatabaseSourceCycleCount"),
        new(DatabaseColumnSourceKind.FailedCycles, "Action_DatabaseSourceFailedCycles"),
        new(DatabaseColumnSourceKind.CriterionOutcome, "Action_SourceCriterionOutcome"),
        new(DatabaseColumnSourceKind.CriterionPassed, "Action_DatabaseSourceCriterionPassed"),
        new(DatabaseColumnSourceKind.CriterionValue, "Action_DatabaseSourceCriterionValue"),
        new(DatabaseColumnSourceKind.CriterionMinValue, "Action_DatabaseSourceCriterionMinValue"),
        new(DatabaseColumnSourceKind.CriterionMaxValue, "Action_DatabaseSourceCriterionMaxValue"),
        new(DatabaseColumnSourceKind.CriterionLimits, "Action_SourceCriterionLimits"),
        new(DatabaseColumnSourceKind.CriterionWorstExcursion, "Action_SourceCriterionWorstExcursion"),
        new(DatabaseColumnSourceKind.CriterionFailedCycles, "Action_DatabaseSourceCriterionFailedCycles"),
    ];
    /// <summary>
    /// Enum.GetValues&lt;T&gt;() returns a T[] sorted by underlying value. Arrays implement
    /// IReadOnlyList, so these are computed once when the type is initialised and then reused.
    /// </summary>
    private static readonly IReadOnlyList<ProcessActionKind> Kinds = Enum.GetValues<ProcessActionKind>();
    private static readonly IReadOnlyList<ProcessActionTrigger> Triggers = Enum.GetValues<ProcessActionTrigger>();
    private static readonly IReadOnlyList<LabelValueFormat> DateFormats = Enum.GetValues<LabelValueFormat>();

    /// <summary>
    /// Starts with LabelFieldSourceKind.None, so a "not mapped" choice comes first. The remaining
    /// entries cover model, unit, procedure, run and per-criterion fields.
    /// </summary>
    private static readonly IReadOnlyList<SourceEntry> CompletionSourceCatalog =
    [
        new(LabelFieldSourceKind.None, "Action_SourceNotMapped"),
        new(LabelFieldSourceKind.ModelName, "Action_SourceModelName"),
        new(LabelFieldSourceKind.ModelRevision, "Action_SourceModelRevision"),
        new(LabelFieldSourceKind.UnitName, "Action_SourceUnitName"),
        new(LabelFieldSourceKind.UnitCode, "Action_SourceUnitCode"),
        new(LabelFieldSourceKind.ProcedureName, "Action_SourceProcedureName"),
        new(LabelFieldSourceKind.ProcedureCode, "Action_SourceProcedureCode"),
        new(LabelFieldSourceKind.RunId, "Action_SourceRunId"),
        new(LabelFieldSourceKind.RunStartedAt, "Action_SourceRunStartedAt"),
        new(LabelFieldSourceKind.RunFinishedAt, "Action_SourceRunFinishedAt"),
        new(LabelFieldSourceKind.RunDuration, "Action_SourceRunDuration"),
        new(LabelFieldSourceKind.RunState, "Action_SourceRunTerminalState"),
        new(LabelFieldSourceKind.RunVerdict, "Action_SourceRunVerdict"),
        new(LabelFieldSourceKind.RunTerminationReason, "Action_SourceRunTermination"),
        new(LabelFieldSourceKind.CriterionName, "Action_SourceCriterionName"),
        new(LabelFieldSourceKind.CriterionChannel, "Action_SourceCriterionChannel"),
        new(LabelFieldSourceKind.CriterionLimits, "Action_SourceCriterionLimits"),
        new(LabelFieldSourceKind.CriterionSeverity, "Action_SourceCriterionSeverity"),
        new(LabelFieldSourceKind.CriterionOutcome, "Action_SourceCriterionOutcome"),
        new(LabelFieldSourceKind.CriterionError, "Action_SourceCriterionError"),
        new(LabelFieldSourceKind.CriterionWindowStartedAt, "Action_SourceCriterionWindowStarted"),
        new(LabelFieldSourceKind.CriterionClosedAt, "Action_SourceCriterionWindowClosed"),
        new(LabelFieldSourceKind.CriterionSamplesEvaluated, "Action_SourceCriterionSamplesEvaluated"),
        new(LabelFieldSourceKind.CriterionSamplesOut, "Action_SourceCriterionSamplesOut"),
        new(LabelFieldSourceKind.CriterionSamplesUnavailable, "Action_SourceCriterionSamplesUnavailable"),
        new(LabelFieldSourceKind.CriterionSamplesInvalid, "Action_SourceCriterionSamplesInvalid"),
        new(LabelFieldSourceKind.CriterionAffectedChannels, "Action_SourceCriterionAffectedChannels"),
        new(LabelFieldSourceKind.CriterionWorstExcursion, "Action_SourceCriterionWorstExcursion"),
    ];

    /// <summary>
    /// Holds the same first nine entries as CompletionSourceCatalog and then RunState, with no
    /// finish, duration, verdict, termination or criterion kinds. RunState is paired with
    /// "Action_SourceRunState" here rather than the "TerminalState" key used in the completion
    /// catalog.
    /// </summary>
    private static readonly IReadOnlyList<SourceEntry> StartSourceCatalog =
    [
        new(LabelFieldSourceKind.None, "Action_SourceNotMapped"),
        new(LabelFieldSourceKind.ModelName, "Action_SourceModelName"),
        new(LabelFieldSourceKind.ModelRevision, "Action_SourceModelRevision"),
        new(LabelFieldSourceKind.UnitName, "Action_SourceUnitName"),
        new(LabelFieldSourceKind.UnitCode, "Action_SourceUnitCode"),
        new(LabelFieldSourceKind.ProcedureName, "Action_SourceProcedureName"),
        new(LabelFieldSourceKind.ProcedureCode, "Action_SourceProcedureCode"),
        new(LabelFieldSourceKind.RunId, "Action_SourceRunId"),
        new(LabelFieldSourceKind.RunStartedAt, "Action_SourceRunStartedAt"),
        new(LabelFieldSourceKind.RunState, "Action_SourceRunState"),
    ];

    /// <summary>
    /// ConvertFromUtf32 turns each code point into a string. These fall in Unicode's Private Use
    /// Area, so how they look depends on the font that renders them.
    /// </summary>
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);
    private static readonly string MoveUpGlyph = char.ConvertFromUtf32(0xE1A5);
    private static readonly string MoveDownGlyph = char.ConvertFromUtf32(0xE0D3);

    /// <summary>
    /// Sequence numbers only need to stay constant and ascending within one fragment. The gaps
    /// between fragments are harmless.
    /// </summary>
    private RenderFragment CommandCountPill => builder =>
    {
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "as-pill");
        // Exactly one command selects the singular key. Any other count, including zero, uses the
        // plural key with the count as a format argument. For example, 3 commands looks up
        // L["Action_CommandCountMany", 3].
        builder.AddContent(7, OrderedCommands.Count == 1
            ? L["Action_CommandCountOne"].Value
            : L["Action_CommandCountMany", OrderedCommands.Count].Value);
        builder.CloseElement();
    };

    private RenderFragment ConfigurationBlockContent => builder =>
    {
        // Outputs the text as content without wrapping it in an element.
        builder.AddContent(11, ConfigurationBlockText);
    };

    private RenderFragment LabelLibraryFailedContent => builder =>
    {
        // The null-forgiving operator only silences the compiler. It adds no runtime check, so
        // _labelTemplateError is expected to be set whenever this fragment is rendered.
        builder.AddContent(15, L["Action_LabelLibraryFailed", _labelTemplateError!].Value);
    };

    private RenderFragment ReportLibraryFailedContent => builder =>
    {
        // Same precondition as the label fragment, applied to _reportTemplateError.
        builder.AddContent(19, L["Action_ReportLibraryFailed", _reportTemplateError!].Value);
    };

    private RenderFragment NameCardContent => builder =>
    {
        // Builds a title span followed by a wrapper div. The wrapper holds a field stack with a
        // label span and a TextField.
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "as-card-title");
        builder.AddContent(24, L["Action_CardTitle"].Value);
        builder.CloseElement();
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "as-wrap-fields");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "ui-field-stack");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "input-label");
        builder.AddContent(32, L["Action_NameLabel"].Value);
        builder.CloseElement();
        builder.OpenComponent<TextField>(34);
        // Binds the current _name, and the callback below receives the edited value, which keeps
        // the field and the state in step.
        builder.AddComponentParameter(35, "Value", _name);
        // Passing this as the receiver makes Blazor dispatch OnNameChanged through this component.
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
        builder.AddComponentParameter(37, "CommitOnBlur", true);
        builder.AddComponentParameter(38, "Class", "w-240");
        // The field is disabled whenever CanConfigure is false.
        builder.AddComponentParameter(39, "Disabled", !CanConfigure);
        builder.AddComponentParameter(40, "AriaLabel", L["Action_NameField"].Value);
        builder.CloseComponent();
        // These two closes end the field-stack div and then the wrapper div. They must match the
        // two OpenElement calls made at 118 and 120.
        builder.CloseElement();
        builder.CloseElement();
    };
}
