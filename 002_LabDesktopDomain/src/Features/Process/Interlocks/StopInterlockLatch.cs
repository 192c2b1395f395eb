/*
 * Mutable record pairing a unit identifier with its trip time and last-update time.
 */
namespace Lab.Desktop.Domain.Features.Process.Interlocks;

public sealed class StopInterlockLatch
{
    public Guid UnitId { get; set; }
    public DateTimeOffset TrippedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
