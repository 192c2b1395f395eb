#nullable enable
namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Read-only diagnostic for one occurrence condition-evaluation failure.
/// </summary>
/// <remarks>
/// <para>
/// Pairs the process-unit name with the existing error record, which is passed
/// through unchanged.
/// </para>
/// </remarks>
public sealed record OccurrenceEvaluationDiagnostic(
    string UnitName,
    OccurrenceConditionError Error);
