/*
 * Immutable record combining a procedure's identity, output unit, quantity and optional hourly
 * rate with its metrics.
 */
namespace Lab.Desktop.Domain.Features.Process.Productivity;

public sealed record ProcedureProductivitySnapshot(
    Guid ProcedureId,
    string Key,
    string Name,
    string OutputUnit,
    double Quantity,
    double? RatePerHour,
    ProductivityMetricsSnapshot Metrics);
