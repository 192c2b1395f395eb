/*
 * Places one process channel in a datalog as a column; Datalog.OrderedChannels sorts these rows by
 * Order to give the column sequence.
 */
namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class DatalogChannel
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid DatalogId { get; set; }
    public Datalog? Datalog { get; set; }

    public Guid ChannelId { get; set; }
    public ProcessChannel? Channel { get; set; }

    /// <summary>Column order in the datalog.</summary>
    public int Order { get; set; }
}
