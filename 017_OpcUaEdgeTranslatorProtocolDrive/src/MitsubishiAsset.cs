/*
 * Reads and writes a MELSEC station's devices over the MC protocol for the edge runtime, through
 * an IMitsubishiClient made by the factory. ConnectAsync builds and opens the client, and keeps it
 * only once the station answered status 0. Until then, ReadAsync and WriteAsync fail with
 * InvalidOperationException. Each tag's address is parsed into a device, a point and a byte count:
 * bit devices go through single-bit calls, other devices through word blocks whose bytes Decode
 * and Encode turn into the tag's OPC UA type. Refused addresses and nonzero end codes go into one
 * log, which ExplainMissingValue reports from.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using MCProtocol.Mitsubishi;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One MELSEC station over the MC protocol: a tag's address names a device and the bytes to read
/// from it (<c>D100?4</c>); a bit device reads and writes one bit, a word device the words those
/// bytes cover, low byte first.
/// </summary>
internal sealed class MitsubishiAsset : IAsyncAsset, IAssetReadDiagnostics
{
    /// <summary>
    /// Given to every McProtocolClient the default constructor makes.
    /// </summary>
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    // Longest codes first, so SB is not read as S followed by a hexadecimal B.
    private static readonly (string Code, PlcDeviceType Type)[] DeviceCodes = Enum.GetValues<PlcDeviceType>()
        .Select(type => (type.ToString(), type))
        .OrderByDescending(entry => entry.Item1.Length)
        .ToArray();

    private readonly Func<string, int, IMitsubishiClient> _clientFactory;
    /// <summary>
    /// Shared by reads and writes, so ExplainMissingValue can report why a tag's last read gave no
    /// value.
    /// </summary>
    private readonly RefusedTagAddressLog _refused = new("Mitsubishi MC");
    /// <summary>
    /// Null while disconnected; set only after a successful open.
    /// </summary>
    private IMitsubishiClient? _client;

    internal MitsubishiAsset()
        : this((host, port) => new McProtocolClient(host, port, DefaultTimeout))
    {
    }

    internal MitsubishiAsset(Func<string, int, IMitsubishiClient> clientFactory)
    {
        _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
    }

    public bool IsConnected => _client is not null;

    /// <summary>
    /// Connects to the station an address names (<c>mcp://host:port</c>); a positive port beside
    /// it wins over the address's own.
    /// </summary>
    public async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
    {
        // A relative address, or one without a host, is refused before any connection is dropped.
        if (!Uri.TryCreate(ipAddress, UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0)
        {
            throw new ArgumentException($"'{ipAddress}' is not a MELSEC station address such as mcp://192.168.3.39:5007.", nameof(ipAddress));
        }

        // Any open client is closed first, so a failed reconnect leaves the asset disconnected.
        await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        IMitsubishiClient client = _clientFactory(uri.IdnHost, port > 0 ? port : uri.Port > 0 ? uri.Port : 5007);
        try
        {
            // A nonzero open status becomes an IOException naming the end code.
            int status = await client.OpenAsync(cancellationToken).ConfigureAwait(false);
            if (status != 0)
            {
                throw new IOException($"The MELSEC station at {uri.Authority} refused the connection ({Describe(status)}).");
            }
        }
        catch
        {
            // On any failure, cancellation included, the new client is disposed and _client stays
            // null.
            client.Dispose();
            throw;
        }

        _client = client;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Exchange takes the client out in one step, so two disconnects cannot close the same
        // client twice.
        IMitsubishiClient? client = Interlocked.Exchange(ref _client, null);
        client?.Close();
        client?.Dispose();
        return Task.CompletedTask;
    }

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        cancellationToken.ThrowIfCancellationRequested();
        MitsubishiDeviceAddress address = tag.ReadAddressOnce(MitsubishiDeviceAddress.Read);
        // An address without a device and point is logged as refused and reads as no value, with
        // no traffic to the station.
        if (!address.TryReadDevice(out PlcDeviceType device, out int point, out string? refusal))
        {
            _refused.RefuseRead(tag, refusal);
            return new AssetReading(null);
        }

        IMitsubishiClient client = Client;
        // A bit device reads one bit, and any byte count in the address is ignored.
        if (MitsubishiBitDevices.Contains(device))
        {
            (bool bit, int bitStatus) = await client.ReadBitAsync(device, point).ConfigureAwait(false);
            return bitStatus == 0 ? new AssetReading(bit) : Refused(tag, bitStatus);
        }

        // A byte count of 0 is refused here; in that case the parser gives no reason, so the
        // default text fills in.
        if (!address.TryReadByteCount(out ushort byteCount, out refusal) || byteCount == 0)
        {
            _refused.RefuseRead(tag, refusal ?? "the read length 0 is not a length this driver can ask for, which is 1 to 65535.");
            return new AssetReading(null);
        }

        (byte[] values, int status) = await client.ReadDeviceBlockAsync(device, point, (byteCount + 1) / 2).ConfigureAwait(false);
        // The block asks for (byteCount + 1) / 2 words, so an odd count reads one spare byte: 3
        // bytes ask for 2 words, 4 bytes come back and Decode sees the first 3.
        if (status != 0)
        {
            return Refused(tag, status);
        }

        return new AssetReading(Decode(tag.Type, values.AsSpan(0, byteCount)));
    }

    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) => _refused.Explain(tag);

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(value);
        cancellationToken.ThrowIfCancellationRequested();
        MitsubishiDeviceAddress address = tag.ReadAddressOnce(MitsubishiDeviceAddress.Read);
        if (!address.TryReadDevice(out PlcDeviceType device, out int point, out string? refusal))
        {
            // An unparsable address is refused as not writable, again without contacting the
            // station.
            return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, refusal), WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
        }

        IMitsubishiClient client = Client;
        int status;
        if (MitsubishiBitDevices.Contains(device))
        {
            // The value goes through Convert.ToBoolean, so 0 and 1 as well as true and false are
            // accepted.
            status = await client.WriteBitAsync(device, point, Convert.ToBoolean(value, CultureInfo.InvariantCulture)).ConfigureAwait(false);
        }
        else
        {
            if (!address.TryReadByteCount(out ushort byteCount, out refusal) || byteCount == 0)
            {
                return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, refusal ?? "the length 0 covers no word."),
                    WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
            }

            byte[]? bytes = Encode(tag.Type, value, byteCount);
            // Null covers text longer than the byte count and numeric types wider than it, and
            // both are reported with the TextTooManyBytes reason.
            if (bytes is null)
            {
                return AssetWriteAnswer.Refused(
                    _refused.RefuseWrite(tag, $"{value} does not fit the {byteCount} bytes of a {tag.Type} at {address.Device}."),
                    WriteRefusal.For(WriteRefusalReason.TextTooManyBytes));
            }

            // Encode always returns an even length, so the word count is exact: a byte count of 3
            // gives 4 bytes, which is 2 words.
            status = await client.WriteDeviceBlockAsync(device, point, bytes.Length / 2, bytes).ConfigureAwait(false);
        }

        if (status == 0)
        {
            return AssetWriteAnswer.Delivered;
        }

        // Every other nonzero status becomes a refusal carrying the end code as four hexadecimal
        // digits.
        string cause = status == MitsubishiEndCodes.WriteInRunRefused
            ? "the station refuses writes while it is in RUN (end code 0055); allow online change in its parameters, or stop it."
            : $"the station answered {Describe(status)}.";
        return AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, cause),
            WriteRefusal.Code(status.ToString("X4", CultureInfo.InvariantCulture)));
    }

    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer(string.Empty, new List<object?>()));

    /// <summary>
    /// A device code and a point number: decimal, but hexadecimal for X, Y, B, W, SB, SW, DX and DY.
    /// </summary>
    internal static bool TryParseDeviceAddress(string text, out PlcDeviceType deviceType, out int point)
    {
        deviceType = default;
        point = 0;
        // Case and surrounding space do not matter: " x1f " parses as X with point 31.
        string address = (text ?? string.Empty).Trim().ToUpperInvariant();
        foreach ((string code, PlcDeviceType type) in DeviceCodes)
        {
            // A device code with nothing after it names no point, so it is skipped.
            if (!address.StartsWith(code, StringComparison.Ordinal) || address.Length == code.Length)
            {
                continue;
            }

            // NumberStyles.None rejects signs and spaces, and the hex style takes digits without a
            // 0x prefix.
            NumberStyles style = IsHexadecimal(type) ? NumberStyles.AllowHexSpecifier : NumberStyles.None;
            // If the digits after a longer code do not parse, shorter codes are still tried.
            // "SB10" matches SB first and, being hexadecimal, gives point 16.
            if (int.TryParse(address.AsSpan(code.Length), style, CultureInfo.InvariantCulture, out int number) && number <= 0xFFFFFF)
            {
                deviceType = type;
                point = number;
                return true;
            }
        }

        return false;
    }

    private static bool IsHexadecimal(PlcDeviceType type) => type is PlcDeviceType.X or PlcDeviceType.Y or PlcDeviceType.B
        or PlcDeviceType.W or PlcDeviceType.SB or PlcDeviceType.SW or PlcDeviceType.DX or PlcDeviceType.DY;

    private IMitsubishiClient Client => _client ?? throw new InvalidOperationException("The Mitsubishi MC asset is not connected.");

    private AssetReading Refused(AssetTag tag, int status)
    {
        // Only an answer that is not 3E binary aborts the read with an IOException; any other end
        // code is logged and reads as no value.
        if (status == MitsubishiEndCodes.NotBinaryAnswer)
        {
            throw new IOException("The MELSEC station's answer is not a 3E binary MC protocol answer.");
        }

        _refused.RefuseRead(tag, $"the station answered {Describe(status)}.");
        return new AssetReading(null);
    }

    private static string Describe(int status) => status == MitsubishiEndCodes.NotBinaryAnswer
        ? "with no 3E binary answer"
        : "end code " + status.ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any nonzero byte reads as true, and text is ASCII with trailing NULs trimmed. A type wider
    /// than the bytes read, such as Int32 from 2 bytes, falls to the last arm and throws.
    /// </summary>
    private static object? Decode(string type, ReadOnlySpan<byte> bytes) => OpcUaTypeOf(type) switch
    {
        OpcUaDataType.Boolean => bytes.IndexOfAnyExcept((byte)0) >= 0,
        OpcUaDataType.Int16 when bytes.Length >= 2 => BinaryPrimitives.ReadInt16LittleEndian(bytes),
        OpcUaDataType.UInt16 when bytes.Length >= 2 => BinaryPrimitives.ReadUInt16LittleEndian(bytes),
        OpcUaDataType.Int32 when bytes.Length >= 4 => BinaryPrimitives.ReadInt32LittleEndian(bytes),
        OpcUaDataType.UInt32 when bytes.Length >= 4 => BinaryPrimitives.ReadUInt32LittleEndian(bytes),
        OpcUaDataType.Float when bytes.Length >= 4 => BinaryPrimitives.ReadSingleLittleEndian(bytes),
        OpcUaDataType.Double when bytes.Length >= 8 => BinaryPrimitives.ReadDoubleLittleEndian(bytes),
        OpcUaDataType.String => Encoding.ASCII.GetString(bytes).TrimEnd('\0'),
        var other => throw new NotSupportedException($"{bytes.Length} bytes do not hold a {other}."),
    };

    /// <summary>The value in the byte count's words, low byte first; null when it does not fit them.</summary>
    private static byte[]? Encode(string type, object value, int byteCount)
    {
        IFormatProvider culture = CultureInfo.InvariantCulture;
        // The buffer is rounded up to whole words and starts zero-filled, so unused bytes are
        // written as 0.
        var bytes = new byte[(byteCount + 1) / 2 * 2];
        Span<byte> span = bytes;
        switch (OpcUaTypeOf(type))
        {
            // A Boolean sets only the low byte of the first word.
            case OpcUaDataType.Boolean: span[0] = Convert.ToBoolean(value, culture) ? (byte)1 : (byte)0; break;
            case OpcUaDataType.Int16 when bytes.Length >= 2: BinaryPrimitives.WriteInt16LittleEndian(span, Convert.ToInt16(value, culture)); break;
            case OpcUaDataType.UInt16 when bytes.Length >= 2: BinaryPrimitives.WriteUInt16LittleEndian(span, Convert.ToUInt16(value, culture)); break;
            case OpcUaDataType.Int32 when bytes.Length >= 4: BinaryPrimitives.WriteInt32LittleEndian(span, Convert.ToInt32(value, culture)); break;
            case OpcUaDataType.UInt32 when bytes.Length >= 4: BinaryPrimitives.WriteUInt32LittleEndian(span, Convert.ToUInt32(value, culture)); break;
            case OpcUaDataType.Float when bytes.Length >= 4: BinaryPrimitives.WriteSingleLittleEndian(span, Convert.ToSingle(value, culture)); break;
            case OpcUaDataType.Double when bytes.Length >= 8: BinaryPrimitives.WriteDoubleLittleEndian(span, Convert.ToDouble(value, culture)); break;
            case OpcUaDataType.String:
                byte[] text = Encoding.ASCII.GetBytes(Convert.ToString(value, culture) ?? string.Empty);
                // Text may fill the byte count but not the padding byte. Shorter text is followed
                // by zeros, which Decode trims again.
                if (text.Length > byteCount)
                {
                    return null;
                }
                text.CopyTo(span);
                break;
            // Reached by types this switch does not handle, and by numeric types wider than the
            // buffer.
            default: return null;
        }

        return bytes;
    }

    /// <summary>
    /// An empty or unknown type name is treated as Int16, so such a tag reads and writes one word.
    /// </summary>
    private static OpcUaDataType OpcUaTypeOf(string type) =>
        Enum.TryParse(type, ignoreCase: true, out OpcUaDataType parsed) ? parsed : OpcUaDataType.Int16;
}
