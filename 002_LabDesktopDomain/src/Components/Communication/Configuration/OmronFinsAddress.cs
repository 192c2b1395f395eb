using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>A memory location a HostLink or FINS client can reach.</summary>
/// <remarks>
/// CS1/CJ1/CJ2 controllers have no variable names, so an OPC UA address names a word instead — a
/// bit of one, optionally, as <c>D00100.05</c>. The same accepted spelling is served in every
/// field that takes an address.
/// </remarks>
public sealed class OmronFinsAddress
{
    /// <summary>The largest bit within a word.</summary>
    public const int MaxBit = 15;
    /// <summary>The largest EM bank number.</summary>
    public const int MaxBank = 24;
    /// <summary>Longest declared <c>string</c> over FINS; HostLink has its own, smaller ceiling.</summary>
    public const int MaxStringCharacters = 1998;
    /// <summary>
    /// HostLink strings are capped lower than FINS ones; MaxStringCharactersOver picks the ceiling
    /// for the transport in use.
    /// </summary>
    public const int MaxHostLinkStringCharacters = 534;
    /// <summary>The length used when an address declares none.</summary>
    public const int DefaultStringCharacters = 16;

    /// <summary>
    /// Five decimal digits is enough for the largest last word, 0x7FFF = 32767; a longer run of
    /// digits is rejected as a shape fault rather than read.
    /// </summary>
    private const int MaxWordDigits = 5;

    /// <summary>The declared-<c>string</c> ceiling for a transport.</summary>
    public static int MaxStringCharactersOver(FinsTransport transport) =>
        transport == FinsTransport.HostLink ? MaxHostLinkStringCharacters : MaxStringCharacters;

    /// <summary>Every type a FINS address may be served as.</summary>
    public static IReadOnlyList<OpcUaDataType> AllValueTypes { get; } =
    [
        OpcUaDataType.Boolean,
        OpcUaDataType.Int16,
        OpcUaDataType.UInt16,
        OpcUaDataType.Int32,
        OpcUaDataType.UInt32,
        OpcUaDataType.Float,
        OpcUaDataType.String,
    ];

    /// <summary>
    /// A bit address offers only Boolean, so NaturalType for a bit is always Boolean.
    /// </summary>
    private static readonly OpcUaDataType[] Flag = [OpcUaDataType.Boolean];
    private static readonly OpcUaDataType[] WordTypes =
        [OpcUaDataType.Int16, OpcUaDataType.UInt16, OpcUaDataType.Int32, OpcUaDataType.UInt32, OpcUaDataType.Float, OpcUaDataType.String];
    /// <summary>
    /// The types the last word of an area offers: a two-word type would run past the end of it.
    /// </summary>
    private static readonly OpcUaDataType[] LastWordTypes =
        [OpcUaDataType.Int16, OpcUaDataType.UInt16, OpcUaDataType.String];

    /// <summary>
    /// Callers reach this only through Check, so area, bank, word and bit are already in range.
    /// </summary>
    private OmronFinsAddress(OmronMemoryArea area, int bank, int word, int? bit)
    {
        Area = area;
        Bank = bank;
        Word = word;
        Bit = bit;
        // A bit wins over the last-word rule, so D32767.03 offers Boolean and not LastWordTypes.
        ValueTypes = bit is not null ? Flag
            : word == LastWordOf(area) ? LastWordTypes
            : WordTypes;
    }

    /// <summary>
    /// Every address is tested against the last word of its area, and on that word the two-word
    /// types are withheld. E bank numbers do not change the limit.
    /// </summary>
    public static int LastWordOf(OmronMemoryArea area) => area switch
    {
        OmronMemoryArea.Cio => 0x17FF,
        OmronMemoryArea.Work => 0x01FF,
        OmronMemoryArea.Holding => 0x05FF,
        OmronMemoryArea.Auxiliary => 0x05BF,
        // DM and every EM bank run to the same last word.
        _ => 0x7FFF,
    };
    public OmronMemoryArea Area { get; }
    public int Bank { get; }
    public int Word { get; }
    public int? Bit { get; }
    public IReadOnlyList<OpcUaDataType> ValueTypes { get; }
    /// <summary>
    /// The first listed type is the default: Boolean for a bit, and Int16 for a whole word.
    /// </summary>
    public OpcUaDataType NaturalType => ValueTypes[0];

    /// <summary>The address as written back: one spelling per word, used as the node name.</summary>
    public string Canonical
    {
        get
        {
            // The word is always written in decimal with no leading zeros, so D00100 and DM100
            // both come out as D100. An EM bank is written in hex, as in E1A_100.
            var builder = new StringBuilder(Prefix(Area, Bank)).Append(Word.ToString(CultureInfo.InvariantCulture));
            if (Bit is { } bit)
            {
                // The bit is padded to two digits, so D100.5 comes out as D100.05.
                builder.Append('.').Append(bit.ToString("00", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }

    /// <summary>How many words an element of this type occupies. Two characters share a word.</summary>
    public static int WordsOf(OpcUaDataType type, int characters) => type switch
    {
        OpcUaDataType.Int32 or OpcUaDataType.UInt32 or OpcUaDataType.Float => 2,
        OpcUaDataType.String => (Math.Max(1, characters) + 1) / 2,
        _ => 1,
    };
    /// <summary>
    /// Zero, a negative number and null all fall back to DefaultStringCharacters, so a string
    /// address never declares a length of zero.
    /// </summary>
    public static int CharactersOf(int? declared) =>
        declared is > 0 ? declared.Value : DefaultStringCharacters;

    public static bool TryParse(string? text, out OmronFinsAddress address)
    {
        var fault = Check(text, out address);
        return fault == OmronFinsAddressFault.None;
    }

    /// <summary>Why an address does not parse, or <see cref="OmronFinsAddressFault.None"/> with the
    /// parsed address.</summary>
    public static OmronFinsAddressFault Check(string? text, out OmronFinsAddress address)
    {
        address = null!;
        // Matching ignores case and surrounding spaces, so " d100.5 " parses like D100.5.
        var source = (text ?? string.Empty).Trim().ToUpperInvariant();
        if (source.Length == 0)
        {
            // Whitespace and null both count as a shape fault, never as a range fault.
            return OmronFinsAddressFault.Shape;
        }

        int at = 0;
        var area = OmronMemoryArea.Cio;
        int bank = 0;

        if (char.IsAsciiDigit(source[0]))
        {
            // A bare number is a CIO word.
        }
        else if (source[0] == 'E')
        {
            // The character after 'E' must begin the bank. EM addresses have no bare form, so E100
            // fails: its hex run has three digits.
            int start = ++at;
            while (at < source.Length && char.IsAsciiHexDigit(source[at]))
            {
                at++;
            }

            // The bank is one or two hex digits and must be followed by '_'.
            if (at == start
                || at - start > 2
                || at >= source.Length
                || source[at] != '_'
                || !int.TryParse(source.AsSpan(start, at - start), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bank))
            {
                // The bank is parsed as hex, so E18_ is bank 24, the highest accepted, and E19_
                // returns BankOutOfRange later on.
                return OmronFinsAddressFault.Shape;
            }
            at++;
            area = OmronMemoryArea.ExtendedMemory;
        }
        else
        {
            // A candidate matches only when a digit follows it. That keeps "DM100" from matching
            // "D" and rejects a prefix with no word after it.
            int prefix = Array.FindIndex(Areas, candidate =>
                source.StartsWith(candidate.Name, StringComparison.Ordinal)
                && source.Length > candidate.Name.Length
                && char.IsAsciiDigit(source[candidate.Name.Length]));
            if (prefix < 0)
            {
                return OmronFinsAddressFault.Shape;
            }
            area = Areas[prefix].Memory;
            at = Areas[prefix].Name.Length;
        }

        // Leading zeros count toward the five digits, so D000100 is rejected even though its value
        // is small.
        if (ReadNumber(source, ref at, MaxWordDigits) is not { } word)
        {
            return OmronFinsAddressFault.Shape;
        }

        int? bit = null;
        if (at < source.Length && source[at] == '.')
        {
            at++;
            // The bit takes at most two digits, and a '.' with no digits after it fails. D100.016
            // is not truncated: the trailing '6' is left over and the length check below rejects
            // the address.
            if (ReadNumber(source, ref at, 2) is not { } number)
            {
                return OmronFinsAddressFault.Shape;
            }
            bit = number;
        }

        // Nothing may follow: a second '.' or any trailing character is not an address.
        if (at != source.Length)
        {
            return OmronFinsAddressFault.Shape;
        }
        // Range faults are checked only once the shape is whole, bank first, then word, then bit,
        // so a caller sees the first range fault in that order.
        if (bank > MaxBank)
        {
            return OmronFinsAddressFault.BankOutOfRange;
        }
        if (word > LastWordOf(area))
        {
            return OmronFinsAddressFault.WordOutOfRange;
        }
        if (bit > MaxBit)
        {
            return OmronFinsAddressFault.BitOutOfRange;
        }

        address = new OmronFinsAddress(area, bank, word, bit);
        return OmronFinsAddressFault.None;
    }

    /// <summary>
    /// CIO is the default arm, and the bank appears in the prefix only for EM.
    /// </summary>
    private static string Prefix(OmronMemoryArea area, int bank) => area switch
    {
        OmronMemoryArea.Work => "W",
        OmronMemoryArea.Holding => "H",
        OmronMemoryArea.Auxiliary => "A",
        OmronMemoryArea.DataMemory => "D",
        OmronMemoryArea.ExtendedMemory => "E" + bank.ToString("X", CultureInfo.InvariantCulture) + "_",
        _ => "CIO",
    };

    /// <summary>
    /// Returns null when there are no digits or when there are more than maxDigits. In either case
    /// 'at' has already moved past every digit it saw.
    /// </summary>
    private static int? ReadNumber(string text, ref int at, int maxDigits)
    {
        int start = at;
        while (at < text.Length && char.IsAsciiDigit(text[at]))
        {
            at++;
        }
        // NumberStyles.None refuses signs and whitespace, and the loop above has already limited
        // the input to ASCII digits.
        return at > start
            && at - start <= maxDigits
            && int.TryParse(text.AsSpan(start, at - start), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }

    /// <summary>
    /// Each name must be followed by a digit, so "DM" and "D" cannot both match one address,
    /// whatever their order here.
    /// </summary>
    private static readonly (string Name, OmronMemoryArea Memory)[] Areas =
    [
        ("CIO", OmronMemoryArea.Cio),
        ("DM", OmronMemoryArea.DataMemory),
        ("WR", OmronMemoryArea.Work),
        ("HR", OmronMemoryArea.Holding),
        ("AR", OmronMemoryArea.Auxiliary),
        ("D", OmronMemoryArea.DataMemory),
        ("W", OmronMemoryArea.Work),
        ("H", OmronMemoryArea.Holding),
        ("A", OmronMemoryArea.Auxiliary),
    ];
}
