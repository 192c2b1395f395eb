namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Globalization;
using System.Text;

/// <summary>
/// The Host Link envelope around one FINS command and the one around its
/// answer. A command is <c>@</c>, the unit as two decimal digits, <c>FA</c>,
/// a response wait of <c>0</c>, then four header bytes (ICF, destination unit,
/// source unit, service id), the command code and its text, all as
/// hexadecimal, then two FCS characters. An answer is <c>@</c>, the unit,
/// <c>FA</c>, an end code, the four header bytes and the FINS answer, then two
/// FCS characters.
/// </summary>
/// <remarks>
/// The frame check sequence is the exclusive-or of the seven bit characters
/// before it, written as two capital hexadecimal characters, and the
/// terminator is <c>*</c> then CR. An answer whose check does not match is
/// read as unreadable.
/// </remarks>
internal static class HostLinkFrame
{
    internal const int MaxTextBytes = 540;
    internal const int MaxCommandCharacters = 1114;
    internal const int MaxResponseCharacters = 1115;
    internal const int MaxUnit = 31;
    internal const byte Start = (byte)'@';
    private const string HeaderCode = "FA";
    private const char ResponseWait = '0';
    private const byte DirectIcf = 0;
    private const int HeaderBytes = 4;
    private const int EnvelopeHead = 1 + 2 + 2;
    /// <summary>
    /// The shortest answer is 11 characters: the five-character head, a two-character end code, two
    /// FCS characters and the two-byte terminator. A refused command's answer can be this short,
    /// with no FINS data after the end code.
    /// </summary>
    private const int ShortestAnswer = EnvelopeHead + 2 + 2 + 2;
    private const int FinsHeaderBytes = 10;
    private const int DestinationUnitOffset = 5;
    private const int SourceUnitOffset = 8;
    private const int ServiceIdOffset = 9;
    private const byte NormalCompletion = 0;

    /// <summary>
    /// The two bytes that end every Host Link frame, sent or received.
    /// </summary>
    internal static ReadOnlySpan<byte> Terminator => "*\r"u8;

    /// <summary>
    /// Wraps one FINS command for one unit.
    /// </summary>
    internal static byte[] Command(int unit, ReadOnlySpan<byte> finsFrame)
    {
        if (unit is < 0 or > MaxUnit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(unit), unit, "A Host Link unit number is 0 to 31.");
        }

        // The frame must hold at least the ten-byte FINS header and the two-byte command code, so
        // at least 12 bytes.
        if (finsFrame.Length < FinsHeaderBytes + sizeof(ushort))
        {
            throw new ArgumentException(
                "A FINS command holds its header and its command code.",
                nameof(finsFrame));
        }

        // The text keeps the command code. The size limit leaves out those two bytes, so 542 bytes
        // of text is still accepted.
        ReadOnlySpan<byte> text = finsFrame[FinsHeaderBytes..];
        if (text.Length - sizeof(ushort) > MaxTextBytes)
        {
            throw new ArgumentException(
                $"A FINS command over Host Link carries at most {MaxTextBytes} "
                + $"bytes after its command code; this one has "
                + $"{text.Length - sizeof(ushort)}.",
                nameof(finsFrame));
        }

        // The capacity is the head and the response wait, then two hex characters per header and
        // text byte, then the FCS and the terminator. For 12 bytes of text that is 5 + 1 + 32 + 2
        // + 2 = 42.
        var body = new StringBuilder(
            EnvelopeHead + 1 + (HeaderBytes + text.Length) * 2 + 2 + 2);
        // D2 zero-pads the unit, so unit 5 is sent as "05".
        body.Append((char)Start).Append(unit.ToString("D2",
            CultureInfo.InvariantCulture)).Append(HeaderCode).Append(ResponseWait);
        // ICF is always sent as zero, whatever the FINS frame holds at offset 0. The other three
        // header bytes are copied from the frame.
        AppendHex(body, DirectIcf);
        AppendHex(body, finsFrame[DestinationUnitOffset]);
        AppendHex(body, finsFrame[SourceUnitOffset]);
        AppendHex(body, finsFrame[ServiceIdOffset]);
        foreach (byte character in text)
        {
            AppendHex(body, character);
        }

        string frame = body.ToString();
        // The FCS covers everything from '@' through the last hex character. The terminator is
        // appended after it and is not covered.
        byte[] bytes = Encoding.ASCII.GetBytes(frame
            + Fcs(Encoding.ASCII.GetBytes(frame))
            + "*\r");
        return bytes;
    }

    /// <summary>
    /// The exclusive-or of the seven low bits of every given character, as
    /// two capital hexadecimal characters.
    /// </summary>
    internal static string Fcs(ReadOnlySpan<byte> characters)
    {
        byte check = 0;
        foreach (byte character in characters)
        {
            // Only the low seven bits count. For "@00" the check is 0x40 ^ 0x30 ^ 0x30 = 0x40,
            // written "40".
            check ^= (byte)(character & 0x7F);
        }

        return check.ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts an answer only if it is a whole, checked frame; an answer from
    /// another unit is reported as such.
    /// </summary>
    internal static HostLinkAnswer Read(ReadOnlySpan<byte> frame, int unit)
    {
        if (frame.Length < ShortestAnswer || frame[0] != Start
            || !frame.EndsWith(Terminator))
        {
            return HostLinkAnswer.Unreadable;
        }

        // This span leaves off the two FCS characters and the two-byte terminator.
        ReadOnlySpan<byte> checked_ = frame[..^4];
        int checkAt = frame.Length - 4;
        // The received FCS must match the capital form exactly, so lowercase hex check characters
        // make the answer unreadable.
        if (!frame[checkAt..^2].SequenceEqual(Encoding
            .ASCII.GetBytes(Fcs(checked_))))
        {
            return HostLinkAnswer.Unreadable;
        }

        // The unit is read only after the check passes, so a corrupted frame is never reported as
        // coming from another unit. NumberStyles.None rejects signs and spaces.
        if (!TryReadDecimal(frame[1..3], out int answeringUnit)
            || frame[3] != HeaderCode[0] || frame[4] != HeaderCode[1])
        {
            return HostLinkAnswer.Unreadable;
        }

        if (answeringUnit != unit)
        {
            return HostLinkAnswer.OtherUnit;
        }

        // The end code is the two hex characters right after the head.
        if (!TryReadHex(checked_.Slice(EnvelopeHead, 2), out byte[] endCode))
        {
            return HostLinkAnswer.Unreadable;
        }

        // A nonzero end code is returned before the body is parsed, so a refused answer carries no
        // FINS data.
        if (endCode[0] != NormalCompletion)
        {
            return HostLinkAnswer.Refused(endCode[0]);
        }

        // An odd number of characters or a non-hex character makes the body unreadable. At least
        // four bytes must follow the four header bytes.
        if (!TryReadHex(checked_[(EnvelopeHead + 2)..],
            out byte[] text) || text.Length < HeaderBytes + 4)
        {
            return HostLinkAnswer.Unreadable;
        }

        // Host Link carries only four of the ten FINS header bytes; rebuild
        // the whole header with zeros in the rest so the caller reads one
        // kind of answer.
        var frame_ = new byte[FinsHeaderBytes + text.Length - HeaderBytes];
        frame_[0] = text[0];
        frame_[DestinationUnitOffset] = text[1];
        frame_[SourceUnitOffset] = text[2];
        frame_[ServiceIdOffset] = text[3];
        text.AsSpan(HeaderBytes).CopyTo(frame_.AsSpan(FinsHeaderBytes));
        return HostLinkAnswer.Fins(frame_);
    }

    /// <summary>
    /// Names an end code in the words the manual uses; the byte itself is
    /// always shown beside the name.
    /// </summary>
    internal static string Describe(byte endCode) => string.Create(
        CultureInfo.InvariantCulture,
        $"{endCode:X2} ({endCode switch
        {
            NormalCompletion => "normal completion",
            0x01 => "not executable in RUN mode",
            0x02 => "not executable in MONITOR mode",
            0x03 => "UM write-protected",
            0x04 => "address over",
            0x0B => "not executable in PROGRAM mode",
            0x13 => "FCS error",
            0x14 => "format error",
            0x15 => "entry number data error",
            0x16 => "command not supported",
            0x18 => "frame length error",
            0x19 => "not executable",
            0x20 => "could not create I/O table",
            0x21 => "not executable due to CPU unit CPU error",
            0x23 => "user memory protected",
            0xA3 => "aborted due to FCS error in transmission data",
            0xA4 => "aborted due to format error in transmission data",
            0xA5 => "aborted due to entry number data error in transmission data",
            0xA8 => "aborted due to frame length error in transmission data",
            _ => "an end code the manual does not list",
        }})");

    private static void AppendHex(StringBuilder text, byte value)
        => text.Append(value.ToString("X2", CultureInfo.InvariantCulture));

    private static bool TryReadDecimal(ReadOnlySpan<byte> digits, out int value)
        => int.TryParse(Encoding.ASCII.GetString(digits), NumberStyles.None,
            CultureInfo.InvariantCulture, out value);

    private static bool TryReadHex(ReadOnlySpan<byte> characters,
        out byte[] bytes)
    {
        // On failure the output is always empty, never null.
        bytes = [];
        if (characters.Length % 2 != 0)
        {
            return false;
        }

        try
        {
            bytes = Convert.FromHexString(Encoding.ASCII.GetString(characters));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
