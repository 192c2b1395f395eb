/*
 * Gives each editor section title a fixed rank, so components that sort their collapsible sections
 * by RankOf all place the shared groups the same way. Order is the single source: Sequence exposes
 * it, Shared filters the OwnSections marker out of it, and OwnRank and RankOf look titles up in it
 * by exact, case-sensitive string equality. Shared and OwnRank are computed by static initializers
 * from Order, which runs first only because it is declared above them; moving them above it would
 * leave Order unset when they read it.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard;

/// <summary>
/// The order a component's editor presents its inspector sections in.
/// </summary>
/// <remarks>
/// Each component supplies its own collapsible sections. Sorting them by this one order
/// places the groups every editor shares in the same positions, with a component's own
/// sections at the <see cref="OwnSections"/> slot.
/// </remarks>
public static class EditorSectionOrder
{
    /// <summary>
    /// Groups every editor shares, in the order they appear there. A component that does not
    /// list one of them simply skips it.
    /// </summary>
    private static readonly string[] Order =
    [
        // What is shown.
        Content,
        // Reads the component makes to build what it shows.
        Data,
        // How the shown values are rendered: labels, positions, stacking.
        Format,
        // The component's own settings; placed after the above.
        OwnSections,
        History,
        Scale,
        Drawing,
        Toolbox,
    ];

    /// <summary>
    /// What is shown.
    /// </summary>
    public const string Content = "Content";

    /// <summary>
    /// Reads the component makes to build what it shows.
    /// </summary>
    public const string Data = "Data";

    /// <summary>
    /// How the shown values are rendered: labels, positions, stacking.
    /// </summary>
    public const string Format = "Format";

    /// <summary>
    /// The component's own settings, listed between the format and history groups.
    /// </summary>
    public const string OwnSections = "the component's own sections";

    /// <summary>
    /// Time span and resolution, for a component that keeps recorded history.
    /// </summary>
    public const string History = "History";

    /// <summary>
    /// Value limits and tick formation.
    /// </summary>
    public const string Scale = "Scale";

    /// <summary>
    /// Visual finish: fidelity and performance trade-offs.
    /// </summary>
    public const string Drawing = "Fidelity and performance";

    /// <summary>
    /// The toolbox group.
    /// </summary>
    public const string Toolbox = "Toolbox";

    /// <summary>
    /// Every shared group, in presentation order.
    /// </summary>
    public static IReadOnlyList<string> Sequence => Order;

    /// <summary>
    /// The shared groups, everything except <see cref="OwnSections"/>.
    /// </summary>
    public static IReadOnlyList<string> Shared { get; } =
        [.. Order.Where(title => !string.Equals(title, OwnSections, StringComparison.Ordinal))];

    /// <summary>
    /// The position of <see cref="OwnSections"/>, for a caller whose own sections span two
    /// view parts and so order separately below and above the shared block.
    /// </summary>
    public static int OwnRank { get; } = Array.IndexOf(Order, OwnSections);

    /// <summary>
    /// The position of a shared group, which keeps its place when the component's own
    /// sections are ordered alongside it. A title the order does not know is rank
    /// <see cref="OwnRank"/>, so an unrecognised group is treated as the component's own.
    /// </summary>
    public static int RankOf(string title)
    {
        // Ranks follow the array positions: Content 0, Data 1, Format 2, OwnSections 3, History 4,
        // Scale 5, Drawing 6, Toolbox 7. Matching is exact, so "data" does not match Data.
        var rank = Array.IndexOf(Order, title);
        // An unknown title such as "Colors" gets OwnRank 3, which places it after Format (2) and
        // before History (4); all of a component's own sections share rank 3, so their order among
        // themselves depends on the caller's sort.
        return rank >= 0 ? rank : OwnRank;
    }

    /// <summary>
    /// Whether a title names a group every editor shares, as opposed to a section the
    /// component carries for itself.
    /// </summary>
    public static bool IsShared(string title) =>
        Array.IndexOf(Order, title) >= 0 && !string.Equals(title, OwnSections, StringComparison.Ordinal);
}
