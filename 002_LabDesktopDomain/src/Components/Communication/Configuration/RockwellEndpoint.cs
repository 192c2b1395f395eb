using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The <c>eip://</c> address a Rockwell controller's source record carries.</summary>
/// <remarks>
/// A ControlLogix device is reached through its backplane slot, so the slot is the address.
/// Any other family has no backplane, so the operator's family choice rides as the
/// <c>family</c> query parameter instead.
/// </remarks>
public static class RockwellEndpoint
{
    public const string Scheme = "eip";
    public const string FamilyParameterName = "family";

    /// <summary>The address for a controller reached through this host and slot, in the given family.</summary>
    public static string Build(string host, int slot, RockwellControllerFamily family) =>
        family.RoutesThroughBackplane()
            ? $"{Scheme}://{host}:{slot}"
            : $"{Scheme}://{host}?{FamilyParameterName}={Token(family)}";

    /// <summary>The address discovery adds a controller with: the host alone for ControlLogix, and
    /// the family parameter without a slot for any other family.</summary>
    public static string Discovered(string host, RockwellControllerFamily family) =>
        family.RoutesThroughBackplane() ? $"{Scheme}://{host}" : Build(host, 0, family);

    /// <summary>
    /// ControlLogix is the default arm, so any family missing from this switch is written as
    /// "controllogix".
    /// </summary>
    public static string Token(RockwellControllerFamily family) => family switch
    {
        RockwellControllerFamily.Plc5 => "plc5",
        RockwellControllerFamily.Slc500 => "slc500",
        RockwellControllerFamily.MicroLogix => "micrologix",
        RockwellControllerFamily.Micro800 => "micro800",
        _ => "controllogix",
    };

    /// <summary>
    /// Parsing walks only the families in All, so a token is accepted only if it is the token of a
    /// listed family. On failure the family is set to ControlLogix and the method returns false.
    /// </summary>
    public static bool TryParseToken(string? token, out RockwellControllerFamily family)
    {
        foreach (var candidate in RockwellControllerFamilies.All)
        {
            // Surrounding spaces are ignored and case does not matter, so " PLC5 " reads as Plc5.
            // A null token never matches.
            if (string.Equals(Token(candidate), token?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                family = candidate;
                return true;
            }
        }

        family = RockwellControllerFamily.ControlLogix;
        return false;
    }

    /// <summary>The address without its query, and the family it asks for. ControlLogix when the
    /// address has no query.</summary>
    /// <remarks>
    /// A query that is not a well-formed family parameter yields <c>null</c> rather than ControlLogix:
    /// the address says <em>something</em>, so silently reading it as a different controller would
    /// have the driver address words on hardware the operator never chose.
    /// </remarks>
    public static (string Host, RockwellControllerFamily? Family) Read(string? address)
    {
        var source = (address ?? string.Empty).Trim();
        var queryAt = source.IndexOf('?', StringComparison.Ordinal);
        if (queryAt < 0)
        {
            // An address with no query is ControlLogix, and any ":slot" stays in the returned
            // host.
            return (source, RockwellControllerFamily.ControlLogix);
        }

        // Each option overwrites the previous result, so with several family options the last
        // valid one wins. The first option that is not a valid family stops the loop with null.
        RockwellControllerFamily? family = RockwellControllerFamily.ControlLogix;
        foreach (var option in source[(queryAt + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = option.Split('=', 2);
            family = equals.Length == 2
                     && string.Equals(Uri.UnescapeDataString(equals[0]), FamilyParameterName, StringComparison.OrdinalIgnoreCase)
                     && TryParseToken(Uri.UnescapeDataString(equals[1]), out var parsed)
                ? parsed
                : null;
            if (family is null)
            {
                break;
            }
        }

        return (source[..queryAt], family);
    }
}
