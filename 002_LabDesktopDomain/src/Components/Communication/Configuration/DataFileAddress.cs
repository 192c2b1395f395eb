/*
 * Parses and validates a data-file address for a given controller family. The address is typed as
 * a letter, an optional file number, a colon and an element, then either a dot and a member name
 * or a slash and a bit number. Check walks the text once with a shared cursor that ReadNumber
 * advances, and returns the first fault it meets. It builds an instance only when every check
 * passes, and TryParse reduces that fault to a bool. The private constructor works out the bit
 * flag and value types once, and Canonical writes the stored parts back out in a fixed form.
 */
using System.Globalization;
using System.Text;

using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public sealed class DataFileAddress
{
    public const int MaxBit = 15;
    /// <summary>
    /// Upper bound for the file numbers, elements and bit digits that ReadNumber reads; a larger
    /// number makes the address a Shape fault.
    /// </summary>
    private const int MaxNumber = 65_535;

    private static readonly OpcUaDataType[] Word = [OpcUaDataType.Int16, OpcUaDataType.UInt16];
    private static readonly OpcUaDataType[] Flag = [OpcUaDataType.Boolean];
    private static readonly OpcUaDataType[] Real = [OpcUaDataType.Float];
    private static readonly OpcUaDataType[] DoubleWord = [OpcUaDataType.Int32, OpcUaDataType.UInt32];
    /// <summary>
    /// For each file letter that takes members, the accepted member names, matched ignoring case,
    /// each mapped to whether it names a single bit; letters missing here accept no member at all.
    /// </summary>
    private static readonly Dictionary<char, Dictionary<string, bool>> Members =
        new()
        {
            ['T'] = new(StringComparer.OrdinalIgnoreCase) { ["EN"] = true, ["TT"] = true, ["DN"] = true, ["PRE"] = false, ["ACC"] = false },
            ['C'] = new(StringComparer.OrdinalIgnoreCase) { ["CU"] = true, ["CD"] = true, ["DN"] = true, ["OV"] = true, ["UN"] = true, ["PRE"] = false, ["ACC"] = false },
            ['R'] = new(StringComparer.OrdinalIgnoreCase) { ["LEN"] = false, ["POS"] = false },
        };

    public static IReadOnlyList<OpcUaDataType> AllValueTypes { get; } =
        [OpcUaDataType.Boolean, OpcUaDataType.Int16, OpcUaDataType.UInt16, OpcUaDataType.Int32, OpcUaDataType.UInt32, OpcUaDataType.Float];

    private DataFileAddress(char file, int fileNumber, int element, string? member, bool memberIsBit, int? bit)
    {
        File = file;
        FileNumber = fileNumber;
        Element = element;
        Member = member;
        Bit = bit;
        IsBit = bit is not null || memberIsBit;
        // A bit gives Boolean and a word member gives Int16 then UInt16; otherwise F files read as
        // Float, L files as Int32 then UInt32, and every other file as Int16 then UInt16.
        ValueTypes = IsBit ? Flag : member is not null ? Word : file switch { 'F' => Real, 'L' => DoubleWord, _ => Word };
    }

    public char File { get; }
    public int FileNumber { get; }
    public int Element { get; }
    public string? Member { get; }

    /// <summary>The bit number written after the slash; null where none was written.</summary>
    public int? Bit { get; }

    /// <summary>Whether the address names a single bit, by a bit number or by a bit member.</summary>
    public bool IsBit { get; }

    /// <summary>The value types the address may be read and written as; the first is the natural one.</summary>
    public IReadOnlyList<OpcUaDataType> ValueTypes { get; }

    /// <summary>The first of the address's value types.</summary>
    public OpcUaDataType NaturalType => ValueTypes[0];

    /// <summary>The address written out in its normalised form.</summary>
    public string Canonical
    {
        get
        {
            // The file number is always written, even when it came from the default, so "i:3/5"
            // comes out as "I1:3/5".
            StringBuilder text = new StringBuilder().Append(File).Append(FileNumber.ToString(CultureInfo.InvariantCulture)).Append(':').Append(Element.ToString(CultureInfo.InvariantCulture));
            if (Member is not null) text.Append('.').Append(Member);
            if (Bit is { } bit) text.Append('/').Append(bit.ToString(CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }

    public static bool TryParse(string? text, RockwellControllerFamily family, out DataFileAddress? address)
    {
        DataFileAddressFault fault = Check(text, family, out address);
        return fault is DataFileAddressFault.None;
    }

    public static DataFileAddressFault Check(string? text, RockwellControllerFamily family, out DataFileAddress? address)
    {
        address = null;
        string normalized = text?.Trim() ?? string.Empty;
        if (normalized.Length is 0) return DataFileAddressFault.Shape;
        char file = char.ToUpperInvariant(normalized[0]);
        // Only these letters can start an address; the first character was upper-cased, so a
        // lower-case letter is accepted too.
        if ("OISBNFLTCR".IndexOf(file, StringComparison.Ordinal) < 0) return DataFileAddressFault.Shape;
        int at = 1;
        int? fileNumber = ReadNumber(normalized, ref at);
        // The file number may be left out only for letters that have a default, so "I:3" is
        // accepted but "N:3" is a Shape fault.
        if (fileNumber is null && DefaultFileNumber(file) is null) return DataFileAddressFault.Shape;
        if (at >= normalized.Length || normalized[at] is not ':') return DataFileAddressFault.Shape;
        at++;
        int element = ReadNumber(normalized, ref at) ?? -1; if (element < 0) return DataFileAddressFault.Shape;
        string? member = null; bool memberIsBit = false;
        // Files listed in Members must name a member: text that ends right after the element, or
        // goes on with a slash, gives MemberRequired, while any other trailing character gives
        // Shape.
        if (at < normalized.Length && normalized[at] is '.')
        {
            at++;
            int start = at;
            while (at < normalized.Length && char.IsAsciiLetter(normalized[at])) at++;
            if (!Members.TryGetValue(file, out Dictionary<string, bool>? known)) return DataFileAddressFault.Shape;
            // A letter with members but an unlisted name, such as "T4:0.XX", reports
            // MemberRequired rather than Shape; only the letters after the dot are taken, and
            // whatever follows them is judged by the later checks.
            if (!known.TryGetValue(normalized[start..at], out memberIsBit)) return DataFileAddressFault.MemberRequired;
            member = normalized[start..at].ToUpperInvariant();
        }
        else if (Members.ContainsKey(file))
            return at < normalized.Length && normalized[at] is not '/' ? DataFileAddressFault.Shape : DataFileAddressFault.MemberRequired;
        int? bit = null;
        if (at < normalized.Length && normalized[at] is '/')
        {
            // A bit number cannot follow a member, and cannot be given on F or L files.
            if (member is not null || file is 'F' or 'L') return DataFileAddressFault.Shape;
            at++;
            int factBit = ReadNumber(normalized, ref at) ?? -1; if (factBit < 0) return DataFileAddressFault.Shape;
            // A bit that is too large counts as BitOutOfRange only when it ends the text, so
            // "B3:0/16" is out of range while "B3:0/16x" is a Shape fault.
            if (factBit > MaxBit)
                return at == normalized.Length ? DataFileAddressFault.BitOutOfRange : DataFileAddressFault.Shape;
            bit = factBit;
        }
        if (at != normalized.Length) return DataFileAddressFault.Shape;
        if (family is RockwellControllerFamily.Plc5 && file is 'I' or 'O') return DataFileAddressFault.OctalIo;
        address = new(file, fileNumber ?? DefaultFileNumber(file)!.Value, element, member, memberIsBit, bit);
        return DataFileAddressFault.None;
    }

    private static int? DefaultFileNumber(char file) => file switch { 'O' => 0, 'I' => 1, 'S' => 2, _ => null };
    private static int? ReadNumber(string text, ref int at)
    {
        int start = at;
        while (at < text.Length && char.IsAsciiDigit(text[at])) at++;
        // Reads a run of ASCII digits, allowing leading zeros. No digits, a number over MaxNumber,
        // or one too large for int gives null, yet the cursor still moves past the digits.
        return at > start && int.TryParse(text.AsSpan(start, at - start), NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number <= MaxNumber ? number : null;
    }
}
