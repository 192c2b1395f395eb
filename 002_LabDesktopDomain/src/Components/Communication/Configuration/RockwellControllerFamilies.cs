using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>What a device's controller family requires beyond the CIP connection itself.</summary>
/// <remarks>
/// ControlLogix is routed through a backplane slot and names tags by symbol, while PLC-5, SLC 500
/// and MicroLogix are reached directly and address fixed data-file words.
/// </remarks>
public static class RockwellControllerFamilies
{
    /// <summary>Whether this family is addressed by data file and element rather than by tag name.</summary>
    public static bool UsesDataFileAddress(this RockwellControllerFamily family) =>
        family is RockwellControllerFamily.Plc5 or RockwellControllerFamily.Slc500 or RockwellControllerFamily.MicroLogix;

    /// <summary>Whether the CIP connection is routed through a backplane slot.</summary>
    public static bool RoutesThroughBackplane(this RockwellControllerFamily family) =>
        family == RockwellControllerFamily.ControlLogix;

    /// <summary>Whether this family can be asked for its tag list during discovery.</summary>
    /// <remarks>
    /// Data-file families have no named tags to list.
    /// </remarks>
    public static bool ListsTags(this RockwellControllerFamily family) => !family.UsesDataFileAddress();

    /// <summary>Every family an operator may choose.</summary>
    public static IReadOnlyList<RockwellControllerFamily> All { get; } =
    [
        RockwellControllerFamily.ControlLogix,
        RockwellControllerFamily.Plc5,
        RockwellControllerFamily.Slc500,
        RockwellControllerFamily.MicroLogix,
        RockwellControllerFamily.Micro800,
    ];
}
