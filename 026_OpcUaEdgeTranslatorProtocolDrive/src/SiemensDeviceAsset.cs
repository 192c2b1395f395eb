/*
 * Reads and writes single values of an S7 CPU through an ISiemensClient. Each tag's address is
 * parsed into an S7Point that knows its area, DB, start, bit and type, and how to decode and
 * encode that type. The driver calls OpenAsync to reach and connect the CPU. Connect, disconnect,
 * reads and writes then pass through one semaphore, so the client handles one request at a time. A
 * transfer that returns a lost-connection code clears the open flag, so IsConnected turns false
 * and requests are refused until the connection is opened again. The reason a tag gave no value is
 * kept per tag, and the next good read clears it.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Sharp7;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A Siemens S7 CPU read by address over S7comm (Sharp7): each tag names an area, a start byte and an S7 type,
/// e.g. <c>DB1?4</c> as a REAL, <c>M?3</c> with bit 2 as a BOOL, <c>T30</c> a timer.
/// </summary>
internal sealed class SiemensDeviceAsset : IAsyncAsset, IAssetReadDiagnostics
{
    /// <summary>The Sharp7 codes of a connection that is gone, after which the CPU is dialled again.</summary>
    private static readonly HashSet<int> ConnectionLost = [0x0003, 0x0005, 0x0007, 0x0009];

    private readonly ISiemensClient _client;
    private readonly SiemensEndpoint _endpoint;
    /// <summary>
    /// Serializes connect, disconnect, read and write so only one call reaches the client at a
    /// time; every holder releases it in a finally.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds the per-tag reason for a missing value. Bad addresses and failed reads set it, a good
    /// read clears it, and ExplainMissingValue reads it back.
    /// </summary>
    private readonly S7ReadRefusals _refusals = new();
    /// <summary>
    /// Volatile because Transfer clears it on a lost connection while IsConnected reads it. The
    /// flag and the client must both agree for the asset to count as connected.
    /// </summary>
    private volatile bool _open;

    internal SiemensDeviceAsset(ISiemensClient client, SiemensEndpoint endpoint)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
    }

    public bool IsConnected => _open && _client.Connected;

    /// <summary>The connection is opened by the driver before the asset is handed up.</summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Checks that the CPU answers on ISO-on-TCP and connects to its rack and slot; a refusal throws with Sharp7's text.</summary>
    internal async Task OpenAsync(CancellationToken cancellationToken)
    {
        // Reachability is checked before the gate is taken, so a CPU that does not answer fails
        // without blocking other calls.
        var host = _endpoint.DialedHost;
        if (await _client.ReachAsync(host, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            throw new IOException($"The CPU at {host} does not answer on TCP port {SiemensEndpoint.IsoOnTcpPort} (ISO-on-TCP): {refused}.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The blocking connect runs on the thread pool and is not cancelled once started. The
            // gate is therefore held until it finishes, and _open matches the outcome.
            var code = await Task.Run(() => _client.ConnectTo(host, _endpoint.Rack, _endpoint.Slot), CancellationToken.None)
                .ConfigureAwait(false);
            // A nonzero code is the client's error, and its text, trimmed, goes into the message.
            if (code != 0)
            {
                throw new IOException(string.Create(CultureInfo.InvariantCulture,
                    $"The CPU at {host} (rack {_endpoint.Rack}, slot {_endpoint.Slot}) refused the connection: {_client.ErrorText(code).Trim()}."));
            }

            // The flag is set only after a successful connect; a refusal leaves it as it was.
            _open = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // The wait ignores the caller's token, so a disconnect is never abandoned while another
        // request holds the gate.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            _open = false;
            _client.Disconnect();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // The address is parsed through ReadAddressOnce. A parse failure is not thrown but carried
        // in Refusal.
        var point = tag.ReadAddressOnce(address => S7Point.Parse(address, tag.Type, tag.BitMask));
        if (point.Refusal is not null)
        {
            // An unusable address is recorded for the tag and yields no value without calling the
            // CPU.
            _refusals.Hold(tag, point.Refusal);
            return new AssetReading(null);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A closed asset yields no value without calling the CPU, and no refusal is recorded
            // for this case.
            if (!IsConnected)
            {
                return new AssetReading(null);
            }

            byte[] data;
            if (point.Type is "STRING" or "WSTRING")
            {
                // A text's header says how long the text is, so it is read first and the text after it.
                var wide = point.Type == "WSTRING";
                // A STRING header is two bytes (maximum, current length). A WSTRING header is two
                // big-endian 16-bit words with the same meaning.
                var header = new byte[wide ? 4 : 2];
                if (Read(tag, point, point.Start, header) is false)
                {
                    return new AssetReading(null);
                }

                // A STRING at DB1?10 whose header holds 20 and 5 reads 5 more bytes from byte 12.
                // A WSTRING whose current length is 3 reads 6 bytes, starting at its start plus 4.
                var current = wide ? BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) : header[1];
                var body = new byte[current * (wide ? 2 : 1)];
                // An empty text skips the second read.
                if (body.Length > 0 && Read(tag, point, point.Start + header.Length, body) is false)
                {
                    return new AssetReading(null);
                }

                // The header stays in front so Decode finds the length and the text at the offsets
                // it expects.
                data = [.. header, .. body];
            }
            else
            {
                // Fixed types read exactly Size bytes, for example 4 for a REAL.
                data = new byte[point.Size];
                if (Read(tag, point, point.Start, data) is false)
                {
                    return new AssetReading(null);
                }
            }

            // Only a complete read clears the tag's earlier refusal.
            _refusals.Forget(tag);
            return new AssetReading(point.Decode(data));
        }
        finally
        {
            _gate.Release();
        }
    }

    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) => _refusals.Explain(tag);

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        var point = tag.ReadAddressOnce(address => S7Point.Parse(address, tag.Type, tag.BitMask));
        if (point.Refusal is not null)
        {
            // An address that cannot be parsed is refused as not writable, and the CPU is not
            // called.
            return AssetWriteAnswer.Refused(point.Refusal, WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsConnected)
            {
                return AssetWriteAnswer.Refused("the CPU is not connected.", WriteRefusal.For(WriteRefusalReason.NotConnected));
            }

            int? capacity = null;
            if (point.Type is "STRING" or "WSTRING")
            {
                // The declared length sits in the text's header, so it is asked for before the text is written.
                var header = new byte[2];
                // Two bytes are enough for the capacity. A STRING's maximum is byte 0, and a
                // WSTRING's is the first big-endian word, so header bytes 0 and 32 give a capacity
                // of 32.
                var asked = Transfer(point, point.Start, header, write: false);
                if (asked != 0)
                {
                    return Refused(asked, point);
                }

                capacity = point.Type == "WSTRING" ? BinaryPrimitives.ReadUInt16BigEndian(header) : header[0];
            }

            // For types other than texts the capacity stays null, and encoding failures come back
            // as the refusal text and code.
            if (!point.TryEncode(value, capacity, out var data, out var refusal, out var coded))
            {
                return AssetWriteAnswer.Refused(refusal, coded);
            }

            // The whole encoded block is written in one transfer, including the header for texts.
            var code = Transfer(point, point.Start, data, write: true);
            return code == 0 ? AssetWriteAnswer.Delivered : Refused(code, point);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>A CPU read by address takes no commands.</summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer("A Siemens CPU read by address takes no commands.", new List<object?>()));

    private bool Read(AssetTag tag, S7Point point, int start, byte[] buffer)
    {
        // A failed read records the client's error text for the tag, so ExplainMissingValue can
        // give it.
        var code = Transfer(point, start, buffer, write: false);
        if (code == 0)
        {
            return true;
        }

        _refusals.Hold(tag, $"the CPU did not read {point}: {_client.ErrorText(code).Trim()}.");
        return false;
    }

    private AssetWriteAnswer Refused(int code, S7Point point)
    {
        var text = _client.ErrorText(code).Trim();
        return AssetWriteAnswer.Refused($"the CPU did not write {point}: {text}.", WriteRefusal.Code(text));
    }

    /// <summary>One area read or write; a lost connection closes the asset so the device is dialled again.</summary>
    private int Transfer(S7Point point, int start, byte[] buffer, bool write)
    {
        // BOOL transfers address bits: M?3 with bit 2 becomes bit 26, one element of Bit length.
        // Timers and counters move one element numbered by the start. Everything else moves
        // buffer.Length bytes from the start byte.
        var (begin, amount, length) = point.Type switch
        {
            "BOOL" => (start * 8 + point.Bit, 1, S7WordLength.Bit),
            "TIMER" => (start, 1, S7WordLength.Timer),
            "COUNTER" => (start, 1, S7WordLength.Counter),
            _ => (start, buffer.Length, S7WordLength.Byte),
        };
        var code = write
            ? _client.WriteArea(point.Area, point.DbNumber, begin, amount, length, buffer)
            : _client.ReadArea(point.Area, point.DbNumber, begin, amount, length, buffer);
        // The code is still returned, so the caller reports this failure as well as the asset
        // closing.
        if (ConnectionLost.Contains(code))
        {
            _open = false;
        }

        return code;
    }

    /// <summary>One tag's place in the CPU: area, DB, start byte, bit and S7 type; or why the address is unusable.</summary>
    private sealed record S7Point(S7Area Area, int DbNumber, int Start, int Bit, string Type, string? Refusal)
    {
        /// <summary>
        /// Parses <c>DB1?4</c>, <c>M?3</c>, <c>PE?0</c>, <c>PA?0</c>, <c>T30</c> or <c>C3</c>; the type is an S7 type
        /// (INT, REAL, WSTRING, ...) or the station type it is held as, and a BOOL's bit is the tag's bit mask.
        /// </summary>
        public static S7Point Parse(string address, string? type, string? bit)
        {
            // Upper-casing lets "db1?4" and "m?3" parse the same as their capitals.
            var text = (address ?? string.Empty).Trim().ToUpperInvariant();
            S7Area area;
            var db = 0;
            string start;
            // Timers and counters put their number right after the letter, and the tag's own type
            // is replaced, so "C3" is counter 3 of type COUNTER.
            if (text.StartsWith('T') || text.StartsWith('C'))
            {
                area = text[0] == 'T' ? S7Area.TM : S7Area.CT;
                start = text[1..];
                type = text[0] == 'T' ? "TIMER" : "COUNTER";
            }
            else
            {
                // Every other area needs a '?' between the area and the start byte.
                var mark = text.IndexOf('?', StringComparison.Ordinal);
                if (mark < 0)
                {
                    return Unusable(address, "it names no start byte after a '?'");
                }

                var token = text[..mark];
                start = text[(mark + 1)..];
                if (token.StartsWith("DB", StringComparison.Ordinal))
                {
                    area = S7Area.DB;
                    // NumberStyles.None accepts digits only, so "DB", "DB-1" and "DB0" are
                    // refused.
                    if (!int.TryParse(token[2..], NumberStyles.None, CultureInfo.InvariantCulture, out db) || db < 1)
                    {
                        return Unusable(address, "its data block number is not a number from 1");
                    }
                }
                else
                {
                    switch (token)
                    {
                        case "M": area = S7Area.MK; break;
                        case "PE": area = S7Area.PE; break;
                        case "PA": area = S7Area.PA; break;
                        default: return Unusable(address, $"'{token}' is not an area (DB<n>, M, PE, PA, T, C)");
                    }
                }
            }

            // Digits only here too, so a sign, spaces or a decimal point make the start unusable.
            if (!int.TryParse(start, NumberStyles.None, CultureInfo.InvariantCulture, out var first))
            {
                return Unusable(address, "its start is not a whole number");
            }

            var native = NativeType(type);
            if (native is null)
            {
                return Unusable(address, $"the type '{type}' is not one the driver reads");
            }

            var position = 0;
            // The bit is checked only for BOOL. A blank bit means bit 0, and "8" or "-1" is
            // refused.
            if (native == "BOOL" && !string.IsNullOrWhiteSpace(bit)
                && (!int.TryParse(bit, NumberStyles.None, CultureInfo.InvariantCulture, out position) || position > 7))
            {
                return Unusable(address, "its bit is not 0 to 7");
            }

            return new S7Point(area, db, first, position, native, null);
        }

        /// <summary>The bytes the type takes; texts are sized from their header.</summary>
        public int Size => Type switch
        {
            "BOOL" or "SINT" or "USINT" => 1,
            "INT" or "UINT" or "TIMER" or "COUNTER" => 2,
            "DINT" or "UDINT" or "REAL" => 4,
            "LINT" or "ULINT" or "LREAL" => 8,
            "DTL" => 12,
            _ => 0,
        };

        /// <summary>
        /// Numbers are big-endian as the CPU sends them. A one-bit BOOL read arrives as a single
        /// byte, and any nonzero byte is true.
        /// </summary>
        public object? Decode(byte[] data) => Type switch
        {
            "BOOL" => data[0] != 0,
            "SINT" => (sbyte)data[0],
            "USINT" => data[0],
            "INT" => BinaryPrimitives.ReadInt16BigEndian(data),
            "UINT" or "TIMER" or "COUNTER" => BinaryPrimitives.ReadUInt16BigEndian(data),
            "DINT" => BinaryPrimitives.ReadInt32BigEndian(data),
            "UDINT" => BinaryPrimitives.ReadUInt32BigEndian(data),
            "LINT" => BinaryPrimitives.ReadInt64BigEndian(data),
            "ULINT" => BinaryPrimitives.ReadUInt64BigEndian(data),
            "REAL" => BinaryPrimitives.ReadSingleBigEndian(data),
            "LREAL" => BinaryPrimitives.ReadDoubleBigEndian(data),
            "STRING" => S7StringText.Decode(data.AsSpan(2, Math.Min(data[1], data.Length - 2))),
            "WSTRING" => Encoding.BigEndianUnicode.GetString(data, 4, data.Length - 4),
            "DTL" => Dtl(data),
            _ => null,
        };

        /// <summary>The bytes a value is written as, or why it is refused.</summary>
        public bool TryEncode(object value, int? capacity, out byte[] data, out string? refusal, out WriteRefusal? coded)
        {
            data = [];
            refusal = null;
            coded = null;
            try
            {
                switch (Type)
                {
                    case "STRING":
                    {
                        // A STRING is checked against its code page first, then by encoded length
                        // against the capacity read from the CPU.
                        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                        if (S7StringText.FirstOutsideCodePage(text) is { } hit)
                        {
                            refusal = $"a String holds Windows-1252 characters only, and {S7StringText.Name(hit)} is not one of them.";
                            coded = WriteRefusal.For(WriteRefusalReason.TextNeedsWString);
                            return false;
                        }

                        var bytes = S7StringText.Encode(text);
                        if (bytes.Length > capacity)
                        {
                            refusal = string.Create(CultureInfo.InvariantCulture, $"the text takes {bytes.Length} bytes, and {this} holds {capacity}.");
                            coded = WriteRefusal.For(WriteRefusalReason.TextTooManyBytes, capacity!.Value);
                            return false;
                        }

                        // With a capacity of 10, "abc" is written as [10, 3, a, b, c]: the
                        // declared maximum goes back unchanged with the new current length.
                        data = [(byte)capacity!.Value, (byte)bytes.Length, .. bytes];
                        return true;
                    }
                    case "WSTRING":
                    {
                        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                        // The length is counted in UTF-16 code units; the coded refusal states the
                        // limit in bytes, two per unit.
                        if (text.Length > capacity)
                        {
                            refusal = string.Create(CultureInfo.InvariantCulture, $"the text takes {text.Length} characters, and {this} holds {capacity}.");
                            coded = WriteRefusal.For(WriteRefusalReason.TextTooManyBytes, capacity!.Value * 2);
                            return false;
                        }

                        // The block is four header bytes (maximum, then current length, both
                        // big-endian) followed by two bytes per unit.
                        data = new byte[4 + text.Length * 2];
                        BinaryPrimitives.WriteUInt16BigEndian(data, (ushort)capacity!.Value);
                        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)text.Length);
                        Encoding.BigEndianUnicode.GetBytes(text, data.AsSpan(4));
                        return true;
                    }
                    case "DTL":
                    {
                        // A DateTimeOffset is converted to UTC; any other value is taken as it
                        // converts, and its kind is not changed.
                        var when = value is DateTimeOffset offset ? offset.UtcDateTime : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                        data = new byte[12];
                        BinaryPrimitives.WriteUInt16BigEndian(data, (ushort)when.Year);
                        data[2] = (byte)when.Month;
                        data[3] = (byte)when.Day;
                        // The weekday byte counts Sunday as 1, because DayOfWeek counts Sunday as
                        // 0.
                        data[4] = (byte)((int)when.DayOfWeek + 1);
                        data[5] = (byte)when.Hour;
                        data[6] = (byte)when.Minute;
                        data[7] = (byte)when.Second;
                        // The last four bytes hold nanoseconds within the second. A fraction of
                        // 0.25 s is 2,500,000 ticks, which is written as 250,000,000.
                        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), (uint)(when.Ticks % TimeSpan.TicksPerSecond * 100));
                        return true;
                    }
                    case "BOOL":
                        // A BOOL takes a bool, a string that parses as one, or any number, where
                        // nonzero means true.
                        data = [value switch
                        {
                            bool flag => (byte)(flag ? 1 : 0),
                            string text when bool.TryParse(text, out var parsed) => (byte)(parsed ? 1 : 0),
                            _ => (byte)(Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0),
                        }];
                        return true;
                }

                // The remaining types fill exactly Size bytes; a type with no case here leaves
                // them zero.
                data = new byte[Size];
                switch (Type)
                {
                    case "SINT": data[0] = (byte)Convert.ToSByte(value, CultureInfo.InvariantCulture); break;
                    case "USINT": data[0] = Convert.ToByte(value, CultureInfo.InvariantCulture); break;
                    case "INT": BinaryPrimitives.WriteInt16BigEndian(data, Convert.ToInt16(value, CultureInfo.InvariantCulture)); break;
                    case "UINT" or "TIMER" or "COUNTER": BinaryPrimitives.WriteUInt16BigEndian(data, Convert.ToUInt16(value, CultureInfo.InvariantCulture)); break;
                    case "DINT": BinaryPrimitives.WriteInt32BigEndian(data, Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                    case "UDINT": BinaryPrimitives.WriteUInt32BigEndian(data, Convert.ToUInt32(value, CultureInfo.InvariantCulture)); break;
                    case "LINT": BinaryPrimitives.WriteInt64BigEndian(data, Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                    case "ULINT": BinaryPrimitives.WriteUInt64BigEndian(data, Convert.ToUInt64(value, CultureInfo.InvariantCulture)); break;
                    case "REAL": BinaryPrimitives.WriteSingleBigEndian(data, Convert.ToSingle(value, CultureInfo.InvariantCulture)); break;
                    case "LREAL": BinaryPrimitives.WriteDoubleBigEndian(data, Convert.ToDouble(value, CultureInfo.InvariantCulture)); break;
                }

                return true;
            }
            catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
            {
                // A conversion that does not fit is coded as out of range and any other failure as
                // not accepted. 40000 for an INT overflows, and "abc" for an INT is a format
                // error.
                refusal = $"'{value}' is not a value {this} holds ({exception.Message})";
                coded = WriteRefusal.For(exception is OverflowException ? WriteRefusalReason.ValueOutOfRange : WriteRefusalReason.ValueNotAccepted);
                return false;
            }
        }

        /// <summary>
        /// This text names the point in refusal and error messages.
        /// </summary>
        public override string ToString() => Area switch
        {
            S7Area.DB => string.Create(CultureInfo.InvariantCulture, $"the {Type} at DB{DbNumber}, byte {Start}"),
            S7Area.TM => string.Create(CultureInfo.InvariantCulture, $"timer {Start}"),
            S7Area.CT => string.Create(CultureInfo.InvariantCulture, $"counter {Start}"),
            _ => string.Create(CultureInfo.InvariantCulture, $"the {Type} at {Area}, byte {Start}"),
        };

        /// <summary>
        /// An unusable point has an empty Type; callers check Refusal before using any other field.
        /// </summary>
        private static S7Point Unusable(string address, string why) =>
            new(S7Area.DB, 0, 0, 0, string.Empty, $"'{address}' is not an S7 address: {why}.");

        /// <summary>The S7 type a tag's type names: an S7 type as it is, a station type by the type it is held in.</summary>
        private static string? NativeType(string? type)
        {
            var name = (type ?? string.Empty).Trim();
            // S7 type names are accepted in any case and returned upper-cased, so "real" becomes
            // REAL.
            if (name.ToUpperInvariant() is "BOOL" or "SINT" or "USINT" or "INT" or "UINT" or "DINT" or "UDINT" or "LINT"
                or "ULINT" or "REAL" or "LREAL" or "STRING" or "WSTRING" or "DTL" or "TIMER" or "COUNTER")
            {
                return name.ToUpperInvariant();
            }

            // IsDefined rejects numeric strings such as "5", which Enum.TryParse would otherwise
            // accept as a value.
            if (Enum.TryParse<OpcUaDataType>(name, ignoreCase: true, out var station) && Enum.IsDefined(station))
            {
                return NativeTypeMaps.S7Type(station);
            }

            // The names an xsd type is read as.
            return name switch
            {
                "Short" => "INT",
                "Integer" => "DINT",
                "Long" => "LINT",
                "UnsignedLong" => "ULINT",
                _ => null,
            };
        }

        private static DateTime? Dtl(byte[] data)
        {
            try
            {
                // The weekday byte is not read back. The nanoseconds are divided by 100 to give
                // ticks, and an invalid field such as month 13 yields null instead of throwing.
                return new DateTime(BinaryPrimitives.ReadUInt16BigEndian(data), data[2], data[3], data[5], data[6], data[7])
                    .AddTicks(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8)) / 100);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
