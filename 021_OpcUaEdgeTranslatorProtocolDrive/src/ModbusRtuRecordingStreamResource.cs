/*
 * Wraps a serial stream resource and passes every read, write and timeout setting through to it,
 * while appending each received byte to a response buffer that BeginProbe clears. Read also
 * applies limits as bytes arrive: the buffer is capped at one RTU ADU, and a valid exception frame
 * at its start ends the transaction with an IOException. After a transaction, the discovery probe
 * inspects the same buffer through HasValidDeviceIdentificationResponse or
 * HasValidExceptionResponse, which match exact byte layouts and CRCs. A lock guards the buffer,
 * and every check works on a copy.
 */
using NModbus.IO;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Records one raw RTU response so a read-only probe can distinguish exact ADU shapes.
    /// </summary>
    internal sealed class ModbusRtuRecordingStreamResource : IModbusSerialProbeRecording
    {
        // RTU uses Modbus TCP's PDU ceiling plus a unit ID and two CRC bytes.
        private const int MaximumRtuAduLength = 256;

        private readonly IStreamResource _inner;
        /// <summary>
        /// Accumulates raw bytes across all reads since the last BeginProbe and is never trimmed,
        /// so checks always see the transaction from its first byte.
        /// </summary>
        private readonly List<byte> _response = [];
        private readonly object _gate = new();
        /// <summary>
        /// Becomes nonzero once Dispose has run; it is swapped atomically so the inner resource is
        /// disposed at most once.
        /// </summary>
        private int _disposed;

        public ModbusRtuRecordingStreamResource(IStreamResource inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public int InfiniteTimeout => _inner.InfiniteTimeout;

        public int ReadTimeout
        {
            get => _inner.ReadTimeout;
            set => _inner.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _inner.WriteTimeout;
            set => _inner.WriteTimeout = value;
        }

        public void BeginProbe()
        {
            lock (_gate)
            {
                // Must run before each request; otherwise bytes from an earlier attempt would
                // shift the offsets that the frame checks rely on.
                _response.Clear();
            }
        }

        public bool HasValidDeviceIdentificationResponse(byte unitId)
        {
            var response = Snapshot();
            var offset = 0;

            // Skip any leading valid exception frames for this unit that carry
            // exception code 5 before looking for the identification frame.
            while (response.Length - offset >= 5 &&
                   response[offset + 2] == 0x05 &&
                   HasValidExceptionFrame(response.AsSpan(offset, 5), unitId))
            {
                offset += 5;
            }

            var frame = response.AsSpan(offset);
            // The 10-byte minimum is unit, function 0x2B, MEI type 0x0E, read code, conformity
            // level, more-follows, next object id, object count and two CRC bytes. The frame runs
            // to the end of the buffer, so any trailing bytes are checked as part of it.
            return frame.Length >= 10 &&
                   frame.Length <= MaximumRtuAduLength &&
                   frame[0] == unitId &&
                   frame[1] == 0x2B &&
                   frame[2] == 0x0E &&
                   frame[3] == 0x01 &&
                   HasValidCrc(frame);
        }

        public bool HasValidExceptionResponse(byte unitId)
        {
            var response = Snapshot();
            // Only the first five bytes are examined, so an exception frame followed by other
            // bytes still counts.
            return response.Length >= 5 &&
                   HasValidExceptionFrame(response.AsSpan(.. 5), unitId);
        }

        public void DiscardInBuffer()
        {
            _inner.DiscardInBuffer();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Zero or negative counts are passed straight back without recording or checks.
            var read = _inner.Read(buffer, offset, count);
            if (read <= 0)
            {
                return read;
            }

            byte[] snapshot;
            lock (_gate)
            {
                // The copy and the snapshot happen under one lock, so the checks below see a
                // consistent buffer.
                _response.AddRange(buffer.AsSpan(offset, read).ToArray());
                snapshot = _response.ToArray();
            }

            // The response accumulator is deliberately non-destructive, so a valid
            // exception prefix must fail closed before later unrelated bytes are
            // treated as part of it or retried as a transport error.
            if (snapshot.Length > MaximumRtuAduLength)
            {
                throw new IOException(
                    "The Modbus RTU response exceeds the maximum ADU length.");
            }

            // snapshot[0] serves as the unit, so an exception from any unit trips this check.
            // Because the buffer is not cleared here, every later read that returns data throws
            // again until BeginProbe runs.
            if (snapshot.Length >= 5 &&
                HasValidExceptionFrame(snapshot.AsSpan(.. 5), snapshot[0]))
            {
                throw new IOException("A valid Modbus exception response was received.");
            }

            return read;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _inner.Dispose();
        }

        private byte[] Snapshot()
        {
            lock (_gate)
            {
                return _response.ToArray();
            }
        }

        private static bool HasValidExceptionFrame(ReadOnlySpan<byte> frame, byte unitId)
        {
            // 0xAB is function 0x2B with the exception bit 0x80 set. The five bytes are unit,
            // function, exception code and two CRC bytes.
            return frame.Length == 5 &&
                   frame[0] == unitId &&
                   frame[1] == 0xAB &&
                   ModbusExceptionCodes.IsKnown(frame[2]) &&
                   HasValidCrc(frame);
        }

        private static bool HasValidCrc(ReadOnlySpan<byte> frame)
        {
            // Fewer than four bytes cannot hold two payload bytes plus the two CRC bytes.
            if (frame.Length < 4)
            {
                return false;
            }

            // The CRC covers every byte except the last two, and those two must equal the computed
            // pair in the order CalculateCrc returns them.
            var expected = NModbus.Utility.ModbusUtility.CalculateCrc(
                frame[..^2].ToArray());
            return expected.Length == 2 &&
                   frame[^2] == expected[0] &&
                   frame[^1] == expected[1];
        }
    }
}
