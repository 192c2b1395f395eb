/*
 * Wraps an NModbus stream resource so that reads and writes pass straight through, while every
 * byte read is also gathered into Modbus ASCII lines running from ':' to CR LF. Each complete line
 * is decoded into a binary frame, checked against its LRC and recorded. A probe calls BeginProbe
 * to clear what was recorded, sends its request through this stream, and then asks
 * HasValidDeviceIdentificationResponse or HasValidExceptionResponse about the recorded frames. The
 * frame list and the partial line are shared between the reading thread and those queries under
 * one lock, and the queries work on a copy of the frames.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using NModbus;
using NModbus.IO;
using NModbus.Utility;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class ModbusAsciiRecordingStreamResource : IModbusSerialProbeRecording, IStreamResource
{
    /// <summary>
    /// Cap on the bytes held for one line, counting ':' through CR LF; going past it makes Read
    /// throw IOException.
    /// </summary>
    private const int MaximumAsciiAduLength = 515;
    private readonly IStreamResource _inner;
    private readonly List<byte[]> _frames = [];
    /// <summary>
    /// Bytes of the line being assembled; they carry over between Read calls, so one line can
    /// arrive split across several chunks.
    /// </summary>
    private readonly List<byte> _line = [];
    private readonly object _gate = new();
    private int _disposed;

    public ModbusAsciiRecordingStreamResource(IStreamResource inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public int InfiniteTimeout => _inner.InfiniteTimeout;

    public int ReadTimeout { get => _inner.ReadTimeout; set => _inner.ReadTimeout = value; }

    public int WriteTimeout { get => _inner.WriteTimeout; set => _inner.WriteTimeout = value; }

    public void BeginProbe()
    {
        lock (_gate)
        {
            _frames.Clear();
            _line.Clear();
        }
    }

    /// <summary>
    /// Skips any leading exception frames for this unit and checks only the first frame after them.
    /// That frame must be at least 9 bytes long, addressed to unitId, and carry function 0x2B with
    /// 0x0E and 0x01 after it. The result is false when no frames were recorded or when all of them
    /// are exception frames.
    /// </summary>
    public bool HasValidDeviceIdentificationResponse(byte unitId)
    {
        var frames = Snapshot();
        var index = 0;
        while (index < frames.Length && IsExceptionFrame(frames[index], unitId))
        {
            index++;
        }

        if (index >= frames.Length)
        {
            return false;
        }

        var response = frames[index];
        return response.Length >= 9 && response[0] == unitId && response[1] == 0x2B && response[2] == 0x0E && response[3] == 0x01;
    }

    /// <summary>
    /// Only the first recorded frame counts here; a valid exception frame that arrives later
    /// returns false.
    /// </summary>
    public bool HasValidExceptionResponse(byte unitId)
    {
        var frames = Snapshot();
        return frames.Length > 0 && IsExceptionFrame(frames[0], unitId);
    }

    public void DiscardInBuffer() => _inner.DiscardInBuffer();

    /// <summary>
    /// Only the bytes the inner read actually returned are scanned. A ':' restarts the line, which
    /// drops any partial garbage before it. A line ending in CR LF is decoded and then cleared,
    /// whether or not it decoded. A decoded 4-byte exception frame, addressed to whatever unit it
    /// names, makes this call throw instead of returning the length.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        var length = _inner.Read(buffer, offset, count);
        byte[]? exception = null;
        lock (_gate)
        {
            for (var index = offset; index < offset + length; index++)
            {
                var value = buffer[index];
                if (value == (byte)':')
                {
                    _line.Clear();
                }

                _line.Add(value);
                if (_line.Count > MaximumAsciiAduLength)
                {
                    throw new IOException("The Modbus ASCII response exceeds the maximum ADU length.");
                }

                if (_line.Count < 2 || _line[^2] != (byte)'\r' || _line[^1] != (byte)'\n')
                {
                    continue;
                }

                if (TryDecode(_line, out var frame))
                {
                    _frames.Add(frame);
                    if (frame.Length == 4 && IsExceptionFrame(frame, frame[0]))
                    {
                        exception = frame;
                    }
                }

                _line.Clear();
            }
        }

        // The throw comes after the lock is released and after the whole chunk has been recorded,
        // so HasValidExceptionResponse can still find the frame.
        return exception is null
            ? length
            : throw new IOException("A valid Modbus exception response was received.");
    }

    public void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);

    public void Dispose()
    {
        // The exchange ensures the inner resource is disposed only once, even with repeated or
        // concurrent calls.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _inner.Dispose();
        }
    }

    private byte[][] Snapshot()
    {
        lock (_gate) return [.. _frames];
    }

    /// <summary>
    /// The line is ':' followed by hex pairs and then CR LF, so the hex length is Count - 3. For
    /// example, an 11-byte line holds 8 hex characters, which give 4 decoded bytes. At least 6 hex
    /// characters and an even count are required. The last decoded byte is the LRC and is compared
    /// with CalculateLrc over the bytes before it. The returned frame still contains that LRC byte.
    /// </summary>
    private static bool TryDecode(List<byte> line, out byte[] frame)
    {
        frame = [];
        var hex = line.Count - 3;
        if (line[0] != (byte)':' || hex < 6 || (hex & 1) != 0)
        {
            return false;
        }

        var decoded = new byte[hex / 2];
        for (var i = 0; i < decoded.Length; i++)
        {
            if (!byte.TryParse($"{(char)line[1 + (2 * i)]}{(char)line[2 + (2 * i)]}", NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out decoded[i]))
            {
                return false;
            }
        }

        if (ModbusUtility.CalculateLrc(decoded[..^1]) != decoded[^1])
        {
            return false;
        }

        frame = decoded;
        return true;
    }

    /// <summary>
    /// Four decoded bytes: unit, function 0xAB, exception code, LRC. The code must be one that
    /// ModbusExceptionCodes.IsKnown accepts.
    /// </summary>
    private static bool IsExceptionFrame(byte[] frame, byte unitId) =>
        frame.Length == 4 &&
        frame[0] == unitId &&
        frame[1] == 0xAB &&
        ModbusExceptionCodes.IsKnown(frame[2]);
}
