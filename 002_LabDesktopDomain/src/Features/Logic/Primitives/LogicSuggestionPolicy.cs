namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// The suggestion picker's rank weights and sweep limits — one formula over many
/// candidate roots rather than a bespoke ordering per root.
/// </summary>
public static class LogicSuggestionPolicy
{
    private const int LivePointWeight = 10;
    private const int LibraryWeight = 0;

    /// <summary>
    /// Hard ceiling on a picker sweep.
    /// </summary>
    public const int SweepCeiling = 2000;

    /// <summary>
    /// The root's slice of <see cref="SweepCeiling"/>.
    /// </summary>
    public static int SweepShare(LogicRoot root) => root switch
    {
        LogicRoot.Connector => 700,
        LogicRoot.Process => 500,
        LogicRoot.Variables => 350,
        LogicRoot.Alarms => 250,
        LogicRoot.Assets => 180,
        _ => LivePointWeight
    };

    /// <summary>The configured weight for a root — 10 live, 0 authored libraries.</summary>
    public static int Weight(LogicRoot root) =>
        root == LogicRoot.Assets ? LibraryWeight : LivePointWeight;
}
