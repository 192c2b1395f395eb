/*
 * Holds one observation's state for an occurrence, with optional activity, name, message and
 * severity details.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// The optional trailing parameters default to null, so positional construction can leave them out.
/// </summary>
public sealed record OccurrenceObservationSnapshot(
    Guid OccurrenceId,
    Guid ObservationId,
    DateTimeOffset ObservationStartedAt,
    bool HasConfirmedCondition,
    bool IsActive,
    bool IsUnavailable,
    DateTimeOffset? ActiveSince = null,
    string? OccurrenceName = null,
    string? Message = null,
    OccurrenceSeverity? Severity = null);
