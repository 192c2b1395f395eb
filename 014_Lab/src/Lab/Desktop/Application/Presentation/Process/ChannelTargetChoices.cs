/*
 * Works out which channel options each target row may pick, so that no two rows claim the same
 * channel. Offered filters the list for one row against the other rows, and FirstFreeChannel picks
 * a default for a new row.
 */
using Lab.Desktop.Application.Presentation.Process;

namespace Lab.Desktop.Application.Presentation.Process;

public static class ChannelTargetChoices
{
    public static IReadOnlyList<IdOption> Offered(IReadOnlyList<IdOption> all, IReadOnlyList<IChannelTargetRow> rows, IChannelTargetRow row)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(row);

        // The row's own channel stays offered even when another row also holds it, so its current
        // choice never drops out of its own list.
        var keep = row.ChannelId;
        var taken = new HashSet<Guid>();
        foreach (var other in rows)
        {
            if (ReferenceEquals(other, row))
            {
                continue;
            }

            var claimed = other.ChannelId;
            if (claimed != Guid.Empty && claimed != keep)
            {
                taken.Add(claimed);
            }
        }

        // With no conflicts the caller gets back the very list passed in, not a copy.
        if (taken.Count == 0)
        {
            return all;
        }

        var offered = new List<IdOption>();
        offered.AddRange(all.Where(option => !option.Id.HasValue || !taken.Contains(option.Id.Value)));
        return offered;
    }

    public static Guid? FirstFreeChannel(IReadOnlyList<IdOption> all, IReadOnlyList<IChannelTargetRow> rows)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(rows);

        var taken = new HashSet<Guid>(rows.Select(row => row.ChannelId));
        foreach (var option in all)
        {
            if (option is { IsSelectable: true, Id: { } id } && !taken.Contains(id))
            {
                return id;
            }
        }

        return null;
    }
}
