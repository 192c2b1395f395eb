namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Builds and reads an FINS frame, which is the same whether it went over UDP or a Host Link serial
/// line (W227-E1-18 3-2-1, 3-3-1). Kept apart from either transport so the two share the codes.
/// </summary>
internal static class FinsFrame
{
    /// <summary>The frame header: ICF, RSV, GCT, DNA, DA1, DA2, SNA, SA1, SA2, SID (W227-E1-18 3-2-1).</summary>
    internal const int HeaderLength = 10;

    /// <summary>The shortest answerable frame: the header, the two command code bytes and the two end code bytes.</summary>
    internal const int ResponseMinimumLength = HeaderLength + 4;

    private const byte CommandIcf = 0x80;
    private const byte ResponseFlag = 0x40;

    /// <summary>GCT: most relays between the addresses in the header (W227-E1-18 ).</summary>
    private const byte GatewayCount = 0x02;

    /// <summary>
    /// The command frame: header, then the two command code bytes, then the parameters.
    /// </summary>
    internal static byte[] Command(FinsHeader header, byte serviceId, FinsCommand command)
    {
        // ResponseMinimumLength less the two end code bytes is the header plus the command code,
        // twelve bytes; a command with four parameter bytes makes a sixteen byte frame.
        var frame = new byte[ResponseMinimumLength - 2 + command.Parameters.Length];

        // The ICF is sent without the response bit, which is what TryReadResponse checks for when
        // it tells an answer from a command.
        frame[0] = CommandIcf;
        frame[1] = 0x00;
        frame[2] = GatewayCount;
        frame[3] = header.DestinationNetwork;
        frame[4] = header.DestinationNode;
        frame[5] = header.DestinationUnit;
        // SNA and SA2 are always zero here; only the source node is taken from the header.
        frame[6] = 0x00;
        frame[7] = header.SourceNode;
        frame[8] = 0x00;
        // The service ID is what the response echoes back at index 9, so a caller can match an
        // answer to the command it sent.
        frame[9] = serviceId;
        frame[HeaderLength] = command.MainCode;
        frame[11] = command.SubCode;

        // Parameters start at index 12, straight after the command code.
        command.Parameters.CopyTo(frame, ResponseMinimumLength - 2);

        return frame;
    }

    /// <summary>
    /// Reads a response, which is told from a command frame by its ICF (W227-E1-18 3-3-1).
    /// </summary>
    /// <remarks>
    /// The source node arrives in the address fields, and the end code right after the command
    /// code; neither is implied.
    /// </remarks>
    internal static bool TryReadResponse(ReadOnlySpan<byte> frame, [NotNullWhen(true)] out FinsResponse? response)
    {
        response = null;
        // A frame shorter than fourteen bytes has no end code, and one without the response bit is
        // a command, so neither is read.
        if (frame.Length < ResponseMinimumLength || (frame[0] & ResponseFlag) == 0)
        {
            return false;
        }

        // The fields come in the order the record declares them: service ID, command code, source
        // node from SA1, end code, then everything after the end code as data, which is empty when
        // the frame is exactly fourteen bytes.
        response = new FinsResponse(
            frame[9],
            frame[HeaderLength],
            frame[11],
            frame[7],
            new FinsEndCode(frame[12], frame[13]),
            frame[ResponseMinimumLength..].ToArray());
        return true;
    }
}
