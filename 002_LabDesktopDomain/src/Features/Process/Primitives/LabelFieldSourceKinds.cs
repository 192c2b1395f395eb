namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// What kind of value a label field source yields, and whether it is known when a run starts.
/// </summary>
public static class LabelFieldSourceKinds
{
    /// <summary>Sources that yield a point in time.</summary>
    public static bool IsDateTime(this LabelFieldSourceKind source) => source
        is LabelFieldSourceKind.RunStartedAt
        or LabelFieldSourceKind.RunFinishedAt
        or LabelFieldSourceKind.CriterionWindowStartedAt
        or LabelFieldSourceKind.CriterionClosedAt;

    /// <summary>Sources that yield a number.</summary>
    public static bool IsNumber(this LabelFieldSourceKind source) => source
        is LabelFieldSourceKind.RunDuration
        or LabelFieldSourceKind.CriterionSamplesEvaluated
        or LabelFieldSourceKind.CriterionSamplesOut
        or LabelFieldSourceKind.CriterionSamplesUnavailable
        or LabelFieldSourceKind.CriterionSamplesInvalid
        or LabelFieldSourceKind.CriterionWorstExcursion;

    /// <summary>
    /// Sources whose value is known when the run starts: the run's context (model, unit,
    /// procedure, metadata), its id, start time and state. Finish time, duration, verdict,
    /// termination and criterion values only exist once the run has ended.
    /// </summary>
    public static bool AvailableAtStart(this LabelFieldSourceKind source) => source
        is LabelFieldSourceKind.None
        or LabelFieldSourceKind.Metadata
        or LabelFieldSourceKind.ModelName
        or LabelFieldSourceKind.ModelRevision
        or LabelFieldSourceKind.UnitName
        or LabelFieldSourceKind.UnitCode
        or LabelFieldSourceKind.ProcedureName
        or LabelFieldSourceKind.ProcedureCode
        or LabelFieldSourceKind.RunId
        or LabelFieldSourceKind.RunStartedAt
        or LabelFieldSourceKind.RunState;
}
