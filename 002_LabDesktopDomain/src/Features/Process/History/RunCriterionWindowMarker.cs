/*
 * Records when a criterion's window opened for one cycle, identified by SourceCriterionId and
 * CycleIndex.
 */
namespace Lab.Desktop.Domain.Features.Process.History;

public sealed class RunCriterionWindowMarker
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SourceCriterionId { get; set; }
    public int CycleIndex { get; set; }
    public DateTimeOffset OpenedAt { get; set; }
}
