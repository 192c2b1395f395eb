using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// A LoRaWAN device's address: the device's EUI, then its role. A sensor node is addressed as
/// <c>lorawan://{eui}/device</c>, a concentrator as <c>lorawan://{eui}/{region}/gateway</c>.
/// </summary>
public static class LoRaWanEndpoint
{
    /// <summary>The scheme of every LoRaWAN device's address.</summary>
    public const string Scheme = "lorawan";

    /// <summary>The resource path of a sensor node.</summary>
    public const string SensorEndpoint = "device";

    /// <summary>The resource path of a concentrator.</summary>
    public const string ConcentratorEndpoint = "gateway";

    /// <summary>The region's wire token: <c>EU868</c>, <c>US915</c>, <c>AU915</c>, <c>AS923</c>, <c>CN470RP1</c>, <c>CN470RP2</c>.</summary>
    public static string Token(LoRaWanRegion region)
    {
        // Every value with no token of its own, EU868 included, maps to "EU868", so an unknown
        // region never yields an empty token.
        return region switch
        {
            LoRaWanRegion.Us915 => "US915",
            LoRaWanRegion.Au915 => "AU915",
            LoRaWanRegion.As923 => "AS923",
            LoRaWanRegion.Cn470Rp1 => "CN470RP1",
            LoRaWanRegion.Cn470Rp2 => "CN470RP2",
            _ => "EU868",
        };
    }

    /// <summary>The region of its <see cref="Token"/>, EU868 where there is none.</summary>
    public static LoRaWanRegion ParseRegion(string token)
    {
        return TryParseRegion(token, out var region) ? region : LoRaWanRegion.Eu868;
    }

    /// <summary>
    /// Whether <paramref name="token"/> is a region's token (case-insensitive), and which.
    /// </summary>
    public static bool TryParseRegion(string? token, out LoRaWanRegion region)
    {
        // A null or blank token matches no region and leaves EU868 in the out value.
        var text = token?.Trim() ?? string.Empty;
        foreach (var candidate in Regions)
        {
            if (string.Equals(text, Token(candidate), StringComparison.OrdinalIgnoreCase))
            {
                region = candidate;
                return true;
            }
        }
        region = LoRaWanRegion.Eu868;
        return false;
    }

    /// <summary>
    /// The role of the device whose path this is: only the concentrator's own endpoint is its
    /// gateway register, every other path (including an empty one) the sensor node's.
    /// </summary>
    public static LoRaWanRole ParseRole(string? resourcePath)
    {
        return string.Equals(resourcePath?.Trim(), ConcentratorEndpoint, StringComparison.OrdinalIgnoreCase)
            ? LoRaWanRole.Concentrator
            : LoRaWanRole.Sensor;
    }

    /// <summary>
    /// Whether a device still awaits its EUI: none is set, and its name is not a bare
    /// sixteen-digit EUI either.
    /// </summary>
    public static bool AwaitsEui(string? eui, string? deviceName)
    {
        return string.IsNullOrWhiteSpace(eui) && !IsBareEui(deviceName?.Trim());
    }

    private static bool IsBareEui(string? value)
    {
        // Only sixteen hex digits with no separators count as bare, so a name like
        // "00-11-22-33-44-55-66-77" does not.
        return value is { Length: 16 } && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// The resource path of a device's role: the concentrator's, the sensor node's otherwise.
    /// </summary>
    public static string ResourcePath(LoRaWanRole role)
    {
        return role == LoRaWanRole.Concentrator ? ConcentratorEndpoint : SensorEndpoint;
    }

    /// <summary>
    /// <paramref name="device"/>'s address: <c>lorawan://{eui}/device</c> for a sensor node,
    /// <c>lorawan://{eui}/{region}/gateway</c> for a concentrator, the EUI in plain form
    /// (<see cref="BareEui"/>). Without an identifier the device's segment
    /// (<see cref="TagAddressing.DeviceSegment"/>) stands in its place.
    /// </summary>
    public static string Build(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        var role = ParseRole(device.ResourcePath);
        var identity = string.IsNullOrWhiteSpace(device.Identifier)
            ? TagAddressing.DeviceSegment(device)
            : device.Identifier.Trim();
        // A region segment appears only in a concentrator's address; a missing or unknown ServerId
        // gives EU868.
        return role == LoRaWanRole.Concentrator
            ? $"{Scheme}://{BareEui(identity)}/{Token(ParseRegion(device.ServerId))}/{ConcentratorEndpoint}"
            : $"{Scheme}://{BareEui(identity)}/{SensorEndpoint}";
    }

    /// <summary>
    /// Parses <paramref name="address"/> into its device identity and role:
    /// <c>lorawan://{eui}/device</c> for a sensor node or <c>lorawan://{eui}/{region}/gateway</c>
    /// for a concentrator.
    /// </summary>
    public static bool TryParse(string? address, out string identity, out LoRaWanRole role)
    {
        identity = string.Empty;
        role = LoRaWanRole.Sensor;
        var parts = (address ?? string.Empty).Split('/');
        // The check is a prefix test on the first part, so "lorawan:" matches, and so would any
        // scheme that starts with "lorawan".
        if (parts.Length < 4 || !parts[0].StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        identity = parts[2];
        role = ParseRole(parts[^1]);
        // The part count must agree with the role: four parts for a sensor, five for a
        // concentrator, whose region sits at parts[3] and is not read here.
        return identity.Length > 0 && (role == LoRaWanRole.Sensor ? parts.Length == 4 : parts.Length == 5);
    }

    /// <summary>
    /// <paramref name="eui"/> without its '-' or ':' separators when it holds sixteen hex
    /// digits; any other input is returned unchanged.
    /// </summary>
    public static string BareEui(string eui)
    {
        Span<char> digits = stackalloc char[16];
        var count = 0;
        foreach (var character in eui)
        {
            if (character is '-' or ':')
            {
                continue;
            }
            // A seventeenth digit or any character that is not hex returns the input as it is, so
            // a name that is not an EUI passes through untouched.
            if (count == digits.Length || !Uri.IsHexDigit(character))
            {
                return eui;
            }
            digits[count++] = character;
        }
        // Fewer than sixteen digits also returns the original, separators included;
        // "00:11:22:33:44:55:66:77" becomes "0011223344556677".
        return count == digits.Length ? new string(digits) : eui;
    }

    /// <summary>The supported regions, in their declared order.</summary>
    public static IReadOnlyList<LoRaWanRegion> Regions { get; } =
    [
        LoRaWanRegion.Eu868,
        LoRaWanRegion.Us915,
        LoRaWanRegion.Au915,
        LoRaWanRegion.As923,
        LoRaWanRegion.Cn470Rp1,
        LoRaWanRegion.Cn470Rp2,
    ];
}
