using System;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// What a controller's EtherNet/IP identity datagram names a controller to be and to come from.
/// </summary>
internal static class RockwellControllerIdentity
{
    /// <summary>
    /// Where the length byte of the identity object's product name sits, after the vendor, device type, product code,
    /// revision, status and serial number. EtherNet/IP's encapsulation is little-endian throughout.
    /// </summary>
    internal const int ProductNameOffset = 62;

    /// <summary>
    /// Where the identity object's vendor id sits in the datagram.
    /// </summary>
    internal const int VendorOffset = 48;

    /// <summary>
    /// OMRON's vendor id in an identity object.
    /// </summary>
    internal const ushort OmronVendor = 47;

    /// <summary>
    /// The product name a responder's own identity object says it is, or <see langword="null" /> when the datagram is too short
    /// to say or the name is empty.
    /// </summary>
    internal static string? ProductNameOf(ReadOnlySpan<byte> datagram)
    {
        // At least one byte past the length byte must exist before the length can be read.
        if (datagram.Length <= ProductNameOffset)
        {
            return null;
        }

        int length = datagram[ProductNameOffset];
        // The text starts right after its one length byte.
        const int textOffset = 63;
        // A declared length that runs past the datagram yields null rather than a truncated name.
        if (length == 0 || datagram.Length < textOffset + length)
        {
            return null;
        }

        // Trimming means a name of only spaces comes back empty rather than null.
        return Encoding.ASCII.GetString(datagram.Slice(textOffset, length)).Trim();
    }

    /// <summary>
    /// The vendor id an identity datagram names, or <see langword="null" /> when the datagram is too short to.
    /// </summary>
    internal static ushort? VendorOf(ReadOnlySpan<byte> datagram)
    {
        // Two bytes read low first: 0x2F then 0x00 gives 47.
        return datagram.Length < VendorOffset + 2
            ? null
            : (ushort)(datagram[VendorOffset] | (datagram[VendorOffset + 1] << 8));
    }

    /// <summary>
    /// Which family of controller an identity's product name names, by prefix.
    /// </summary>
    /// <param name="productName">The identity's product name.</param>
    internal static RockwellControllerFamily FamilyOf(string? productName)
    {
        // A null or empty name matches no prefix and falls through to Logix.
        string name = productName?.Trim() ?? string.Empty;
        // The first matching prefix wins, so order matters only if prefixes ever overlap.
        foreach ((string prefix, RockwellControllerFamily family) in CatalogPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return family;
            }
        }

        return RockwellControllerFamily.ControlLogix;
    }

    /// <summary>
    /// Which family of controller an identity datagram names, or <see cref="RockwellControllerFamily.ControlLogix" /> when it
    /// names none of the prefixed ones.
    /// </summary>
    /// <param name="datagram">The identity datagram.</param>
    internal static RockwellControllerFamily FamilyOf(ReadOnlySpan<byte> datagram)
    {
        return FamilyOf(ProductNameOf(datagram));
    }

    /// <summary>
    /// What family each catalogue number prefix names.
    /// </summary>
    private static readonly (string Prefix, RockwellControllerFamily Family)[] CatalogPrefixes =
    {
        ("1785-", RockwellControllerFamily.Plc5),
        ("1747-", RockwellControllerFamily.Slc500),
        ("1761-", RockwellControllerFamily.MicroLogix),
        ("1762-", RockwellControllerFamily.MicroLogix),
        ("1763-", RockwellControllerFamily.MicroLogix),
        ("1764-", RockwellControllerFamily.MicroLogix),
        ("1766-", RockwellControllerFamily.MicroLogix),
        ("2080-", RockwellControllerFamily.Micro800),
    };
}
