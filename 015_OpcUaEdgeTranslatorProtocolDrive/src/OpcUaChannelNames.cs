using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Names for the channels a browse proposes, taken from the nodes themselves
/// rather than from a running count.
/// </summary>
internal static class OpcUaChannelNames
{
    /// <summary>
    /// The longest name that may be proposed.
    /// </summary>
    internal const int MaxLength = 128;

    /// <summary>
    /// Names every node from the browse names it was read with, outermost first:
    /// a node named by its own browse name alone gets that name, one that meets
    /// another gets its own name joined behind the names around it.
    /// </summary>
    public static string[] Propose(IReadOnlyList<IReadOnlyList<string>> browseNames)
    {
        // A null list throws; null or blank names inside a route are dropped, so a route may end
        // up with no names at all.
        ArgumentNullException.ThrowIfNull(browseNames);

        // Each route starts with its innermost name and takes one more outer name
        // only while it still meets another route's name.
        var segments = new string[browseNames.Count][];
        var depth = new int[browseNames.Count];
        for (var point = 0; point < segments.Length; point++)
        {
            segments[point] = [.. browseNames[point]
                .Select(name => name?.Trim() ?? string.Empty)
                .Where(name => name.Length > 0)];
            // A route with no names starts at depth zero and composes to an empty reading, which
            // Fit later replaces.
            depth[point] = Math.Min(1, segments[point].Length);
        }

        bool extended;
        do
        {
            // The loop ends once no route in any meeting can grow, either because it has used all
            // its names or because the next name would pass the ceiling.
            extended = false;
            // The routes that meet one another in a reading share one key.
            foreach (var meeting in Meetings(Compose(segments, depth)))
            {
                foreach (var route in meeting)
                {
                    if (depth[route] >= segments[route].Length)
                    {
                        continue;
                    }

                    // Only a name that still fits takes the step.
                    if (Join(segments[route], depth[route] + 1).Length > MaxLength)
                    {
                        continue;
                    }

                    // Every route in a meeting steps together, so one that meets another keeps
                    // pace with it rather than leaving the other behind.
                    depth[route]++;
                    extended = true;
                }
            }
        } while (extended);

        return Settle(Compose(segments, depth));
    }

    /// <summary>
    /// The routes grouped by the reading they compose: those sharing a reading
    /// are the ones that would otherwise be handed the same name.
    /// </summary>
    private static IEnumerable<IGrouping<string, int>> Meetings(string[] names)
        => Enumerable.Range(0, names.Length)
            .GroupBy(point => TagAddressing.Segment(names[point]), StringComparer.OrdinalIgnoreCase)
            .Where(meeting => meeting.Skip(1).Any());

    private static string[] Compose(string[][] segments, int[] depth)
    {
        var names = new string[segments.Length];
        for (var point = 0; point < names.Length; point++)
        {
            names[point] = Join(segments[point], depth[point]);
        }

        return names;
    }

    /// <summary>
    /// Takes the last count names, joined by dots: for ["Plant", "Line1", "Temp"] and a count of 2
    /// the result is "Line1.Temp".
    /// </summary>
    private static string Join(string[] segments, int count) => string.Join('.', segments[^count..]);

    /// <summary>
    /// The names clipped to the ceiling; names that still meet after that are
    /// told apart by a counted suffix.
    /// </summary>
    private static string[] Settle(string[] composed)
    {
        // Names are clipped first, so two long names can come to meet only after clipping.
        var names = composed.Select(name => Fit(name, string.Empty)).ToArray();

        // Suffixed names can meet a name of their own or one another once clipped
        // to one ceiling, so they count apart until free of everything settled.
        var taken = new HashSet<string>(
            names.Select(TagAddressing.Segment), StringComparer.OrdinalIgnoreCase);
        var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var point = 0; point < names.Length; point++)
        {
            // The first holder of a reading keeps it unchanged; only later repeats get a suffix.
            if (counted.Add(TagAddressing.Segment(names[point])))
            {
                continue;
            }

            // With a ceiling of 128, a repeat clipped to 126 characters takes " 2" and becomes 128
            // long, and the count climbs until the reading is free.
            for (var argument = 2; ; argument++)
            {
                var candidate = Fit(names[point], $" {argument}");
                if (taken.Add(TagAddressing.Segment(candidate)))
                {
                    names[point] = candidate;
                    break;
                }
            }
        }

        return names;
    }

    private static string Fit(string name, string suffix)
    {
        var room = MaxLength - suffix.Length;
        // An empty name is handed to Segment instead of being used as it stands.
        var kept = name.Length == 0 ? TagAddressing.Segment(name) : name;
        if (kept.Length > room)
        {
            // Trailing spaces are trimmed after the cut, so a suffix never follows a space.
            kept = kept[..room].TrimEnd();
        }

        return kept + suffix;
    }
}
