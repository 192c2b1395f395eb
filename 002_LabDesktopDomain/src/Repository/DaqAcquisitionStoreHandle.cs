/*
 * Pairs an IDaqAcquisitionStore with a database file name; both must be set at creation and cannot
 * change afterwards.
 */
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Repository;

public sealed class DaqAcquisitionStoreHandle
{
    public required IDaqAcquisitionStore Store { get; init; }
    public required string DatabaseFileName { get; init; }
}
