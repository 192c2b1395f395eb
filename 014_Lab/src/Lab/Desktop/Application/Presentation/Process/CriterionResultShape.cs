using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// One check's judgement ALREADY PHRASED, shared by the detail pane and the run report.
/// </summary>
/// <remarks>
/// The line and the detail are phrased here from one place, from the same setup findings,
/// so a criterion that cannot be judged never reads as a pass in one view and not the other.
/// </remarks>
public sealed record CriterionResultShape
{
    /// <summary>
    /// False when the check cannot be judged; SetupReason then names what to fix.
    /// </summary>
    public required bool Judgeable { get; init; }

    /// <summary>
    /// Null exactly when Judgeable is true; otherwise the localized text of the first failing setup
    /// check.
    /// </summary>
    public string? SetupReason { get; init; }

    /// <summary>The check's failure stops the run.</summary>
    public required bool Stops { get; init; }

    /// <summary>
    /// Name of the procedure whose abort severity the criterion reaches first; null when Stops is
    /// false.
    /// </summary>
    public string? StoppedBy { get; init; }

    /// <summary>
    /// Whether any procedure of the model runs the check's evaluation. When none does,
    /// the sentence must not promise anything about how a run finishes.
    /// </summary>
    public required bool Used { get; init; }

    public required string Line { get; init; }

    public required string Detail { get; init; }

    /// <summary>
    /// The procedures judged are those of the model bound to <paramref name="evaluation"/>.
    /// The setup findings are evaluated in the model's procedure order so a check with
    /// several yields its leading reason and its report line does not change between calls.
    /// </summary>
    public static CriterionResultShape Of(
        ProcessModel model,
        EvaluationDefinition evaluation,
        EvaluationCriterion criterion,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(evaluation);
        ArgumentNullException.ThrowIfNull(criterion);
        ArgumentNullException.ThrowIfNull(text);

        // Only procedures bound to this evaluation count; an empty list leaves the check judged by
        // the model checks alone and marks it unused.
        var procedures = model.Procedures.Where(p => p.EvaluationId == evaluation.Id).ToList();
        // The stopping procedure is the one with the lowest abort severity the criterion reaches;
        // a procedure without an abort severity never stops, and equal severities keep model
        // order.
        var stoppedBy = procedures
            .Where(p => p.AbortOnNokSeverity is { } severity && criterion.Severity >= severity)
            .OrderBy(p => p.AbortOnNokSeverity!.Value)
            .FirstOrDefault();

        // Setup findings come first: a check that cannot be judged reads as such even when a
        // procedure would stop on it.
        var setupReason = SetupError(model, procedures, criterion, text);
        var judgeable = setupReason is null;
        var stops = stoppedBy is not null;
        var used = procedures.Count > 0;
        return new CriterionResultShape
        {
            Judgeable = judgeable,
            SetupReason = setupReason,
            Stops = stops,
            StoppedBy = stoppedBy?.Name,
            Used = used,
            Line = !judgeable ? text["Criterion_LineCannotBeJudged"]
                : stops ? text["Criterion_LineFailsAndStops"]
                : text["Criterion_LineFails"],
            Detail = !judgeable ? text["Criterion_DetailCannotBeJudged", setupReason!]
                : stops ? text["Criterion_DetailFailsAndStops", stoppedBy!.Name]
                : used ? text["Criterion_DetailFailsRunFinishes"]
                : text["Criterion_DetailFails"],
        };
    }

    /// <summary>
    /// The model checks only, in one fixed order so a check that fails several reports its
    /// leading reason the same way on every call (the pane and the report).
    /// </summary>
    private static string? SetupError(
        ProcessModel model,
        IReadOnlyList<Procedure> procedures,
        EvaluationCriterion criterion,
        IStringLocalizer text)
    {
        // A channel the model never declared can never be judged, and one the procedures
        // never record has no value to judge -- recorded on every run the check belongs
        // to, not just one.
        if (model.FindChannel(criterion.ChannelId) is null) return text["Criterion_SetupNoChannel"];
        // With no procedures this holds vacuously, so an unused check is not flagged as
        // unrecorded.
        if (!Recorded(model, procedures, criterion.ChannelId)) return text["Criterion_SetupNotRecorded"];

        if (criterion.LimitKind is CriterionLimitKind.RelativeToSetpoint)
        {
            // The reference is checked for existence here; whether it is recorded is checked last,
            // after the limits.
            if (criterion.ReferenceChannelId is not { } reference || model.FindChannel(reference) is null)
                return text["Criterion_SetupNoReference"];
        }

        // A zero or negative end means no closing bound, so only a positive end at or before the
        // start empties the window.
        if (criterion.Anchor == EvaluationAnchorKind.TimeWindow
            && criterion.WindowEndMs > 0
            && criterion.WindowEndMs <= criterion.WindowStartMs)
            return text["Criterion_SetupEmptyWindow"];

        if (criterion.Anchor == EvaluationAnchorKind.Segment)
        {
            // A segment anchor needs every procedure to reach the segment, so one unsuitable
            // procedure blocks the check.
            if (SegmentUnreachable(model, procedures, criterion.SegmentIndex, text) is { } unreachable)
                return unreachable;
        }

        // Limit validity comes before the reference recording check, so bad limits report first
        // when both apply.
        if (!LimitsAreValid(criterion)) return text["Criterion_SetupLimits"];

        // Recorded the same way the channel is, on every run of that comparison: one run of a
        // multi-run comparison recording the reference must not make the model judgeable.
        if (criterion.LimitKind == CriterionLimitKind.RelativeToSetpoint
            && !Recorded(model, procedures, criterion.ReferenceChannelId!.Value))
            return text["Criterion_SetupReferenceNotRecorded"];

        return null;
    }

    private static string? SegmentUnreachable(
        ProcessModel model, IReadOnlyList<Procedure> procedures, int segmentIndex, IStringLocalizer text)
    {
        if (segmentIndex < 0) return text["Criterion_SetupSegmentBeforeFirst"];
        foreach (var procedure in procedures)
        {
            // A procedure with no recipe is looked up with an empty id and reads the same as a
            // non-temporal one.
            if (procedure.Mode != ProcessMode.Temporal
                || model.FindRecipe(procedure.RecipeId ?? Guid.Empty) is not { Kind: RecipeKind.Temporal } recipe)
                return text["Criterion_SetupNoTemporalRecipe", procedure.Name];
            var count = recipe.OrderedSegments.Count;
            // Indices are zero-based: with 3 segments, index 3 reports a last valid index of 2.
            if (segmentIndex >= count)
                return count == 0
                    ? text["Criterion_SetupNoSegments", procedure.Name]
                    : text["Criterion_SetupSegmentPastEnd", procedure.Name, count - 1, segmentIndex];
        }

        return null;
    }

    /// <summary>On EVERY run of the procedures -- not just the first run with a datalog.</summary>
    private static bool Recorded(
        ProcessModel model, IReadOnlyList<Procedure> procedures, Guid channelId)
    {
        foreach (var procedure in procedures)
        {
            // A missing datalog counts as not recorded, so one procedure without one fails the
            // whole check.
            if (model.FindDatalog(procedure.DatalogId) is not { } datalog
                || datalog.OrderedChannels.All(column => column.ChannelId != channelId))
                return false;
        }

        return true;
    }

    private static bool LimitsAreValid(EvaluationCriterion criterion)
    {
        if (!criterion.IsWellFormed) return false;

        // Absent bounds are allowed; only a present bound that is NaN or infinite fails.
        if (criterion.Min is { } min && !double.IsFinite(min)) return false;
        if (criterion.Max is { } max && !double.IsFinite(max)) return false;
        // Tolerance only matters for channel comparisons, and there it must be finite and not
        // negative.
        return criterion.LimitKind != CriterionLimitKind.RelativeToSetpoint
               || (double.IsFinite(criterion.Tolerance) && criterion.Tolerance >= 0);
    }
}
