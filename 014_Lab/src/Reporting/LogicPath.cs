/*
 * Pairs a logic root with the dotted segments that follow it in an expression and decides how many
 * of those segments form an address. MinimumLength sets the complete depth per root, raised for
 * Process when certain segment names appear. MaximumLength caps how far resolution looks.
 * ResolveAddress turns these bounds into a LogicAddress, asking the address space only for
 * folder-addressed roots. Equality and hashing compare the root and every segment ordinally, so
 * candidates can be deduplicated in sets.
 */
using System.Linq;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

/// <summary>A full or partial expression-address candidate.</summary>
internal sealed class LogicPath : System.IEquatable<LogicPath>
{
    #region Constructors

    /// <summary>Initialises a candidate from a root and its remaining segments.</summary>
    public LogicPath(
        Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot root,
        System.Collections.Generic.IReadOnlyList<string> segments)
    {
        // The segment list is kept as given, and equality, hashing and depth checks read it on
        // every call.
        Root = root;
        Segments = segments;
    }

    #endregion

    #region Properties

    /// <summary>Gets the logic root.</summary>
    public Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot Root { get; }

    /// <summary>
    /// Gets the remaining segments.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Segments { get; }

    /// <summary>Gets a value indicating whether <see cref="Root"/> is a folder-addressed root.</summary>
    public bool IsFoldered => Root is Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Connector or Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Variables or Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Alarms;

    /// <summary>Gets the minimum complete-address depth for <see cref="Root"/>.</summary>
    public int MinimumLength =>
        Root switch
        {
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Connector => 3,
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Assets => 2,
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Process when Segments.Count > 2
                && string.Equals(
                    Segments[2],
                    "Productivity",
                    System.StringComparison.Ordinal)
                && Segments.Count > 4
                && (string.Equals(
                        Segments[4],
                        "Outputs",
                        System.StringComparison.Ordinal)
                    || string.Equals(
                        Segments[4],
                        "Procedures",
                        System.StringComparison.Ordinal))
                => 7,
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Process when Segments.Count > 2
                && string.Equals(
                    Segments[2],
                    "Productivity",
                    System.StringComparison.Ordinal)
                => 6,
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Process when Segments.Count > 3
                && string.Equals(Segments[2], "LastRun", System.StringComparison.Ordinal)
                && string.Equals(
                    Segments[3],
                    "Evaluations",
                    System.StringComparison.Ordinal)
                => 7,
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Process when Segments.Count > 3
                && (string.Equals(Segments[2], "LastRun", System.StringComparison.Ordinal)
                || string.Equals(Segments[2], "Procedure", System.StringComparison.Ordinal))
                && string.Equals(
                    Segments[3],
                    "Metadata",
                    System.StringComparison.Ordinal)
                => 5,
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Process => 4,
            _ => 1
        };

    /// <summary>
    /// Gets a value indicating whether enough segments are present to resolve a non-folder item.
    /// </summary>
    public bool IsComplete => Segments.Count >= MinimumLength;

    /// <summary>
    /// Connector caps the probe at five segments and the other folder roots at four. Non-folder
    /// roots fix the length at MinimumLength, even when fewer segments exist; Take then just
    /// returns them all.
    /// </summary>
    private int MaximumLength =>
        Root switch
        {
            Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot.Connector =>
                System.Math.Min(Segments.Count, 5),
            _ when IsFoldered => System.Math.Min(Segments.Count, 4),
            _ => MinimumLength
        };

    #endregion

    #region Public Methods

    /// <summary>
    /// Formats the segments as dot-separated text.
    /// </summary>
    public string ToDottedString() =>
        $"{Root}.{System.String.Join('.', Segments)}";

    /// <summary>
    /// Returns the name-maximal exact address representable by these completions.
    /// </summary>
    public LogicAddress ResolveAddress(ILogicAddressSpace addressSpace)
    {
        // Computed once, because the loop below calls Address repeatedly and MaximumLength reruns
        // the root switch on every read.
        int maximum = MaximumLength;

        // Non-folder roots have a fixed depth, so no lookup is needed. Any extra segments stay
        // outside the address, which lets FindMemberOnValueError inspect the first one as a member
        // name.
        if (!IsFoldered)
            return Address(maximum);

        // Probes from longest to shortest so the name-maximal match wins. For Variables with
        // segments A.B.C.D.E, it tries lengths 4, 3, 2 and then 1. When maximum is below
        // MinimumLength, the loop does not run.
        for (int length = maximum; length >= MinimumLength; length--)
        {
            LogicAddress address = Address(length);

            // The first prefix the address space resolves is returned, and shorter prefixes are
            // never tried.
            if (addressSpace.Resolve(address) is not null)
                return address;
        }

        // When no prefix resolves, the longest candidate is still returned, so callers get an
        // address even for unknown folders.
        return Address(maximum);
    }

    #endregion

    #region Equality Members

    /// <inheritdoc />
    public bool Equals(LogicPath other)
    {
        // Checking the counts first keeps the loop below from indexing past the end of the shorter
        // list.
        if (other is null || other.Root != Root || other.Segments.Count != Segments.Count)
            return false;

        for (int i = 0; i < Segments.Count; i++)
        {
            // Ordinal comparison makes segment matching case-sensitive, so Value and value differ.
            if (!System.String.Equals(Segments[i], other.Segments[i], System.StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    /// <inheritdoc />
    public override bool Equals(object obj) => Equals(obj as LogicPath);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Combines the root with each segment in order, using the same ordinal comparer as Equals,
        // so equal paths always hash alike.
        System.HashCode hash = new();
        hash.Add(Root);

        foreach (string segment in Segments)
            hash.Add(segment, System.StringComparer.Ordinal);

        return hash.ToHashCode();
    }

    /// <inheritdoc />
    public override string ToString() => ToDottedString();

    #endregion

    #region Helpers

    /// <summary>
    /// Creates the address represented by the first <paramref name="length"/> candidate segments.
    /// </summary>
    private LogicAddress Address(int length) => new(Root, Segments.Take(length).ToArray());

    #endregion
}
