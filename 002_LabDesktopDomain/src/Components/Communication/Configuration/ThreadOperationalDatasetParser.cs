/*
 * Turns hex text into a Thread active operational dataset and refuses it unless it is well formed.
 * TryParse strips the text down to hex digits and decodes them. Validate then walks the bytes as
 * type-length-value elements, checking each known type through IsValidKnownElement. It also
 * records the types seen, so that a repeated type or a missing required one is refused. A decoded
 * array that is then refused is zeroed before returning, as is the array Check decodes; only a
 * successful TryParse hands the bytes to the caller.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>Validates a complete binary Thread active operational dataset.</summary>
public static class ThreadOperationalDatasetParser
{
    /// <summary>The longest dataset accepted, in bytes.</summary>
    public const int MaximumDatasetLength = 254;

    /// <summary>Marker for an extended-length TLV; interpreting it as short length 255 is ambiguous.</summary>
    private const byte ExtendedLengthMarker = 0xFF;

    /// <summary>
    /// Every type here must be present. The names are the text carried by missing-element and
    /// invalid-element refusals.
    /// </summary>
    private static readonly (byte Type, string Name)[] RequiredElements =
    [
        (ThreadDataset.ActiveTimestamp, "Active Timestamp"),
        (ThreadDataset.Channel, "Channel"),
        (ThreadDataset.ChannelMask, "Channel Mask"),
        (ThreadDataset.ExtendedPanId, "Extended PAN ID"),
        (ThreadDataset.MeshLocalPrefix, "Mesh-Local Prefix"),
        (ThreadDataset.NetworkKey, "Network Key"),
        (ThreadDataset.NetworkName, "Network Name"),
        (ThreadDataset.PanId, "PAN ID"),
        (ThreadDataset.PskC, "PSKc"),
        (ThreadDataset.SecurityPolicy, "Security Policy")
    ];

    /// <summary>Parses hex text, with an optional "hex:" prefix and any whitespace, and validates the dataset.</summary>
    public static bool TryParse(string value, [NotNullWhen(true)] out byte[] dataset,
        [NotNullWhen(false)] out MatterNetworkRefusal refusal)
    {
        dataset = null!;
        // Null, blank or a bare "hex:" all normalize to empty and are refused as missing. An odd
        // count such as "abc" cannot form whole bytes.
        var hex = NormalizeHex(value);
        if (hex.Length == 0) { refusal = MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetRequired); return false; }
        if (hex.Length % 2 != 0) { refusal = MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetNotHexadecimal); return false; }
        var parsed = DecodeHex(hex);
        // DecodeHex gives null when any character is not a hex digit, and it has already zeroed
        // its partial buffer.
        if (parsed is null) { refusal = MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetNotHexadecimal); return false; }

        refusal = Validate(parsed);
        // A refused array is wiped here because it is never returned.
        if (refusal is not null) { CryptographicOperations.ZeroMemory(parsed); return false; }
        dataset = parsed;
        return true;
    }

    /// <summary>Nullable form used when the consumer only needs to know whether the value is refusable.</summary>
    public static MatterNetworkRefusal? Check(string value)
    {
        // The decoded copy is only needed for its verdict, so it is zeroed once validation
        // succeeds.
        if (!TryParse(value, out var dataset, out var refusal))
            return refusal;
        CryptographicOperations.ZeroMemory(dataset);
        return null;
    }

    private static MatterNetworkRefusal? Validate(byte[] dataset)
    {
        // Checked before the walk, so an oversized dataset is refused as too long rather than for
        // a later element.
        if (dataset.Length > MaximumDatasetLength)
            return MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetTooLong);
        var present = new HashSet<byte>();
        var offset = 0;
        // Each pass consumes one element: a type byte T and length 3 at offset 0 put the value at
        // offsets 2 to 4, and the next element at 5.
        while (offset < dataset.Length)
        {
            // A lone trailing byte cannot hold both the type and the length.
            if (dataset.Length - offset < 2)
                return MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetMalformed);

            var type = dataset[offset];
            var length = dataset[offset + 1];
            if (length == ExtendedLengthMarker)
                return MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetMalformed);
            var valueOffset = offset + 2;
            // The declared length must fit in what remains, so every later read stays inside the
            // array.
            if (dataset.Length - valueOffset < length)
                return MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetMalformed);
            // A repeat is refused before its value is checked, even when that value would be
            // valid.
            if (!present.Add(type))
                return MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetDuplicateElement);
            // Types not matched in IsValidKnownElement pass unchecked and are simply skipped over.
            if (!IsValidKnownElement(dataset, type, valueOffset, length))
                return new MatterNetworkRefusal(
                    MatterNetworkRefusalReason.ThreadDatasetInvalidElement, ElementName(type));
            offset = valueOffset + length;
        }
        // Required elements are checked after the walk, so they may appear in any order.
        foreach (var element in RequiredElements)
        {
            if (!present.Contains(element.Type))
                return new MatterNetworkRefusal(
                    MatterNetworkRefusalReason.ThreadDatasetMissingElement, element.Name);
        }
        return null;
    }

    private static string ElementName(byte type)
    {
        foreach (var element in RequiredElements)
            if (element.Type == type) return element.Name;
        return "known element";
    }

    private static string NormalizeHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var trimmed = value.Trim().AsSpan();
        // The prefix is matched case-insensitively, and whitespace anywhere is removed, so "HEX:
        // 0e 08" becomes "0e08".
        if (trimmed.StartsWith("hex:".AsSpan(), StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[4..];
        var buffer = new char[trimmed.Length];
        var count = 0;
        foreach (var c in trimmed)
            if (!char.IsWhiteSpace(c)) buffer[count++] = c;
        return new string(buffer, 0, count);
    }

    private static byte[]? DecodeHex(string value)
    {
        // TryParse has already refused odd lengths, so value[i + 1] is always in range.
        var bytes = new byte[value.Length / 2];
        for (var i = 0; i < value.Length; i += 2)
        {
            var high = DecodeHexDigit(value[i]);
            var low = DecodeHexDigit(value[i + 1]);
            if (high < 0 || low < 0)
            {
                CryptographicOperations.ZeroMemory(bytes);
                return null;
            }
            // For example, 'A' and 'f' give 10 << 4 | 15, which is 0xAF.
            bytes[i / 2] = (byte)((high << 4) | low);
        }
        return bytes;
    }

    private static int DecodeHexDigit(char value) => value switch
    {
        >= '0' and <= '9' => value - '0',
        >= 'a' and <= 'f' => value - 'a' + 10,
        >= 'A' and <= 'F' => value - 'A' + 10,
        _ => -1
    };

    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting a replacement character, and emits no byte
    /// order mark.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Fixed-length types must match exactly. The security policy needs at least 3 bytes, and an
    /// all-zero active timestamp is refused.
    /// </summary>
    private static bool IsValidKnownElement(byte[] dataset, byte type, int valueOffset, int length) => type switch
    {
        ThreadDataset.Channel => IsValidChannel(dataset, valueOffset, length),
        ThreadDataset.PanId => length == 2,
        ThreadDataset.ExtendedPanId => length == 8,
        ThreadDataset.NetworkName => IsValidNetworkName(dataset, valueOffset, length),
        ThreadDataset.MeshLocalPrefix => length == 8,
        ThreadDataset.NetworkKey => length == 16,
        ThreadDataset.PskC => length == 16,
        ThreadDataset.SecurityPolicy => length >= 3,
        ThreadDataset.ActiveTimestamp => length == 8 && HasNonZeroValue(dataset, valueOffset, length),
        ThreadDataset.ChannelMask => IsValidChannelMask(dataset, valueOffset, length),
        _ => true
    };

    /// <summary>The first byte is the channel page, which must be zero; the next two carry the channel, 11 to 26.</summary>
    private static bool IsValidChannel(byte[] dataset, int offset, int length) =>
        length >= 3
        && dataset[offset] == 0
        && BinaryPrimitives.ReadUInt16BigEndian(dataset.AsSpan(offset + 1, 2)) is >= 11 and <= 26;

    /// <summary>A network name is 1 to 16 bytes of valid UTF-8 without control characters.</summary>
    private static bool IsValidNetworkName(byte[] dataset, int offset, int length)
    {
        // The limits count bytes, not characters, so a multi-byte UTF-8 name fits fewer than 16
        // characters.
        if (length is < 1 or > 16) return false;
        try
        {
            var name = StrictUtf8.GetString(dataset, offset, length);
            foreach (var character in name)
                if (char.IsControl(character)) return false;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        return true;
    }

    /// <summary>Each entry is a page, a mask length and the mask; a page-zero mask must be four bytes long.</summary>
    private static bool IsValidChannelMask(byte[] dataset, int offset, int length)
    {
        // An empty mask list is refused, although an empty loop would otherwise accept it.
        if (length == 0) return false;
        var end = offset + length;
        while (offset < end)
        {
            if (end - offset < 2) return false;
            var page = dataset[offset++];
            var maskLength = dataset[offset++];
            // Pages other than zero accept any mask length that fits; the entries must exactly
            // fill the element's value.
            if (end - offset < maskLength || (page == 0 && maskLength != 4)) return false;
            offset += maskLength;
        }
        return true;
    }

    /// <summary>
    /// Returns at the first non-zero byte, so only an all-zero value gives false.
    /// </summary>
    private static bool HasNonZeroValue(byte[] dataset, int offset, int length)
    {
        for (var i = 0; i < length; i++)
            if (dataset[offset + i] != 0) return true;
        return false;
    }
}
