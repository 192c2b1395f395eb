using System.Text.RegularExpressions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>What an operator may write as a tag's address, and what it becomes underneath.</summary>
/// <remarks>
/// A variable-name controller keeps its name as written. On an FINS controller a <c>string</c>
/// carries its capacity as a <c>?count</c> suffix.
/// </remarks>
public static class OmronTagAddress
{
    /// <summary>Every type an address may be served as. NJNX has its own list; FINS narrows it.</summary>
    public static IReadOnlyList<OpcUaDataType> ValueTypesOf(OmronProtocol protocol) =>
        protocol == OmronProtocol.NjNx ? NjNxValueTypes : OmronFinsAddress.AllValueTypes;

    /// <summary>The types an address offers and still accepts: the word at the end of an area cannot
    /// carry a full-width value, and the controller rejects a read that would run past it.</summary>
    public static IReadOnlyList<OpcUaDataType> ValueTypesAt(OmronProtocol protocol, string? address) =>
        protocol == OmronProtocol.NjNx
            ? NjNxValueTypes
            : OmronFinsAddress.TryParse(address, out var parsed) ? parsed.ValueTypes : OmronFinsAddress.AllValueTypes;

    /// <summary>
    /// An NJNX address is judged only as a variable name, and a FINS address only by the
    /// memory-word rules. Neither spelling is accepted under the other protocol.
    /// </summary>
    public static bool IsAccepted(OmronProtocol protocol, string? address) =>
        protocol == OmronProtocol.NjNx
            ? IsVariableName(address)
            : OmronFinsAddress.Check(address, out _) == OmronFinsAddressFault.None;

    /// <summary>Whether the address is a variable name, with optional indices and members.</summary>
    public static bool IsVariableName(string? address) =>
        VariableName.IsMatch((address ?? string.Empty).Trim());

    /// <summary>
    /// Matches a dotted path of identifiers, each with optional bracketed decimal indices such as
    /// a[1,2].b. Spaces inside the name, signs and empty brackets are rejected.
    /// </summary>
    private static readonly Regex VariableName = new(
        @"^[A-Za-z_][A-Za-z0-9_]*(\[[0-9]+(,[0-9]+)*\])*(\.[A-Za-z_][A-Za-z0-9_]*(\[[0-9]+(,[0-9]+)*\])*)*$",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<OpcUaDataType> NjNxValueTypes { get; } =
    [
        OpcUaDataType.Boolean,
        OpcUaDataType.SByte,
        OpcUaDataType.Byte,
        OpcUaDataType.Int16,
        OpcUaDataType.UInt16,
        OpcUaDataType.Int32,
        OpcUaDataType.UInt32,
        OpcUaDataType.Int64,
        OpcUaDataType.UInt64,
        OpcUaDataType.Float,
        OpcUaDataType.Double,
    ];

    /// <summary>The address a tag is requested by: for NJNX the name with a fixed option, for FINS
    /// the canonical address with a string's character count.</summary>
    public static string BuildHref(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        // The address is trimmed here, and FinsHref trims it again when it does not parse.
        var address = (tag.Address ?? string.Empty).Trim();
        if (device.OmronProtocol != OmronProtocol.NjNx)
        {
            // Every protocol other than NJNX takes the FINS path.
            return FinsHref(address, tag.OpcUaType, tag.WireQuantity);
        }

        // Every NJNX request carries the same "?0" option, whatever the tag's type.
        return address + "?0";
    }

    /// <summary>An FINS address bound as a <c>string</c> carries its character count in the address
    /// itself. An in-range name is sent canonical, so <c>d100</c>, <c>D100</c> and <c>DM100</c> are
    /// sent alike; a name that does not parse is sent trimmed for the controller to reject.</summary>
    public static string FinsHref(string address, OpcUaDataType type, int? characters)
    {
        // An in-range address is sent canonical, so spellings that differ still reach the same
        // word. Anything else goes out as typed.
        var text = OmronFinsAddress.TryParse(address, out var parsed) ? parsed.Canonical : address.Trim();
        return type == OpcUaDataType.String
            ? $"{text}?{OmronFinsAddress.CharactersOf(characters).ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            : text;
    }
}
