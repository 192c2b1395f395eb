/*
 * Declares the immutable records that describe database row writes. An action plan groups row
 * commands under a trigger and a unit, each command names a table, a verdict filter and its column
 * bindings, and an attempt pairs a command with the row values gathered for it.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace ProcessRuntime;

internal sealed partial class ProcessService
{
    sealed record ColumnBinding(
        string Column,
        DatabaseColumnSourceKind Source,
        Guid? SourceId,
        string FieldName,
        string FixedText);

    sealed record DatabaseRowCommand(
        Guid CommandId,
        string GroupName,
        Guid? DeviceId,
        string Table,
        RunVerdictFilter VerdictFilter,
        IReadOnlyList<ColumnBinding> Columns);

    sealed record ActionPlan(
        ProcessActionTrigger Trigger,
        string UnitName,
        string UnitCode,
        IReadOnlyList<DatabaseRowCommand> Rows);

    /// <summary>
    /// Record equality compares Values by list reference, not by contents, so two attempts holding
    /// equal values in different lists are unequal.
    /// </summary>
    sealed record AttemptRecord(DatabaseRowCommand Command, IReadOnlyList<DatabaseRowValue> Values);

    sealed partial record RunSnapshot(
        string ProcedureName,
        IReadOnlyList<RunMetadataValue> Metadata,
        IReadOnlyList<RunCriterionResult> CriterionResults);
}
