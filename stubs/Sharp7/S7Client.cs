// Stand-in for Sharp7 (the Sharp7 NuGet package): a small S7 client that connects over
// ISO-on-TCP (RFC 1006, COTP), negotiates the PDU size and reads/writes one area at a time,
// as Sharp7SiemensClient in 026 calls it. Methods return 0 on success or an error code that
// ErrorText explains.
using System.Net.Sockets;

namespace Sharp7
{
    /// <summary>The S7 memory areas, by their S7 protocol area code.</summary>
    public enum S7Area
    {
        PE = 0x81,
        PA = 0x82,
        MK = 0x83,
        DB = 0x84,
        CT = 0x1C,
        TM = 0x1D,
    }

    /// <summary>The element kinds of a read or write, by their S7 transport size code.</summary>
    public enum S7WordLength
    {
        Bit = 0x01,
        Byte = 0x02,
        Char = 0x03,
        Word = 0x04,
        Int = 0x05,
        DWord = 0x06,
        DInt = 0x07,
        Real = 0x08,
        Counter = 0x1C,
        Timer = 0x1D,
    }

    public class S7Client
    {
        private const int ErrConnectionFailed = 0x0003;
        private const int ErrReceive = 0x0005;
        private const int ErrSend = 0x0007;
        private const int ErrNotConnected = 0x0009;
        private const int ErrIsoConnect = 0x00010000;
        private const int ErrIsoInvalidPdu = 0x00030000;
        private const int ErrNegotiatingPdu = 0x00100000;
        private const int ErrInvalidParams = 0x00200000;
        private const int ErrInvalidAnswer = 0x00800000;
        private const int ErrAddressOutOfRange = 0x00900000;
        private const int ErrInvalidTransportSize = 0x00A00000;
        private const int ErrWriteSizeMismatch = 0x00B00000;
        private const int ErrItemNotAvailable = 0x00C00000;
        private const int ErrAccessDenied = 0x00E00000;

        private TcpClient? _tcp;
        private NetworkStream? _stream;
        private int _pduLength;
        private ushort _sequence;

        public int ConnTimeout { get; set; } = 2000;
        public int RecvTimeout { get; set; } = 2000;
        public int SendTimeout { get; set; } = 2000;
        public int PLCPort { get; set; } = 102;
        public bool Connected => _tcp?.Connected == true;

        /// <summary>Connects as a programming device to the CPU at rack and slot.</summary>
        public int ConnectTo(string Address, int Rack, int Slot)
        {
            Disconnect();
            try
            {
                _tcp = new TcpClient { ReceiveTimeout = RecvTimeout, SendTimeout = SendTimeout };
                if (!_tcp.ConnectAsync(Address, PLCPort).Wait(ConnTimeout))
                {
                    Disconnect();
                    return ErrConnectionFailed;
                }

                _stream = _tcp.GetStream();
            }
            catch (Exception)
            {
                Disconnect();
                return ErrConnectionFailed;
            }

            // COTP connection request: local TSAP 0x0100, remote TSAP 0x01 (PG) / rack*32+slot.
            var remoteTsap = (byte)((Rack * 0x20) + Slot);
            var result = Exchange([0x11, 0xE0, 0x00, 0x00, 0x00, 0x01, 0x00, 0xC0, 0x01, 0x0A, 0xC1, 0x02, 0x01, 0x00, 0xC2, 0x02, 0x01, remoteTsap], out var answer);
            if (result == 0 && (answer.Length < 2 || answer[1] != 0xD0))
            {
                result = ErrIsoConnect;
            }

            // S7 setup communication, asking for a 480-byte PDU.
            if (result == 0)
            {
                result = Job([0xF0, 0x00, 0x00, 0x01, 0x00, 0x01, 0x01, 0xE0], [], out var s7);
                result = result != 0 ? ErrNegotiatingPdu : s7.Length >= 20 ? 0 : ErrNegotiatingPdu;
                if (result == 0)
                {
                    _pduLength = (s7[18] << 8) | s7[19];
                    result = _pduLength > 0 ? 0 : ErrNegotiatingPdu;
                }
            }

            if (result != 0)
            {
                Disconnect();
            }

            return result;
        }

        public int Disconnect()
        {
            _stream?.Dispose();
            _tcp?.Dispose();
            _stream = null;
            _tcp = null;
            return 0;
        }

        public int ReadArea(S7Area Area, int DBNumber, int Start, int Amount, S7WordLength WordLen, byte[] Buffer)
        {
            // Sharp7 switches the word length to Counter or Timer when the area is CT or TM, here
            // and in WriteArea; this stub keeps the word length the caller gives for every area.
            if (!Normalize(ref Start, ref Amount, ref WordLen, out var size) || Buffer.Length < Amount * size)
            {
                return ErrInvalidParams;
            }

            var offset = 0;
            while (offset < Amount)
            {
                var count = Math.Min(Amount - offset, Math.Max(1, (_pduLength - 18) / size));
                var result = Job([0x04, 0x01, .. Item(Area, DBNumber, Start + offset, count, WordLen)], [], out var s7);
                if (result != 0)
                {
                    return result;
                }

                // Parameters (function, item count), then the data item: return code, transport size, length, data.
                if (s7.Length < 15 || s7[12] != 0x04)
                {
                    return ErrInvalidAnswer;
                }

                result = ItemResult(s7[14]);
                if (result != 0)
                {
                    return result;
                }

                var bytes = count * size;
                if (s7.Length < 18 + bytes)
                {
                    return ErrInvalidAnswer;
                }

                Array.Copy(s7, 18, Buffer, offset * size, bytes);
                offset += count;
            }

            return 0;
        }

        public int WriteArea(S7Area Area, int DBNumber, int Start, int Amount, S7WordLength WordLen, byte[] Buffer)
        {
            if (!Normalize(ref Start, ref Amount, ref WordLen, out var size) || Buffer.Length < Amount * size)
            {
                return ErrInvalidParams;
            }

            var offset = 0;
            while (offset < Amount)
            {
                var count = Math.Min(Amount - offset, Math.Max(1, (_pduLength - 28) / size));
                var bytes = count * size;
                // Data transport size: 3 bit, 9 octet (counters, timers), 4 bytes with a length in bits.
                var (transport, length) = WordLen switch
                {
                    S7WordLength.Bit => ((byte)0x03, bytes),
                    S7WordLength.Counter or S7WordLength.Timer => ((byte)0x09, bytes),
                    _ => ((byte)0x04, bytes * 8),
                };
                byte[] data = [0x00, transport, (byte)(length >> 8), (byte)length, .. Buffer.AsSpan(offset * size, bytes)];
                var result = Job([0x05, 0x01, .. Item(Area, DBNumber, Start + offset, count, WordLen)], data, out var s7);
                if (result != 0)
                {
                    return result;
                }

                if (s7.Length < 15 || s7[12] != 0x05)
                {
                    return ErrInvalidAnswer;
                }

                result = ItemResult(s7[14]);
                if (result != 0)
                {
                    return result;
                }

                offset += count;
            }

            return 0;
        }

        public string ErrorText(int Error) => Error switch
        {
            0 => "OK",
            ErrConnectionFailed => "TCP : Connection failed",
            ErrReceive => "TCP : Error receiving Data",
            ErrSend => "TCP : Error sending Data",
            ErrNotConnected => "CLI : Client not connected",
            ErrIsoConnect => "ISO : Connection error",
            ErrIsoInvalidPdu => "ISO : Bad format",
            ErrNegotiatingPdu => "CPU : Error in PDU negotiation",
            ErrInvalidParams => "CLI : invalid param(s) supplied",
            ErrInvalidAnswer => "CLI : Invalid PLC answer",
            ErrAddressOutOfRange => "CPU : Address out of range",
            ErrInvalidTransportSize => "CPU : Invalid Transport size",
            ErrWriteSizeMismatch => "CPU : Data size mismatch",
            ErrItemNotAvailable => "CPU : Item not available",
            ErrAccessDenied => "CPU : Access denied",
            _ => $"CLI : Unknown error (0x{Error:X8})",
        };

        /// <summary>
        /// Counters and timers go as they are; bits go one at a time by bit address; every other
        /// word length is read or written as bytes.
        /// </summary>
        private static bool Normalize(ref int start, ref int amount, ref S7WordLength wordLen, out int size)
        {
            size = wordLen switch
            {
                S7WordLength.Bit or S7WordLength.Byte or S7WordLength.Char => 1,
                S7WordLength.Word or S7WordLength.Int or S7WordLength.Counter or S7WordLength.Timer => 2,
                S7WordLength.DWord or S7WordLength.DInt or S7WordLength.Real => 4,
                _ => 0,
            };
            // A bit access of more than one element gets ErrInvalidParams in this stub, whereas
            // Sharp7 sets the amount of a bit access to 1 and goes on. A word length with no size
            // also gets ErrInvalidParams here, where Sharp7 reports its own invalid-word-length
            // error.
            if (size == 0 || amount < 1 || start < 0 || (wordLen == S7WordLength.Bit && amount != 1))
            {
                return false;
            }

            if (wordLen is not (S7WordLength.Bit or S7WordLength.Counter or S7WordLength.Timer))
            {
                amount *= size;
                size = 1;
                wordLen = S7WordLength.Byte;
            }

            return true;
        }

        /// <summary>An S7ANY item: syntax id, transport size, count, DB, area, bit address.</summary>
        private static byte[] Item(S7Area area, int db, int start, int count, S7WordLength wordLen)
        {
            var address = wordLen is S7WordLength.Bit or S7WordLength.Counter or S7WordLength.Timer ? start : start * 8;
            return
            [
                0x12, 0x0A, 0x10, (byte)wordLen, (byte)(count >> 8), (byte)count,
                (byte)(area == S7Area.DB ? db >> 8 : 0), (byte)(area == S7Area.DB ? db : 0),
                (byte)area, (byte)(address >> 16), (byte)(address >> 8), (byte)address,
            ];
        }

        private static int ItemResult(byte code) => code switch
        {
            0xFF => 0,
            0x03 => ErrAccessDenied,
            0x05 => ErrAddressOutOfRange,
            0x06 => ErrInvalidTransportSize,
            0x07 => ErrWriteSizeMismatch,
            0x0A => ErrItemNotAvailable,
            _ => ErrInvalidAnswer,
        };

        /// <summary>
        /// Sends one S7 job (header, parameters, data) in a COTP data TPDU and returns the answer's
        /// S7 part (from its 0x32 header on); the parameters start at byte 12 of an ack-data answer.
        /// </summary>
        private int Job(byte[] parameters, byte[] data, out byte[] s7)
        {
            var sequence = ++_sequence;
            byte[] tpdu =
            [
                0x02, 0xF0, 0x80,
                0x32, 0x01, 0x00, 0x00, (byte)(sequence >> 8), (byte)sequence,
                (byte)(parameters.Length >> 8), (byte)parameters.Length, (byte)(data.Length >> 8), (byte)data.Length,
                .. parameters, .. data,
            ];
            var result = Exchange(tpdu, out var answer);
            s7 = result == 0 && answer.Length >= 3 ? answer[3..] : [];
            if (result != 0)
            {
                return result;
            }

            if (s7.Length < 12 || s7[0] != 0x32 || s7[1] != 0x03)
            {
                return ErrIsoInvalidPdu;
            }

            // Header error class and code of an ack-data answer.
            if (s7[10] != 0 || s7[11] != 0)
            {
                return ErrInvalidAnswer;
            }

            return 0;
        }

        /// <summary>Writes one TPKT (RFC 1006) with the given COTP TPDU and reads the answering TPKT's TPDU.</summary>
        private int Exchange(byte[] tpdu, out byte[] answer)
        {
            answer = [];
            if (_stream is null || !Connected)
            {
                return ErrNotConnected;
            }

            var length = tpdu.Length + 4;
            try
            {
                _stream.Write([0x03, 0x00, (byte)(length >> 8), (byte)length, .. tpdu]);
            }
            catch (Exception)
            {
                return ErrSend;
            }

            try
            {
                var header = new byte[4];
                _stream.ReadExactly(header);
                var size = (header[2] << 8) | header[3];
                if (header[0] != 0x03 || size < 7)
                {
                    return ErrIsoInvalidPdu;
                }

                answer = new byte[size - 4];
                _stream.ReadExactly(answer);
                return 0;
            }
            catch (Exception)
            {
                return ErrReceive;
            }
        }
    }
}
