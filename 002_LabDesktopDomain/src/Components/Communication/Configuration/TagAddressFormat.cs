using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Is an address written the way its driver reads it? Query-style
/// suffixes are refused for the drivers that take plain addresses, a
/// MELSEC address must be a device code and its number, and an SNMP
/// address must be an object instance.
/// </summary>
public static class TagAddressFormat
{
    private const string RockwellConnectionListing = "Cxn:Standard:";

    public static bool IsAccepted(DriverKind kind, RockwellControllerFamily family, string? address)
    {
        // Only Rockwell families that use data-file addresses get the data-file check; every other
        // case falls back to the kind-only rules.
        if (kind != DriverKind.Rockwell || !RockwellControllerFamilies.UsesDataFileAddress(family))
        {
            return IsAccepted(kind, address);
        }

        return DataFileAddress.Check(address, family, out _) is DataFileAddressFault.None;
    }

    public static bool IsAccepted(DriverKind kind, string? address)
    {
        // Empty or whitespace-only text is refused for every driver, including kinds otherwise
        // accepting anything.
        string text = address?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return false;
        }

        return kind switch
        {
            DriverKind.Beckhoff or DriverKind.Iec61850 => !CarriesSuffixSeparator(text),
            DriverKind.Rockwell => !CarriesSuffixSeparator(text) &&
                !text.StartsWith(RockwellConnectionListing, StringComparison.OrdinalIgnoreCase),
            DriverKind.Mitsubishi => !CarriesSuffixSeparator(text) && IsMelsecDevice(text),
            DriverKind.Snmp => SnmpOid.Check(text) is SnmpOidFault.None,
            _ => true,
        };
    }

    /// <summary>
    /// Any '?', '&amp;' or '=' marks query-style text.
    /// </summary>
    private static bool CarriesSuffixSeparator(string address) =>
        address.IndexOfAny(SuffixSeparators) >= 0;

    /// <summary>
    /// A MELSEC address is a device code, then its number: hexadecimal for
    /// the devices in <see cref="HexNumberedMelsecDevices"/>, decimal for
    /// the rest. Two-letter codes are tried before one-letter ones.
    /// </summary>
    private static bool IsMelsecDevice(string address)
    {
        string normalized = address.ToUpperInvariant();
        // Two-letter codes come first in the array, so "SM10" matches SM, not S; the prefix must
        // leave at least one character.
        string? code = Array.Find(MelsecDeviceCodes,
            candidate => normalized.Length > candidate.Length && normalized.StartsWith(candidate, StringComparison.Ordinal));
        if (code is null)
        {
            return false;
        }

        // Hex-numbered devices take hex digits, e.g. "X1F" passes but "D1F" fails; no sign or "0x"
        // is allowed.
        var style = Array.IndexOf(HexNumberedMelsecDevices, code) >= 0
            ? System.Globalization.NumberStyles.AllowHexSpecifier : System.Globalization.NumberStyles.None;
        return int.TryParse(normalized.AsSpan(code.Length), style,
            System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    private static readonly char[] SuffixSeparators = ['?', '&', '='];

    private static readonly string[] MelsecDeviceCodes =
        ["SM", "SB", "DX", "DY", "SD", "ZR", "SW", "TC", "TS", "TN", "CC", "CS", "CN",
         "SC", "SS", "SN", "TT", "TM", "CT", "CM",
         "M", "L", "F", "V", "S", "X", "Y", "B", "D", "R", "W", "Z", "A"];

    /// <summary>The devices numbered in hexadecimal.</summary>
    private static readonly string[] HexNumberedMelsecDevices = ["X", "Y", "B", "W", "SB", "SW", "DX", "DY"];
}
