using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The wording the driver catalogue and the tree's browse fields share — one
/// place both read, so neither grows its own copy of what a driver, its
/// address hints, or its discovery target mean.
/// </summary>
public static class ConnectorDriverText
{
    public static string MissingNotice(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Each method reads a resource key built from the enum name, so renaming an enum member
        // changes which text is looked up.
        return text["Driver_MissingNotice"];
    }

    public static string Description(DriverKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"DriverDescription_{kind}"];
    }

    /// <summary>The address hint a device field shows against a driver's family.</summary>
    public static string AddressHint(DriverKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"DriverAddressHint_{kind}"];
    }

    public static string AddressHint(
        DriverKind kind, RockwellControllerFamily family, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only the Rockwell Data Highway driver varies its hint by controller family; every other
        // kind ignores the family.
        if (kind != DriverKind.Rockwell)
            return AddressHint(kind, text);

        // Data-file families are checked before Micro800, and any other family falls back to the
        // driver's plain hint.
        return RockwellControllerFamilies.UsesDataFileAddress(family)
            ? text["RockwellAddressHint_DataFile"]
            : family == RockwellControllerFamily.Micro800
                ? text["RockwellAddressHint_Micro800"]
                : AddressHint(kind, text);
    }

    /// <summary>The address hint a device field shows against a broker mode.</summary>
    public static string MqttAddressHint(MqttDeviceMode mode, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"MqttAddressHint_{mode}"];
    }

    /// <summary>
    /// The browse fields' guide text for one driver — the address to point such
    /// a driver at. Null for a driver without a discovery target.
    /// Reads the same <see cref="Driver.DiscoveryTargetHint"/> flag the catalogue
    /// page does, so the two cannot drift apart.
    /// </summary>
    public static string? DiscoveryTargetHint(Driver driver, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(text);

        // Only whether the driver's hint is null is read; the shown text always comes from the
        // localized key for the driver's kind.
        return driver.DiscoveryTargetHint is null
            ? null
            : text[$"DriverDiscoveryTarget_{driver.Kind}"];
    }

    /// <summary>
    /// The prose naming what pointing a driver at something here means — carried
    /// on the definition, so a driver without one falls back to a shared text.
    /// </summary>
    public static string? DiscoveryTargetRequirement(DriverKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A driver whose definition carries no requirement gets the shared fallback text rather
        // than a per-kind key.
        return Driver.For(kind).DiscoveryTargetRequirement is null
            ? text["DiscoveryTargetRequirement_Unreadable"]
            : text[$"DiscoveryTargetRequirement_{kind}"];
    }
}
