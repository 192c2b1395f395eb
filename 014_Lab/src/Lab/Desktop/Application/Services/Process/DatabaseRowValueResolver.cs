using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Resolves one database column's cell value from the run. It is point-in-time and
/// side-effect free: it never opens a database connection.
///
/// Two modes are needed because the row is written at two different times. A
/// context-bound column (fixed text, metadata) is known while the run is still being
/// prepared, so it can be written when the run starts. A completion-bound column
/// (run identifier, unit, procedure, statuses, times, measurements) can only be
/// resolved once the run has stopped and its integrated measurements are in hand.
/// </summary>
public static class DatabaseRowValueResolver
{
    /// <summary><c>true</c> when <paramref name="source"/> belongs to a run's context and can be written at start.</summary>
    public static bool AvailableAtStart(DatabaseColumnSourceKind source)
    {
        // The default source kind counts as start-available, so a column left unset is written at
        // start and AtStart resolves it to null.
        return source
            is default(DatabaseColumnSourceKind)
            or DatabaseColumnSourceKind.Metadata
            or DatabaseColumnSourceKind.FixedText;
    }

    /// <summary><c>true</c> when <paramref name="source"/> reads one criterion's integrated outcome.</summary>
    public static bool IsCriterionSource(DatabaseColumnSourceKind source)
    {
        // This range test relies on every criterion kind being declared contiguously between
        // CriterionOutcome and CriterionFailedCycles; a kind added outside that span is not
        // treated as a criterion column.
        return source is >= DatabaseColumnSourceKind.CriterionOutcome and <= DatabaseColumnSourceKind.CriterionFailedCycles;
    }

    /// <summary>
    /// One resolved cell value for a run that has already stopped. A criterion column
    /// whose criterion is absent returns <c>null</c>.
    ///
    /// <paramref name="unitName"/> and <paramref name="unitCode"/> are the test record
    /// selected when the run began. They are accepted rather than read from whatever
    /// is selected now: a running test keeps its record, and the report must name the
    /// record it reports.
    /// </summary>
    public static object? AtCompletion(
        DatabaseColumnSourceKind source,
        Guid? sourceId,
        string? fieldName,
        string? fixedText,
        LastRunSnapshot run,
        TimeZoneInfo stationZone,
        string? unitName = null,
        string? unitCode = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(stationZone);

        if (IsCriterionSource(source))
        {
            // A missing id and an id the run does not contain both give null, so a criterion
            // dropped from the procedure leaves an empty cell rather than failing the row.
            if (sourceId is not { } criterionId || run.FindCriterion(criterionId) is not { } criterion)
            {
                return null;
            }

            return ValueOf(source, criterion);
        }

        return source switch
        {
            DatabaseColumnSourceKind.FixedText => fixedText ?? string.Empty,
            DatabaseColumnSourceKind.Metadata => sourceId is { } metadataFieldId ? run.Metadata.Find(metadataFieldId, fieldName)?.Value : null,
            DatabaseColumnSourceKind.RunId => run.RunId.ToString("D"),
            DatabaseColumnSourceKind.Procedure => run.Procedure,
            DatabaseColumnSourceKind.UnitName => string.IsNullOrWhiteSpace(unitName) ? null : unitName,
            DatabaseColumnSourceKind.UnitCode => string.IsNullOrWhiteSpace(unitCode) ? null : unitCode,
            DatabaseColumnSourceKind.Status => run.Status.ToString(),
            DatabaseColumnSourceKind.Verdict => run.Verdict.ToString(),
            DatabaseColumnSourceKind.StartedAt => Local(run.StartedAt, stationZone),
            DatabaseColumnSourceKind.FinishedAt => run.FinishedAt is { } finishedAt ? Local(finishedAt, stationZone) : null,
            DatabaseColumnSourceKind.Elapsed => run.Elapsed?.TotalSeconds,
            DatabaseColumnSourceKind.CycleCount => (long)run.CycleCount,
            DatabaseColumnSourceKind.FailedCycles => (long)run.FailedCycles,
            _ => null,
        };
    }

    /// <summary>
    /// One start-time cell, resolved from the operator's start metadata. Returns
    /// <c>null</c> for a source that is not a context column, and for a metadata
    /// column without a field.
    /// </summary>
    public static object? AtStart(
        DatabaseColumnSourceKind source,
        Guid? sourceId,
        string? fieldName,
        string? fixedText,
        FrozenRunMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        return source switch
        {
            DatabaseColumnSourceKind.FixedText => fixedText ?? string.Empty,
            DatabaseColumnSourceKind.Metadata => sourceId is { } fieldId ? metadata.Find(fieldId, fieldName)?.Value : null,
            _ => null,
        };
    }

    private static object? ValueOf(DatabaseColumnSourceKind column, RunCriterionAggregate criterion)
    {
        return column switch
        {
            DatabaseColumnSourceKind.CriterionOutcome => criterion.Outcome.ToString(),
            DatabaseColumnSourceKind.CriterionPassed => criterion.Passed,
            DatabaseColumnSourceKind.CriterionValue => criterion.Value,
            DatabaseColumnSourceKind.CriterionMinValue => criterion.MinValue,
            DatabaseColumnSourceKind.CriterionMaxValue => criterion.MaxValue,
            DatabaseColumnSourceKind.CriterionLimits => criterion.Limits,
            DatabaseColumnSourceKind.CriterionWorstExcursion => criterion.WorstExcursion,
            DatabaseColumnSourceKind.CriterionFailedCycles => (long)criterion.FailedCycles,
            _ => null,
        };
    }

    private static DateTime Local(DateTimeOffset instant, TimeZoneInfo stationZone)
    {
        // The offset is dropped after conversion to station time, and the kind is set to
        // Unspecified so a database provider does not shift the value again as UTC or
        // machine-local time.
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(instant, stationZone).DateTime, DateTimeKind.Unspecified);
    }
}
