using System;
using System.Buffers.Binary;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
///     Parses the scan buffers returned by the NetDAQ toolbox scan calls. A batch is a
///     four-byte result size, a result count and the remaining scan count, followed by
///     the results. The size field of a result gives the number of 32-bit readings it holds.
/// </summary>
internal static class NetDaqScan
{
    public const int BufferLength = 4096;

    public const uint MaxScans = 100;

    /// <summary>
    /// Room for a 12-byte batch header plus 2700 four-byte values.
    /// </summary>
    public const int QueueBufferLength = 12 + 2700 * 4;

    private const int NetDaqReadingsOffset = 40;
    private const int Series2680ReadingsOffset = 88;

    /// <summary>The readings, or null when the buffer holds no reading or is malformed.</summary>
    public static float[]? Readings(bool is2680Series, byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        var scan = buffer.AsSpan();
        int start;
        int readings;
        if (is2680Series)
        {
            // A result size of zero means the buffer holds no scan.
            if (UInt(scan, 0) == 0) return null;
            // The size at offset 8 less 80 bytes, in four-byte readings: a size of 120 gives 10
            // readings.
            start = ((int)UInt(scan, 8) - 80) / sizeof(float);
            readings = Series2680ReadingsOffset;
        }
        else
        {
            // A result count of zero means no scan was returned.
            if (UInt(scan, 4) == 0) return null;
            // The result size less 28 bytes, in four-byte readings: a size of 68 gives 10
            // readings.
            start = ((int)UInt(scan, 0) - 28) / sizeof(float);
            readings = NetDaqReadingsOffset;
        }

        // Rejects a negative count or readings that would run past the buffer; the long product
        // cannot overflow.
        if (start < 0 || readings + (long)start * sizeof(float) > buffer.Length) return null;

        var values = new float[start];
        for (var i = 0; i < start; i++)
        {
            values[i] = BinaryPrimitives.ReadSingleLittleEndian(scan[(readings + i * sizeof(float))..]);
        }

        return values;
    }

    /// <summary>
    ///     Turns a batch into a one-scan buffer holding its last result, keeping the
    ///     batch's result size. Returns false for a malformed batch or a buffer too small
    ///     for the result.
    /// </summary>
    public static bool TakeNewest(byte[] batch, byte[] scan, out uint scansLeft)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(scan);

        var headerSize = UInt(batch, 0);
        var count = UInt(batch, 4);
        // The top bit of the remaining count is masked off so only the count is kept.
        scansLeft = UInt(batch, 8) & 0x7FFF_FFFF;
        // The checks run in ulong so a huge count or size cannot wrap and pass.
        if (count == 0 || headerSize < 28 || 12 + (ulong)count * headerSize > (ulong)batch.Length ||
            12 + (ulong)headerSize > (uint)scan.Length) return false;

        // Clearing first leaves no bytes from an earlier scan beyond the copied result.
        Array.Clear(scan);
        batch.AsSpan(0, 4).CopyTo(scan);
        BinaryPrimitives.WriteUInt32LittleEndian(scan.AsSpan(4), 1);
        // Results are packed back to back after the 12-byte header, so the last one starts at 12 +
        // (count - 1) * size.
        batch.AsSpan(12 + ((int)count - 1) * (int)headerSize, (int)headerSize).CopyTo(scan.AsSpan(12));
        return true;
    }

    private static uint UInt(ReadOnlySpan<byte> span, int at)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(span[at..]);
    }
}
