using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
///     Serial Modbus RTU connection endpoint: processId://lineId/serialPort/baudRate/serialFormat/responseTimeoutMs/unitId/minimumTransactionIntervalMs.
///     A modbus+rtu endpoint identifies a shared RS-485 <see cref="SerialLine" />: the stable line id, the physical
///     line facts (port, baud, format, timeout) owned by that line, plus the unit (station) on that bus.
///     The transmission mode trails the interval: RTU by default (nothing appended), ASCII as a final token.
/// </summary>
public sealed class ModbusRtuEndpoint
{
    public const string Scheme = "modbus+rtu";
    public const int MinimumUnitId = 1;
    /// <summary>
    /// The Modbus serial standard reserves address 0 for broadcast and 248 to 255, so a station is
    /// 1 to 247.
    /// </summary>
    public const int MaximumUnitId = 247;

    /// <summary>The final token that appoints the ASCII transmission mode.</summary>
    public const string AsciiModeToken = "ascii";

    /// <summary>The token that names the default RTU transmission mode — it is never written out.</summary>
    public const string RtuModeToken = "rtu";

    private ModbusRtuEndpoint(
        Guid lineId,
        string serialPort,
        int baudRate,
        SerialLineFormat serialFormat,
        int responseTimeoutMs,
        byte unitId,
        int minimumTransactionIntervalMs,
        ModbusSerialMode mode)
    {
        LineId = lineId;
        SerialPort = serialPort;
        BaudRate = baudRate;
        SerialFormat = serialFormat;
        ResponseTimeoutMs = responseTimeoutMs;
        UnitId = unitId;
        MinimumTransactionIntervalMs = minimumTransactionIntervalMs;
        Mode = mode;
    }

    public Guid LineId { get; }
    public string SerialPort { get; }
    public int BaudRate { get; }
    public SerialLineFormat SerialFormat { get; }
    public int ResponseTimeoutMs { get; }
    public byte UnitId { get; }
    public int MinimumTransactionIntervalMs { get; }

    /// <summary>The RTU or ASCII transmission mode of the serial Modbus dialect; RTU is the default.</summary>
    public ModbusSerialMode Mode { get; }

    /// <param name="lineId">The stable id of the shared serial-line instance.</param>
    /// <param name="serialPort">Windows COM-port name such as COM3.</param>
    /// <param name="baudRate">Serial baud rate.</param>
    /// <param name="serialFormat">8-N-1 or 8-E-1 framing.</param>
    /// <param name="responseTimeoutMs">100..60000.</param>
    /// <param name="unitId">Modbus station/unit identifier 1..247.</param>
    /// <param name="minimumTransactionIntervalMs">Retained port-level serial transaction interval.</param>
    public static ModbusRtuEndpoint Create(
        Guid lineId,
        string serialPort,
        int baudRate,
        SerialLineFormat serialFormat,
        int responseTimeoutMs,
        byte unitId,
        int minimumTransactionIntervalMs,
        ModbusSerialMode mode = ModbusSerialMode.Rtu)
    {
        if (lineId == Guid.Empty)
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.SerialLineIdRequired));

        // A null port becomes empty and is refused. Surrounding spaces are trimmed, so " COM3 " is
        // stored as COM3.
        var port = serialPort?.Trim() ?? string.Empty;
        if (port.Length == 0)
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.SerialPortRequired));
        // These characters would break the slash-separated text ToString writes, and Parse could
        // not read such a name back.
        if (port.IndexOfAny(['/', '?', '#']) >= 0)
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.SerialPortNameNotRepresentable));

        if (baudRate <= 0)
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.BaudRateNotPositive));
        // Both bounds are inclusive and are carried in the refusal for its message.
        if (responseTimeoutMs is < 100 or > 60000)
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.ResponseTimeoutOutOfRange, [100, 60000]));
        // The value is a byte, so the only values refused here are 0 and 248 to 255.
        if (unitId is < MinimumUnitId or > MaximumUnitId)
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.UnitIdOutOfRange, [MinimumUnitId, MaximumUnitId]));
        SerialLine.ValidateMinimumTransactionIntervalMs(minimumTransactionIntervalMs);
        _ = serialFormat.Code;
        SerialLine.ValidateModeAndFormat(mode, serialFormat);

        return new ModbusRtuEndpoint(
            lineId, port, baudRate, serialFormat, responseTimeoutMs, unitId, minimumTransactionIntervalMs, mode);
    }

    public static ModbusRtuEndpoint Parse(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        const string prefix = Scheme + "://";
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Expected a modbus+rtu endpoint.");

        var body = text[prefix.Length..];
        var parts = body.Split('/');
        // Seven segments for RTU, eight when a mode token trails. A trailing slash yields a blank
        // segment and is refused, so the example has 7 segments and reads as RTU.
        if (parts.Length is not (7 or 8) || parts.Any(string.IsNullOrWhiteSpace))
            throw new FormatException(
                $"Expected Modbus RTU endpoint in the format modbus+rtu://lineId/serialPort/baudRate/serialFormat/responseTimeoutMs/unitId/minimumTransactionIntervalMs[/{AsciiModeToken}], e.g. modbus+rtu://de305d5475b4431badb2eb6b9e546014/COM3/9600/8E1/1000/1/0.");

        // "N" demands 32 hex digits without hyphens, the same form ToString writes, and an empty
        // Guid is refused here as in Create.
        if (!Guid.TryParseExact(parts[0], "N", out var lineId) || lineId == Guid.Empty)
            throw new FormatException($"'{parts[0]}' is not a valid stable line id.");
        // NumberStyles.None allows digits only. "+9600", " 9600" and "9,600" all fail, because
        // individual segments are not trimmed.
        if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var baud) || baud <= 0)
            throw new FormatException($"'{parts[2]}' is not a valid baud rate.");
        SerialLineFormat serialFormat;
        try
        {
            serialFormat = SerialLineFormat.Parse(parts[3]);
        }
        catch (ArgumentException ex)
        {
            // This keeps a single exception type for callers of Parse and retains the original as
            // the inner exception.
            throw new FormatException(ex.Message, ex);
        }
        // Only the number format is checked here; the 100 to 60000 range is enforced by Create.
        if (!int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var timeout))
            throw new FormatException($"'{parts[4]}' is not a valid response timeout.");
        // Values above 255 fail to parse here. Values 248 to 255 parse and are then refused by
        // Create.
        if (!byte.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out var unitId))
            throw new FormatException($"'{parts[5]}' is not a valid unit id.");
        if (!int.TryParse(parts[6], NumberStyles.None, CultureInfo.InvariantCulture, out var minimumInterval))
            throw new FormatException($"'{parts[6]}' is not a valid minimum transaction interval.");

        var mode = ModbusSerialMode.Rtu;
        // An explicit "rtu" token is accepted, but ToString never writes it, so a parse and
        // rewrite drops that segment.
        if (parts.Length == 8 && !TryParseModeToken(parts[7], out mode))
            throw new FormatException(
                $"'{parts[7]}' is not a Modbus serial transmission mode; expected '{RtuModeToken}' or '{AsciiModeToken}'.");

        try
        {
            // The port segment is passed untrimmed, and Create trims and checks it.
            return Create(lineId, parts[1], baud, serialFormat, timeout, unitId, minimumInterval, mode);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException raised while building the endpoint surfaces as FormatException
            // with the same message.
            throw new FormatException(ex.Message, ex);
        }
    }

    /// <summary>
    ///     Resolves the token that names the transmission mode: 'rtu' or 'ascii', ordinal and case-insensitive.
    ///     Any other token yields RTU and false; it never throws.
    /// </summary>
    public static bool TryParseModeToken(string? text, out ModbusSerialMode mode)
    {
        // Null and blank text become empty, match neither token and return false.
        var token = text?.Trim() ?? string.Empty;
        if (string.Equals(token, RtuModeToken, StringComparison.OrdinalIgnoreCase))
        {
            mode = ModbusSerialMode.Rtu;
            return true;
        }

        if (string.Equals(token, AsciiModeToken, StringComparison.OrdinalIgnoreCase))
        {
            mode = ModbusSerialMode.Ascii;
            return true;
        }

        // The out value is RTU even on failure, so a caller that ignores the result gets the
        // default mode.
        mode = ModbusSerialMode.Rtu;
        return false;
    }

    /// <summary>
    ///     The transmission mode is the last segment and only then: ASCII appends its one token, RTU appends nothing.
    /// </summary>
    public override string ToString()
    {
        // Numbers use the invariant culture so the text does not depend on the machine's locale,
        // and Parse reads it back with digits only.
        var frame = $"{Scheme}://{LineId:N}/{SerialPort}/{BaudRate.ToString(CultureInfo.InvariantCulture)}/{SerialFormat}/{ResponseTimeoutMs.ToString(CultureInfo.InvariantCulture)}/{UnitId.ToString(CultureInfo.InvariantCulture)}/{MinimumTransactionIntervalMs.ToString(CultureInfo.InvariantCulture)}";
        return Mode == ModbusSerialMode.Ascii ? $"{frame}/{AsciiModeToken}" : frame;
    }
}
