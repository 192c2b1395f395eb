using System;
using System.Collections.Generic;
using System.Linq;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Tick count, ordered apply set and clear semantics for bulk Connector tag configuration.
/// Framework-free and deterministic: effective rows arrive in table order, and
/// Apply writes in this order: the seed first, then the ticked rows in that same order,
/// each once.
/// </summary>
public static class TagMassEdit
{
    /// <summary>Authoritative tick count: ticked rows in the effective subset.
    /// Fail-fast argument validity.</summary>
    public static int TickedCount(IEnumerable<ChannelNode> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return rows.Count(row => row.IsSelectedForEdit);
    }

    /// <summary>The canonical ordered set: the pending seed first, then every other
    /// ticked row, each exactly once, in effective order.</summary>
    public static IReadOnlyList<ChannelNode> Reached(IEnumerable<ChannelNode> rows, ChannelNode edited)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(edited);
        // The seed is always first even when it is not ticked, and a ticked seed is skipped in the
        // filter so it is never written twice.
        return [edited, .. rows.Where(row => row.IsSelectedForEdit && !ReferenceEquals(row, edited))];
    }

    /// <summary>
    /// Writes the whole effective set through <paramref name="write"/>
    /// in <see cref="Reached"/> order (the seed first, then the other ticked rows
    /// once each) and clears the effective rows' selection afterwards.
    /// Returns how many ticked rows the seed carried over.
    /// </summary>
    public static int Apply(
        IEnumerable<ChannelNode> rows,
        ChannelNode edited,
        Action<ChannelNode> write)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(write);
        var reached = Reached(rows, edited);
        // The seed is not counted as carried: with the seed plus two other ticked rows, reached
        // holds 3 and this returns 2.
        var carried = reached.Count - 1;
        foreach (var row in reached)
        {
            write(row);
        }

        // Selection is cleared only after every write has run; if a write throws, the ticks stay
        // set for another attempt.
        Clear(rows);
        return carried;
    }

    /// <summary>Discard path: clears exactly the effective rows' selection.</summary>
    public static void Clear(IEnumerable<ChannelNode> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        foreach (var row in rows)
        {
            // Every effective row is cleared, including the seed and rows that were never ticked.
            row.IsSelectedForEdit = false;
        }
    }
}
