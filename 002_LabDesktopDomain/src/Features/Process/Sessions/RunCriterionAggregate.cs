using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// One criterion across every cycle, and the cross-cycle outcome.
/// </summary>
/// <remarks>
/// <para>
/// Within a cycle, the result that closed last counts. Across cycles, any cycle
/// judged not met makes the outcome not met; otherwise any indeterminate cycle makes
/// it indeterminate; otherwise it is met.
/// </para>
/// <para>
/// Results are grouped by <see cref="SourceCriterionId" />; the name, channel, limits
/// and severity are taken from the last cycle.
/// </para>
/// </remarks>
public sealed record RunCriterionAggregate
{
    /// <summary>
    /// One aggregate per criterion the results name, ordered by the earliest close
    /// among that criterion's results.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="results"/> is <see langword="null" />.
    /// </exception>
    public static IReadOnlyList<RunCriterionAggregate> FoldAll(
        IEnumerable<RunCriterionResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);

        // Grouping before Fold means each group names a single criterion, so Fold's same-criterion
        // check cannot fail here; an empty input gives an empty list.
        return [.. results
            .GroupBy(result => result.SourceCriterionId)
            .OrderBy(group => group.Min(result => result.ClosedAt))
            .Select(group => Fold(group))];
    }

    public static RunCriterionAggregate Fold(
        IEnumerable<RunCriterionResult> criterionResults)
    {
        ArgumentNullException.ThrowIfNull(criterionResults);

        // Within a cycle only the result that closed last survives, so a later re-judgement
        // replaces an earlier one; ties on ClosedAt keep the one met last, since OrderBy is
        // stable.
        var allResults = criterionResults
            .GroupBy(result => result.CycleIndex)
            .Select(cycle => cycle.OrderBy(result => result.ClosedAt).Last())
            .OrderBy(result => result.CycleIndex)
            .ToList();

        // Checked after grouping because an empty sequence only shows once enumerated.
        if (allResults.Count == 0)
            throw new ArgumentException(
                "At least one criterion result is required.", nameof(criterionResults));

        var criterionId = allResults[0].SourceCriterionId;
        // Mixing criteria would blend unrelated readings and limits into one outcome.
        if (allResults.Any(result => result.SourceCriterionId != criterionId))
            throw new ArgumentException(
                "Every result must name the same criterion.", nameof(criterionResults));

        // Cycles are sorted by index, so this is the highest-numbered cycle and supplies the
        // descriptive fields.
        var last = allResults[^1];
        // Not met dominates: cycles judged Ok, Indeterminate, Nok give Nok; Ok, Indeterminate
        // gives Indeterminate; only all Ok gives Ok.
        var outcome = allResults.Any(
                result => result.Outcome == CriterionOutcome.Nok)
            ? CriterionOutcome.Nok
            : allResults.Any(
                    result => result.Outcome == CriterionOutcome.Indeterminate)
                ? CriterionOutcome.Indeterminate
                : CriterionOutcome.Ok;

        return new RunCriterionAggregate
        {
            SourceCriterionId = criterionId,
            CriterionName = last.CriterionName,
            ChannelName = last.ChannelName,
            Outcome = outcome,
            Value = allResults.LastOrDefault(
                result => result.Value != null)?.Value,
            MinValue = allResults.Min(result => result.MinValue),
            MaxValue = allResults.Max(result => result.MaxValue),
            Limits = last.Limits,
            WorstExcursion = allResults.Max(result => result.WorstExcursion),
            Severity = last.Severity,
            JudgedCycles = allResults.Count,
            FailedCycles = allResults.Count(
                result => result.Outcome == CriterionOutcome.Nok)
        };
    }

    /// <summary>The criterion these results are about.</summary>
    public required Guid SourceCriterionId { get; init; }

    /// <summary>The name shown to the operator.</summary>
    public required string CriterionName { get; init; }

    /// <summary>The channel the criterion judged.</summary>
    public required string ChannelName { get; init; }

    /// <summary>The cross-cycle outcome.</summary>
    public required CriterionOutcome Outcome { get; init; }

    /// <summary>True when the cross-cycle outcome is met.</summary>
    public bool Passed => Outcome == CriterionOutcome.Ok;

    /// <summary>
    /// The last reading present across the cycles.
    /// </summary>
    public double? Value { get; init; }

    /// <summary>The least reading across the run.</summary>
    public double? MinValue { get; init; }

    /// <summary>The greatest reading across the run.</summary>
    public double? MaxValue { get; init; }

    /// <summary>The limits of the last cycle.</summary>
    public required string Limits { get; init; }

    /// <summary>
    /// The greatest excursion across the run.
    /// </summary>
    public double? WorstExcursion { get; init; }

    /// <summary>The severity of the last cycle.</summary>
    public CriterionSeverity Severity { get; init; }

    /// <summary>How many cycles judged the criterion.</summary>
    public int JudgedCycles { get; init; }

    /// <summary>How many judged the criterion not met.</summary>
    public int FailedCycles { get; init; }
}
