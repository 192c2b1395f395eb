/*
 * Immutable record of an item's identity, output unit, quantity and optional hourly rate.
 */
namespace Lab.Desktop.Domain.Features.Process.Productivity;

public sealed record ProductivityQuantitySnapshot(
    Guid Id,
    string Key,
    string Name,
    string OutputUnit,
    double Quantity,
    double? RatePerHour);
