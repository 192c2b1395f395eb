/*
 * Decodes the answer to one Matter command into either the response command's path and TLV fields,
 * or a status, and encodes command fields for the request side. Read makes the one pass over the
 * TLV. It accepts only interaction-model messages and returns a StatusResponse as a bare status.
 * In an InvokeResponse it walks the response array, taking the path, the fields or the command
 * status from each entry. ReadFields and ReadStatus then judge that result for their callers, and
 * UnsignedField picks values out of the fields. Malformed TLV surfaces as a
 * MatterTransportException, a refusal by the device as a MatterInteractionException.
 */
using System.Globalization;

namespace Matter.Core;

/// <summary>
/// Reads the Invoke Response of one command (Matter Core spec §10.7.10): either the command's
/// response with its fields, or a status for the command.
/// </summary>
internal static class InvokeResponseReader
{
    /// <summary>
    /// The protocol id an answer's payload must carry; any other id is rejected before the TLV is
    /// touched.
    /// </summary>
    private const ushort InteractionModelProtocol = 1;

    /// <summary>
    /// The fields of the response command <paramref name="responseCommand"/> of
    /// <paramref name="cluster"/>, by their context tag.
    /// </summary>
    /// <exception cref="MatterInteractionException">The device answered with a status, or with another command.</exception>
    /// <exception cref="MatterTransportException">The answer is not an Invoke Response that can be read.</exception>
    internal static Dictionary<int, object?> ReadFields(MessageFrame answer, ushort endpoint, uint cluster,
        ushort responseCommand, string description)
    {
        // Any status ends here, a success status included, so an answer of plain success to a
        // command that should return fields throws.
        var (path, fields, status) = Read(answer, description);
        if (status is { } refused)
        {
            throw new MatterInteractionException($"{description} was answered with status {refused.Describe()}.");
        }

        // Endpoint, cluster and command must all match. With no status, Read returns only when it
        // has fields, which is why fields is not null below.
        if (path is not { } command || command.Cluster != cluster || command.Command != responseCommand || command.Endpoint != endpoint)
        {
            throw new MatterInteractionException(string.Create(CultureInfo.InvariantCulture,
                $"{description} was answered with another command than response 0x{responseCommand:X2} of cluster 0x{cluster:X4}."));
        }

        return fields!;
    }

    /// <summary>The status the device gave the command; a response command with fields counts as success.</summary>
    internal static MatterStatusAnswer ReadStatus(MessageFrame answer, string description)
    {
        var (_, _, status) = Read(answer, description);
        // Read leaves status null only when it read fields, so a response command counts as
        // success.
        return status ?? new MatterStatusAnswer((byte)MatterInteractionStatus.Success, null);
    }

    /// <summary>An unsigned field of a response.</summary>
    /// <exception cref="MatterInteractionException">The field is missing or not an unsigned integer.</exception>
    internal static ulong UnsignedField(IReadOnlyDictionary<int, object?> fields, int tag, string description)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Only a value boxed as ulong passes; any other type throws, even a signed integer holding
        // the same number.
        return fields.TryGetValue(tag, out var value) && value is ulong unsigned
            ? unsigned
            : throw new MatterInteractionException(string.Create(CultureInfo.InvariantCulture,
                $"The response to {description} carries no unsigned field {tag}."));
    }

    /// <summary>Adds one command field under its context tag, with the width of its value.</summary>
    internal static void AddField(MatterTLV payload, int tag, object? value)
    {
        // The CLR type picks the TLV width: (byte)5 goes in as an unsigned 8-bit value and 5 as a
        // signed 32-bit one, so callers cast to the width the field has.
        switch (value)
        {
            case null:
                payload.AddNull(tag);
                break;
            case bool flag:
                payload.AddBool(tag, flag);
                break;
            case sbyte int8:
                payload.AddInt8(tag, int8);
                break;
            case short int16:
                payload.AddInt16(tag, int16);
                break;
            case int int32:
                payload.AddInt32(tag, int32);
                break;
            case long int64:
                payload.AddInt64(tag, int64);
                break;
            case byte uint8:
                payload.AddUInt8(tag, uint8);
                break;
            case ushort uint16:
                payload.AddUInt16(tag, uint16);
                break;
            case uint uint32:
                payload.AddUInt32(tag, uint32);
                break;
            case ulong uint64:
                payload.AddUInt64(tag, uint64);
                break;
            case string text:
                payload.AddUTF8String(tag, text);
                break;
            case byte[] octets:
                payload.AddOctetString(tag, octets);
                break;
            default:
                // value is never null here, because null matched the first case.
                throw new NotSupportedException($"A Matter command does not carry a {value.GetType().Name}.");
        }
    }

    private static ((ushort Endpoint, uint Cluster, uint Command)? Path, Dictionary<int, object?>? Fields, MatterStatusAnswer? Status)
        Read(MessageFrame answer, string description)
    {
        ArgumentNullException.ThrowIfNull(answer);
        var payload = answer.MessagePayload;
        if (payload.ProtocolId != InteractionModelProtocol)
        {
            throw new MatterTransportException($"{description} was answered outside the interaction model.");
        }

        // The application payload is serialized back to bytes so MatterTLV can walk it from the
        // start.
        var tlv = new MatterTLV(payload.ApplicationPayload.Serialize());
        try
        {
            // A StatusResponse carries no path and no fields, only the status.
            if (payload.OpCode == ProtocolOpCode.StatusResponse)
            {
                return (null, null, MatterStatusReader.ReadStatusResponse(tlv));
            }

            if (payload.OpCode != ProtocolOpCode.InvokeResponse)
            {
                throw new MatterTransportException($"{description} was answered with {payload.OpCode} instead of an invoke response.");
            }

            (ushort, uint, uint)? path = null;
            Dictionary<int, object?>? fields = null;
            MatterStatusAnswer? status = null;
            // Only tag 1 of the outer structure is read; every other element is skipped whole by
            // GetObject.
            tlv.OpenStructure();
            while (!tlv.IsEndContainerNext())
            {
                var tag = tlv.PeekTagNumber();
                if (tag != 1)
                {
                    tlv.GetObject(tag);
                    continue;
                }

                // Tag 1 is an array with one structure per response entry.
                tlv.OpenArray(1);
                while (!tlv.IsEndContainerNext())
                {
                    tlv.OpenStructure();
                    while (!tlv.IsEndContainerNext())
                    {
                        var kind = tlv.PeekTagNumber();
                        // Entry kinds other than 0 and 1 are read and dropped, so unknown content
                        // does not stop the walk.
                        if (kind is not (0 or 1))
                        {
                            tlv.GetObject(kind);
                            continue;
                        }

                        // 0 is the response command (CommandDataIB), 1 the command's status (CommandStatusIB).
                        tlv.OpenStructure(kind);
                        // If an answer carries several entries, each one overwrites path, fields
                        // or status, so the last entry of each kind wins.
                        while (!tlv.IsEndContainerNext())
                        {
                            var field = tlv.PeekTagNumber();
                            if (field == 0)
                            {
                                // Field 0 is the path in both kinds of entry.
                                path = ReadPath(tlv);
                            }
                            else if (field == 1 && kind == 0)
                            {
                                fields = new Dictionary<int, object?>();
                                tlv.OpenStructure(1);
                                while (!tlv.IsEndContainerNext())
                                {
                                    var fieldTag = tlv.PeekTagNumber();
                                    // Every context field is stored under its tag, whatever its
                                    // type; a repeated tag keeps its last value.
                                    fields[fieldTag] = tlv.GetObject(fieldTag);
                                }

                                tlv.CloseContainer();
                            }
                            else if (field == 1)
                            {
                                // In a status entry, field 1 is the status, read from tag 1.
                                status = MatterStatusReader.ReadStatusIB(tlv, 1);
                            }
                            else
                            {
                                tlv.GetObject(field);
                            }
                        }

                        tlv.CloseContainer();
                    }

                    tlv.CloseContainer();
                }

                tlv.CloseContainer();
            }

            tlv.CloseContainer();
            if (status is { IsSuccess: true } && fields is null)
            {
                return (path, null, status);
            }

            // A status always wins: when an answer holds both a response command and a status, the
            // fields are dropped and the status alone comes back.
            if (status is { } refused)
            {
                return (path, null, refused);
            }

            // An InvokeResponse with neither fields nor status has answered nothing and is treated
            // as malformed.
            return fields is null
                ? throw new MatterTransportException($"{description} was answered with an invoke response carrying no command.")
                : (path, fields, null);
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentOutOfRangeException)
        {
            // Decoding errors, including the checked casts in ReadPath, become one transport
            // exception that keeps the original as its inner exception.
            throw new MatterTransportException($"{description} was answered with a malformed invoke response.", exception);
        }
    }

    private static (ushort, uint, uint) ReadPath(MatterTLV tlv)
    {
        // A tag missing from the path list leaves its part at 0.
        ulong endpoint = 0, cluster = 0, command = 0;
        tlv.OpenList(0);
        while (!tlv.IsEndContainerNext())
        {
            var tag = tlv.PeekTagNumber();
            // A value that is not a ulong counts as 0, and tags other than 0, 1 and 2 are read and
            // ignored.
            var value = tlv.GetObject(tag) is ulong unsigned ? unsigned : 0;
            switch (tag)
            {
                case 0: endpoint = value; break;
                case 1: cluster = value; break;
                case 2: command = value; break;
            }
        }

        tlv.CloseContainer();
        // The checked casts throw OverflowException when a part is out of range (an endpoint of
        // 70000, for one), which Read reports as a malformed response.
        return (checked((ushort)endpoint), checked((uint)cluster), checked((uint)command));
    }
}
