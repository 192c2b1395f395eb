/*
 * Turns an OPC DA quality word into readable text. Describe reads the status and substatus bits
 * and looks them up in a table of known codes. When no entry matches, MajorName names the major
 * bits. The two limit bits and the whole word in hex are then appended. IsGood checks only the two
 * major bits.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    using System.Globalization;

    /// <summary>
    /// Translates an OPC DA quality word into readable text.
    /// </summary>
    internal static class OpcDaQualityWord
    {
        /// <summary>The bits that hold the quality major.</summary>
        private const int MajorMask = 0b1100_0000;

        /// <summary>The bits that hold the status together with the substatus.</summary>
        private const int StatusMask = 0b1111_1100;

        /// <summary>The Good major.</summary>
        private const int Good = 0b1100_0000;

        /// <summary>Whether the quality word has the Good major.</summary>
        public static bool IsGood(short quality) => (quality & Good) == Good;

        public static string Describe(short quality)
        {
            // Masking to 16 bits keeps a negative short from sign-extending, so it prints as four
            // hex digits.
            int word = quality & 0xFFFF;
            // The two limit bits are dropped here, so 0xC1 still matches "Good".
            int status = word & StatusMask;
            // For an unlisted code, the substatus is bits 5 to 2. For example, 0x48 gives
            // Uncertain and (0x48 & 0x3C) >> 2 = 2, so the text is "Uncertain: substatus 2".
            string text = status switch
            {
                0b0000_0000 => "Bad",
                0b0000_0100 => "Bad: configuration error",
                0b0000_1000 => "Bad: not connected",
                0b0000_1100 => "Bad: device failure",
                0b0001_0000 => "Bad: sensor failure",
                0b0001_0100 => "Bad: last known value",
                0b0001_1000 => "Bad: communication failure",
                0b0001_1100 => "Bad: out of service",
                0b0010_0000 => "Bad: waiting for initial data",
                0b0100_0000 => "Uncertain",
                0b0100_0100 => "Uncertain: last usable value",
                0b0101_0000 => "Uncertain: sensor not accurate",
                0b0101_0100 => "Uncertain: engineering units exceeded",
                0b0101_1000 => "Uncertain: sub-normal",
                0b1100_0000 => "Good",
                0b1101_1000 => "Good: local override",
                _ => $"{MajorName(word)}: substatus {((status & 0b0011_1100) >> 2).ToString(CultureInfo.InvariantCulture)}",
            };
            // The limit comes from the two lowest bits, whatever the status is.
            string limit = (quality & 0b11) switch
            {
                0b01 => ", low limited",
                0b10 => ", high limited",
                0b11 => ", constant",
                _ => string.Empty,
            };
            // For example, 0xC1 gives "Good, low limited (0x00C1)".
            return $"{text}{limit} (0x{word.ToString("X4", CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// The major value 0b10, that is 0x80, has no name here.
        /// </summary>
        private static string MajorName(int word) => (word & MajorMask) switch
        {
            0b0000_0000 => "Bad",
            0b0100_0000 => "Uncertain",
            0b1100_0000 => "Good",
            _ => "Not a defined quality",
        };
    }
}
