/*
 * Reads and writes PNG images held in memory. TryReadHeader checks the fixed opening bytes and
 * reads width and height from the first chunk. TryDecode builds on it: it gathers compressed image
 * data and any palette from the chunk list, inflates it, reverses each row's filter with Unfilter,
 * and expands every pixel to three bytes. Encode goes the other way. It scores all five filters
 * per row with FilterRow, keeps the cheapest, compresses the rows into one IDAT chunk, and frames
 * each chunk with WriteChunk. WriteChunk's checksum comes from UpdateCrc over a table built once
 * when the type initializes, and Paeth is shared by both directions.
 */
namespace App.Validation;

/// <summary>
/// Minimal PNG reading and chunk-writing helpers.
/// </summary>
internal static class PngCodec
{
    private static ReadOnlySpan<byte> Signature => new byte[]
    {
        137, 80, 78, 71, 13, 10, 26, 10,
    };

    /// <summary>Reads dimensions from a PNG signature and IHDR chunk.</summary>
    public static bool TryReadHeader(
        ReadOnlySpan<byte> png,
        out int
        width,
        out int height)
    {
        width = 0;

        height = 0;

        // Thirty-three bytes is the smallest image that can hold an IHDR: 8 signature bytes, 4
        // length bytes, 4 type bytes, 13 data bytes and 4 checksum bytes. The type must sit at
        // offset 12, so IHDR has to be the first chunk.
        if (png.Length < 33 || !png.Slice(0, 8).SequenceEqual(Signature) ||
            !png.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            return false;
        }

        width = System.Buffers.Binary.
            BinaryPrimitives.ReadInt32BigEndian(png.Slice(16, 4));

        height = System.Buffers.Binary.
            BinaryPrimitives.ReadInt32BigEndian(png.Slice(20, 4));

        // A field with its top bit set reads as a negative int, so this check also rejects sizes
        // of 2^31 and above.
        return width > 0 && height > 0;
    }

    /// <summary>
    /// Decodes a non-interlaced, 8-bit grayscale, RGB, indexed, grayscale-alpha
    /// or RGBA PNG to 24-bit RGB, dropping any alpha channel.
    /// </summary>
    public static bool TryDecode(
        byte[] png,
        out int width,
        out int height,
        out byte[] rgb)
    {
        width = 0; height = 0; rgb = System.Array.Empty<byte>();

        if (!TryReadHeader(png, out int imageWidth, out int imageHeight))
        {
            return false;
        }

        // Offsets 24, 25 and 28 are the IHDR data bytes at positions 8, 9 and 12, counted from
        // where the data starts at offset 16.
        int bitDepth = png[24], colorType = png[25], interlace = png[28];

        // Each pixel takes one byte per channel at depth 8: gray is 1, RGB is 3, a palette index
        // is 1, gray with alpha is 2, and RGBA is 4. Any other colour type maps to 0 and is
        // rejected below.
        int bytesPerPixel = colorType switch
        {
            0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0,
        };

        if (bitDepth != 8 || interlace != 0 || bytesPerPixel == 0)
        {
            return false;
        }

        byte[]? palette = null;
        System.IO.MemoryStream data = new();

        try
        {
            // Each chunk is a 4-byte length, a 4-byte type, the body and a 4-byte checksum, which
            // is 12 bytes of framing. The walk stops at IEND, or when fewer than 12 bytes remain.
            for (int offset = 8;
                 offset + 12 <= png.Length;)
            {
                int length = System.Buffers.Binary.
                    BinaryPrimitives.ReadInt32BigEndian(
                        System.MemoryExtensions.AsSpan(png, offset, 4));

                // 12L makes the sum long, so a length near int.MaxValue cannot wrap past the
                // bounds test.
                if (length < 0 || offset + 12L + length > png.Length)
                {
                    // A chunk must fit inside the file image.
                    return false;
                }

                var type = System.MemoryExtensions.AsSpan(png, offset + 4, 4);
                var body = System.MemoryExtensions.AsSpan(png, offset + 8, length);

                if (type.SequenceEqual("IDAT"u8))
                {
                    // IDAT bodies are concatenated in file order, because together they form one
                    // zlib stream. If there are several PLTE chunks, the last one wins, and
                    // unknown chunk types are skipped.
                    data.Write(body);
                }
                else if (type.SequenceEqual("PLTE"u8))
                {
                    palette = body.ToArray();
                }
                else if (type.SequenceEqual("IEND"u8))
                {
                    break;
                }

                offset += 12 + length;
            }

            if (colorType == 3 && palette is null)
            {
                // A palette-indexed PNG cannot be reconstructed without PLTE.
                return false;
            }

            long rowBytes = (long)imageWidth * bytesPerPixel;
            // Each row is prefixed by one filter byte. For example, 4 RGB pixels give 12 row
            // bytes, stored as 13, so 2 rows inflate to 26 bytes.
            long inflatedSize = (rowBytes + 1) * imageHeight;

            if (inflatedSize > System.Array.MaxLength ||
                (long)imageWidth * imageHeight * 3 > System.Array.MaxLength)
            {
                // Harden against decompression-bomb PNG dimensions.
                return false;
            }

            var inflated = new byte[inflatedSize];

            try
            {
                data.Position = 0;
                using System.IO.Compression.ZLibStream zlib = new(
                    data, System.IO.Compression.CompressionMode.Decompress);
                // ReadExactly throws EndOfStreamException when the stream holds fewer bytes than
                // the image needs. Any bytes beyond that are never read.
                zlib.ReadExactly(inflated);
            }
            catch (System.Exception e) when
                (e is System.IO.InvalidDataException or
                      System.IO.EndOfStreamException)
            {
                // A corrupt deflate stream is a malformed file, not a fault.
                return false;
            }

            // Rows are unfiltered in place from the top down, so each row's prior is already
            // reconstructed. That is what the filters require.
            for (int y = 0; y < imageHeight; y++)
            {
                int rowStart = y * ((int)rowBytes + 1);

                if (!Unfilter(inflated[rowStart],
                    System.MemoryExtensions.AsSpan(
                        inflated, rowStart + 1, (int)rowBytes),
                    y == 0
                        ? System.ReadOnlySpan<byte>.Empty
                        : inflated.AsSpan(rowStart - (int)rowBytes, (int)rowBytes),
                    bytesPerPixel))
                {
                    // Unknown filter method from a corrupt or future encoder.
                    return false;
                }
            }

            rgb = new byte[(long)imageWidth * imageHeight * 3];
            int target = 0;

            for (int y = 0;
                 y < imageHeight;
                 y++)
            {
                for (int x = 0,
                         source = y * ((int)rowBytes + 1) + 1;
                     x < imageWidth;
                     x++, source += bytesPerPixel, target += 3)
                {
                    switch (colorType)
                    {
                        case 0:
                        case 4:
                            // Gray with alpha takes only its first byte, the gray value, and it is
                            // copied to all three channels.
                            rgb[target] = rgb[target + 1] = rgb[target + 2] = inflated[source]; break;

                        case 3:
                            // A palette entry is three bytes, so index 5 reads palette bytes 15,
                            // 16 and 17. The check below rejects any index past the PLTE body.
                            int entry = inflated[source] * 3;

                            if (entry + 2 >= palette!.Length)
                            {
                                return false;
                            }

                            rgb[target] = palette[entry];
                            rgb[target + 1] = palette[entry + 1];
                            rgb[target + 2] = palette[entry + 2]; break;

                        default:
                            // Colour types 2 and 6 land here. RGBA copies its first three bytes
                            // and skips alpha through the source stride of 4.
                            rgb[target] = inflated[source];
                            rgb[target + 1] = inflated[source + 1];
                            rgb[target + 2] = inflated[source + 2]; break;
                    }
                }
            }

            width = imageWidth;
            height = imageHeight;
            return true;
        }
        finally
        {
            data.Dispose();
        }
    }

    private static bool Unfilter(
        byte filter,
        System.Span<byte> row,
        System.ReadOnlySpan<byte> prior,
        int bytesPerPixel)
    {
        switch (filter)
        {
            case 0:
            {
                return true;
            }
            case 1:
            {
                // The first bytesPerPixel bytes have no left neighbour, which counts as zero, so
                // they stay unchanged.
                for (int i = bytesPerPixel; i < row.Length; i++)
                {
                    row[i] = (byte)(row[i] + row[i - bytesPerPixel]);
                }
                return true;
            }
            case 2:
            {
                // On the first row the bytes above count as zero, so Up leaves the row as it is.
                if (!prior.IsEmpty)
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = (byte)(row[i] + prior[i]);
                    }
                }
                return true;
            }
            case 3:
            {
                for (int i = 0; i < row.Length; i++)
                {
                    int left = i < bytesPerPixel ? 0 : row[i - bytesPerPixel];
                    int up = prior.IsEmpty ? 0 : prior[i];
                    // Integer division floors the average. For example, a left of 3 and an up of 4
                    // add 3.
                    row[i] = (byte)(row[i] + (left + up) / 2);
                }

                return true;
            }
            case 4:
            {
                for (int i = 0; i < row.Length; i++)
                {
                    int left = i < bytesPerPixel ? 0 : row[i - bytesPerPixel];
                    int up = prior.IsEmpty ? 0 : prior[i];
                    int upLeft = i < bytesPerPixel || prior.IsEmpty ? 0 : prior[i - bytesPerPixel];
                    row[i] = (byte)(row[i] + Paeth(left, up, upLeft));
                }
                return true;
            }
            default:
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Encodes 8-bit RGB pixels (three bytes per pixel, rows top to bottom) as a PNG. Each row
    /// takes the filter whose output scores lowest.
    /// </summary>
    public static byte[] Encode(int width, int height, byte[] pixels)
    {
        System.ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        System.ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        int rowBytes = width * 3;
        // Any bytes in pixels beyond width * 3 * height are ignored.
        System.ArgumentOutOfRangeException.ThrowIfLessThan(pixels.Length, rowBytes * height);

        using var png = new System.IO.MemoryStream();
        png.Write(Signature);

        System.Span<byte> header = stackalloc byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type: RGB
        // The compression method, filter method and interlace method are all zero.
        header[10] = 0;
        header[11] = 0;
        header[12] = 0;
        WriteChunk(png, "IHDR"u8, header);

        using (var data = new System.IO.MemoryStream())
        {
            // leaveOpen keeps data usable after this block. The block has to end before
            // data.ToArray, because disposing the stream flushes the last compressed block.
            using (var deflate = new System.IO.Compression.ZLibStream(data, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                byte[] best = new byte[rowBytes];
                byte[] candidate = new byte[rowBytes];
                for (int y = 0; y < height; y++)
                {
                    var row = new System.ReadOnlySpan<byte>(pixels, y * rowBytes, rowBytes);
                    // Filters are computed against the raw previous row, which matches what a
                    // decoder reconstructs before using it as prior.
                    var prior = y == 0 ? System.ReadOnlySpan<byte>.Empty : new System.ReadOnlySpan<byte>(pixels, (y - 1) * rowBytes, rowBytes);
                    int bestFilter = 0;
                    // Filter 0 is scored straight into best. A later filter replaces it only with
                    // a strictly lower score, so ties keep the lower filter number.
                    long bestScore = FilterRow(0, row, prior, best);
                    for (int filter = 1; filter <= 4; filter++)
                    {
                        long score = FilterRow(filter, row, prior, candidate);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestFilter = filter;
                            (best, candidate) = (candidate, best);
                        }
                    }

                    deflate.WriteByte((byte)bestFilter);
                    deflate.Write(best);
                }
            }

            WriteChunk(png, "IDAT"u8, data.ToArray());
        }

        WriteChunk(png, "IEND"u8, System.ReadOnlySpan<byte>.Empty);
        return png.ToArray();
    }

    private static long FilterRow(
        int filter,
        System.ReadOnlySpan<byte> row,
        System.ReadOnlySpan<byte> prior,
        byte[] output)
    {
        long score = 0;

        for (
            int i = 0;
            i < row.Length;
            i++)
        {
            int left = i < 3 ? 0 : row[i - 3];
            int up = prior.IsEmpty ? 0 : prior[i];
            int upLeft = i < 3 || prior.IsEmpty ? 0 : prior[i - 3];

            byte value = filter switch
            {
                1 => (byte)(row[i] - left),
                2 => (byte)(row[i] - up),
                3 => (byte)(row[i] - (left + up) / 2),
                4 => (byte)(row[i] - Paeth(left, up, upLeft)),
                _ => row[i],
            };

            output[i] = value;
            // Each output byte is read as signed, so a wrapped difference scores small. For
            // example, 250 reads as -6 and adds 6, not 250.
            score += System.Math.Abs((int)(sbyte)value);
        }

        return score;
    }

    private static byte Paeth(
        int left,
        int up,
        int upLeft)
    {
        int estimate = left + up - upLeft;
        int toLeft = System.Math.Abs(estimate - left);
        int toUp = System.Math.Abs(estimate - up);
        int toUpLeft = System.Math.Abs(estimate - upLeft);

        // Ties go to left first, then to up before upLeft. For example, left 10, up 20 and upLeft
        // 15 give an estimate of 15 and distances of 5, 5 and 0, so the result is upLeft.
        return toLeft <= toUp && toLeft <= toUpLeft ? (byte)left : toUp > toUpLeft ? (byte)upLeft : (byte)up;
    }

    private static void WriteChunk(
        System.IO.Stream png,
        System.ReadOnlySpan<byte> type,
        System.ReadOnlySpan<byte> body)
    {
        System.Span<byte> buffer = stackalloc byte[4];

        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer, body.Length);

        png.Write(buffer);

        png.Write(type);

        png.Write(body);

        // The checksum covers the type and the body but not the length. It starts from all ones
        // and is inverted at the end.
        uint checksum = UpdateCrc(uint.MaxValue, type);

        checksum =
            UpdateCrc(checksum, body) ^ uint.MaxValue;

        System.Buffers.Binary.BinaryPrimitives.
            WriteUInt32BigEndian(buffer,
            checksum);

        png.Write(buffer);
    }

    private static uint UpdateCrc(uint crc,
        System.ReadOnlySpan<byte> data)
    {
        foreach (byte c in data)
        {
            // Each step uses the low byte of the running value, XORed with the input byte, to
            // index the table, then shifts the remainder right by 8.
            crc = CrcTable[(int)((crc ^ c) & 255)] ^ (crc >> 8);
        }

        return crc;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];

        for (uint c = 0; c < table.Length; c++)
        {
            uint value = c;

            for (int i = 0; i < 8; i++)
            {
                // Each of the 8 rounds shifts right one bit and, when the dropped bit was 1, XORs
                // in the constant. This precomputes a whole byte's worth of rounds for each index.
                value = (value & 1) != 0
                    ? 3988292384u ^ (value
                        >> 1)
                    : value >> 1;
            }

            table[c] = value;
        }
        return table;
    }
}
