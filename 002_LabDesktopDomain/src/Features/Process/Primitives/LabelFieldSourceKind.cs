/*
 * Lists every source a label field can print: fixed facts of the model, unit, procedure, run and
 * one criterion, plus Metadata.
 */
namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The value source a label field prints.
/// </summary>
public enum LabelFieldSourceKind
{
    /// <summary>
    /// As the first member, None has the value 0, so it is the default of any unset
    /// LabelFieldSourceKind.
    /// </summary>
    None,
    Metadata,
    ModelName,
    ModelRevision,
    UnitName,
    UnitCode,
    ProcedureName,
    ProcedureCode,
    RunId,
    RunStartedAt,
    RunFinishedAt,
    RunDuration,
    RunState,
    RunVerdict,
    RunTerminationReason,
    CriterionName,
    CriterionChannel,
    CriterionLimits,
    CriterionSeverity,
    CriterionOutcome,
    CriterionError,
    CriterionWindowStartedAt,
    CriterionClosedAt,
    CriterionSamplesEvaluated,
    CriterionSamplesOut,
    CriterionSamplesUnavailable,
    CriterionSamplesInvalid,
    CriterionAffectedChannels,
    CriterionWorstExcursion,
}
