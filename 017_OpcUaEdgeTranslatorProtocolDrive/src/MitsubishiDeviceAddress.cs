using MCProtocol.Mitsubishi;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Device notation reduced to what the driver sends on the wire: a device, a point, and a count of
/// bytes — and the reasons those cannot be had.
///
/// The notation is a device code followed by a number, for example <c>D100</c> or <c>M50</c>.
///
/// Each of the two things that can be wrong with an address reports separately.
/// </summary>
internal sealed class MitsubishiDeviceAddress
{
    private readonly PlcDeviceType _deviceType;
    private readonly int _point;
    private readonly bool _hasDevice;
    private readonly string? _deviceRefusal;
    private readonly ushort _byteCount;
    private readonly bool _hasByteCount;
    private readonly string? _byteCountRefusal;

    private MitsubishiDeviceAddress(
        string device,
        PlcDeviceType deviceType,
        int point,
        bool hasDevice,
        string? deviceRefusal,
        ushort byteCount,
        bool hasByteCount,
        string? byteCountRefusal)
    {
        Device = device;
        _deviceType = deviceType;
        _point = point;
        _hasDevice = hasDevice;
        _deviceRefusal = deviceRefusal;
        _byteCount = byteCount;
        _hasByteCount = hasByteCount;
        _byteCountRefusal = byteCountRefusal;
    }

    internal string Device { get; }

    /// <summary>
    /// Reads the notation <c>Device?Length</c>.
    /// </summary>
    internal static MitsubishiDeviceAddress Read(string address)
    {
        // Only the first '?' splits, so "D100?2?3" leaves "2?3" as the length, which then fails to
        // parse. A null address is read as empty and is refused below.
        string[] parts = (address ?? string.Empty).Split('?', 2);
        // With no '?' the whole input becomes Device, and both the device and the length report
        // the same refusal.
        if (parts.Length != 2)
        {
            return new MitsubishiDeviceAddress(parts[0], default, default, false,
                "a MELSEC address is a device code plus a number, for example D100 or M50.",
                default, false,
                "a MELSEC address is a device code plus a number, for example D100 or M50.");
        }

        // The device and the length are parsed independently, so a bad length never hides a good
        // device or the reverse. For example, "D100?20" gives a byte count of 20.
        bool hasDevice = MitsubishiAsset.TryParseDeviceAddress(parts[0], out PlcDeviceType deviceType, out int point);
        // InvariantCulture keeps the parse from depending on the gateway's locale.
        bool hasByteCount = ushort.TryParse(
            parts[1],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out ushort byteCount);

        return new MitsubishiDeviceAddress(
            parts[0], deviceType, point, hasDevice,
            hasDevice ? string.Empty
                : $"'{parts[0]}' is not a MELSEC device address: it is a device code plus a number, "
                + "for example D100 or M50, and X, Y, B, W, SB, SW, DX and DY are numbered in hexadecimal.",
            byteCount, hasByteCount,
            hasByteCount ? string.Empty
                : $"the read length {parts[1]} is not a length this driver can ask for, which is 1 to 65535.");
    }

    /// <summary>
    /// The out values are filled even on refusal, with defaults when the device did not parse. The
    /// refusal is null exactly when this returns true.
    /// </summary>
    internal bool TryReadDevice(out PlcDeviceType deviceType, out int point, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? refusal)
    {
        deviceType = _deviceType;
        point = _point;
        refusal = _hasDevice ? null : _deviceRefusal;
        return _hasDevice;
    }

    internal bool TryReadByteCount(out ushort byteCount, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? refusal)
    {
        byteCount = _byteCount;
        refusal = _hasByteCount ? null : _byteCountRefusal;
        return _hasByteCount;
    }
}
