namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The value source a database column imports, captured from the row's
/// procedure.
/// </summary>
public enum DatabaseColumnSourceKind
{
    /// <summary>
    /// None imports nothing; the values are read from the row's procedure when the row is built.
    /// </summary>
    None,
    FixedText,
    Metadata,
    RunId,
    Procedure,

    /// <summary>Unit name.</summary>
    UnitName,

    /// <summary>Unit identification code.</summary>
    UnitCode,
    Status,
    Verdict,
    StartedAt,
    FinishedAt,
    Elapsed,
    CycleCount,
    FailedCycles,

    /// <summary>
    /// One run-level criterion's overall outcome.
    /// </summary>
    CriterionOutcome,
    /// <summary>
    /// The criterion kinds below refer to one run-level criterion, like CriterionOutcome above.
    /// </summary>
    CriterionPassed,
    CriterionValue,
    CriterionMinValue,
    CriterionMaxValue,
    CriterionLimits,
    CriterionWorstExcursion,
    CriterionFailedCycles,
}
