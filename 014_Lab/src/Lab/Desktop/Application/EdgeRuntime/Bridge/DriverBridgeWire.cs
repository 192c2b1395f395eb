using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// The frame both ends of the pipe agree on: a four-byte little-endian length, then that many
/// bytes of UTF-8 JSON, carrying exactly one message.
///
/// A number is sent as the text of the number, so the 64-bit end reads exactly the bits the
/// 32-bit end wrote.
/// </summary>
internal static class DriverBridgeWire
{
    /// <summary>
    /// No legitimate message comes near this. What this bounds is a helper that wrote a length it
    /// did not mean.
    /// </summary>
    public const int MaximumFrameBytes = 64 * 1024 * 1024;

    public static async System.Threading.Tasks.Task WriteAsync(System.IO.Stream stream, JsonObject message, System.Threading.CancellationToken cancellationToken)
    {
        var payload = Encoding.UTF8.GetBytes(message.ToJsonString());
        // The sender enforces the same bound the reader checks, so a message that is too big fails
        // here and is never sent to be rejected on the far side.
        if (payload.Length > MaximumFrameBytes)
        {
            throw new System.IO.InvalidDataException($"A message of {payload.Length} bytes is larger than the bridge carries ({MaximumFrameBytes} bytes).");
        }

        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        // Header and payload go out in one write, then flush, so the reader is never left waiting
        // on a frame that is still buffered.
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null at the very beginning of a frame, when the other end went away between messages - which
    /// is how a helper that finished tells this one it is done, and how one that died tells it the
    /// same thing. Anywhere else it is an error, because half a message is not a message.
    /// </summary>
    public static async System.Threading.Tasks.Task<JsonObject?> ReadAsync(System.IO.Stream stream, System.Threading.CancellationToken cancellationToken)
    {
        var header = new byte[4];
        if (!await FillAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Below 2 bytes no JSON object ("{}") fits, and a negative length, such as a garbled
        // header, is refused before anything is allocated.
        if (length is < 2 or > MaximumFrameBytes)
        {
            throw new System.IO.InvalidDataException($"The bridge received a frame of {length} bytes, which no message has.");
        }

        var payload = new byte[length];
        if (!await FillAsync(stream, payload, cancellationToken).ConfigureAwait(false))
        {
            throw new System.IO.EndOfStreamException("The pipe closed in the middle of a message.");
        }

        // Valid JSON that is not an object, such as an array or a number, is refused just as
        // malformed data would be.
        return JsonNode.Parse(payload) as JsonObject
               ?? throw new System.IO.InvalidDataException("The bridge received a frame that is not a JSON object.");
    }

    private static async System.Threading.Tasks.Task<bool> FillAsync(System.IO.Stream stream, byte[] buffer, System.Threading.CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync can return fewer bytes than asked for, so reading goes on until the buffer
            // is full.
            var count = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                if (read == 0)
                {
                    // Between messages: the other end is gone, cleanly or otherwise.
                    return false;
                }

                throw new System.IO.EndOfStreamException("The pipe closed in the middle of a message.");
            }

            read += count;
        }

        return true;
    }
}
