/*
 * Writes one attribute value to a device and returns the status it gave back. The value is encoded
 * by its CLR type under tag 2 of a single write entry, and the request is sent. The reply is
 * acknowledged and then read in one of two ways. A StatusResponse is handed to MatterStatusReader.
 * A WriteResponse is scanned for the status entry whose path equals the written one. Parsing
 * errors other than interaction and transport exceptions become transport exceptions.
 */
namespace Matter.Core;

/// <summary>
/// Writes one attribute value to a device and returns the status it answered with.
/// </summary>
internal static class MatterAttributeWriter
{
    /// <summary>
    /// Protocol id passed with the write request.
    /// </summary>
    private const byte InteractionModelProtocol = 1;
    /// <summary>
    /// Written under tag 255 of the write request.
    /// </summary>
    private const byte InteractionModelRevision = 12;

    internal static async Task<MatterStatusAnswer> WriteAsync(
        MessageExchange exchange,
        MatterAttributePath path,
        object value,
        string description)
    {
        ArgumentNullException.ThrowIfNull(exchange);

        // The request is built before anything is sent, so an unsupported value type throws
        // NotSupportedException here, unwrapped, and nothing goes out. No wait is passed, unlike
        // the reader.
        var response = await exchange.SendAndReceiveMessageAsync(
            BuildWriteRequest(path, value),
            InteractionModelProtocol,
            ProtocolOpCode.WriteRequest).ConfigureAwait(false);
        if (response is null)
        {
            // The inner TimeoutException lets callers tell a missing answer apart from other
            // transport failures.
            throw new MatterTransportException(
                $"{description} was not answered.",
                new TimeoutException($"{description} was not answered in time."));
        }

        // The reply is acknowledged before it is inspected, so an error reply is still
        // acknowledged.
        await exchange.AcknowledgeReliableMessageAsync(response).ConfigureAwait(false);
        if (MessageFrame.IsError(response))
        {
            throw new MatterInteractionException($"{description} was answered with a protocol error.");
        }

        try
        {
            // A StatusResponse gives one status for the whole interaction, while a WriteResponse
            // gives a status per path.
            return response.MessagePayload.OpCode switch
            {
                ProtocolOpCode.StatusResponse =>
                    MatterStatusReader.ReadStatusResponse(response.MessagePayload.ApplicationPayload),
                ProtocolOpCode.WriteResponse =>
                    ReadWriteResponse(response.MessagePayload.ApplicationPayload, path),
                _ => throw new MatterInteractionException(
                    $"{description} was answered with {response.MessagePayload.OpCode} instead of a write response."),
            };
        }
        catch (Exception ex) when (ex is not MatterInteractionException and not MatterTransportException)
        {
            throw new MatterTransportException($"{description} was answered with a malformed response.", ex);
        }
    }

    internal static MatterTLV BuildWriteRequest(MatterAttributePath path, object value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // The structure holds two false booleans (tags 0 and 1) and an array under tag 2 with one
        // entry: the path list under tag 1 and the data under tag 2.
        var request = new MatterTLV();
        request.AddStructure();
        request.AddBool(0, false);
        request.AddBool(1, false);
        request.AddArray(2);
        request.AddStructure();
        request.AddList(1);
        request.AddUInt16(2, path.Endpoint);
        request.AddUInt32(3, path.Cluster);
        request.AddUInt32(4, path.Attribute);
        request.EndContainer();
        AddData(request, value);
        request.EndContainer();
        request.EndContainer();
        request.AddUInt8(255, InteractionModelRevision);
        request.EndContainer();
        return request;
    }

    /// <summary>
    /// The status the write response gives for <paramref name="path"/>.
    /// </summary>
    internal static MatterStatusAnswer ReadWriteResponse(MatterTLV payload, MatterAttributePath path)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // If several entries match the path, the last one wins; if none does, a FormatException
        // follows.
        MatterStatusAnswer? answer = null;
        payload.OpenStructure();
        while (!payload.IsEndContainerNext())
        {
            var tag = payload.PeekTagNumber();
            // Only the array under tag 0 is read; every other tag is skipped.
            if (tag != 0)
            {
                payload.GetObject(tag);
                continue;
            }

            payload.OpenArray(0);
            while (!payload.IsEndContainerNext())
            {
                // Every entry must carry a status, even one for a different path.
                var (statusPath, status) = ReadAttributeStatus(payload);
                if (statusPath == path)
                {
                    answer = status;
                }
            }

            payload.CloseContainer();
        }

        payload.CloseContainer();
        return answer ?? throw new FormatException("The write response carried no status for the value written.");
    }

    private static (MatterAttributePath? Path, MatterStatusAnswer Status) ReadAttributeStatus(MatterTLV payload)
    {
        // Fields are kept only when they decode as ulong; any other type leaves the field null.
        ulong? endpoint = null;
        ulong? cluster = null;
        ulong? attribute = null;
        MatterStatusAnswer? status = null;
        payload.OpenStructure(null);
        while (!payload.IsEndContainerNext())
        {
            var tag = payload.PeekTagNumber();
            switch (tag)
            {
                case 0:
                    payload.OpenList(0);
                    while (!payload.IsEndContainerNext())
                    {
                        var pathTag = payload.PeekTagNumber();
                        var field = payload.GetObject(pathTag);
                        switch (pathTag)
                        {
                            case 2:
                                endpoint = field as ulong?;
                                break;
                            case 3:
                                cluster = field as ulong?;
                                break;
                            case 4:
                                attribute = field as ulong?;
                                break;
                        }
                    }

                    payload.CloseContainer();
                    break;
                case 1:
                    status = MatterStatusReader.ReadStatusIB(payload, 1);
                    break;
                default:
                    payload.GetObject(tag);
                    break;
            }
        }

        payload.CloseContainer();
        // A path is built only when all three fields are present and fit their types: endpoint
        // 70000 exceeds 65535 and gives null. A null path never equals the written one, so its
        // status is ignored.
        MatterAttributePath? path =
            endpoint is { } endpointValue && endpointValue <= ushort.MaxValue
            && cluster is { } clusterValue && clusterValue <= uint.MaxValue
            && attribute is { } attributeValue && attributeValue <= uint.MaxValue
                ? new MatterAttributePath((ushort)endpointValue, (uint)clusterValue, (uint)attributeValue)
                : null;
        if (status is not { } answer)
        {
            throw new FormatException("An attribute status carried no status.");
        }

        return (path, answer);
    }

    private static void AddData(MatterTLV payload, object value)
    {
        // The value is encoded by its exact CLR type: a byte 5 is written as an 8-bit unsigned
        // integer. Long, ulong, float, string and other types throw.
        switch (value)
        {
            case bool flag:
                payload.AddBool(2, flag);
                break;
            case sbyte int8:
                payload.AddInt8(2, int8);
                break;
            case short int16:
                payload.AddInt16(2, int16);
                break;
            case int int32:
                payload.AddInt32(2, int32);
                break;
            case byte uint8:
                payload.AddUInt8(2, uint8);
                break;
            case ushort uint16:
                payload.AddUInt16(2, uint16);
                break;
            case uint uint32:
                payload.AddUInt32(2, uint32);
                break;
            default:
                throw new NotSupportedException(
                    $"A Matter attribute write does not carry a {value.GetType().Name}.");
        }
    }
}
