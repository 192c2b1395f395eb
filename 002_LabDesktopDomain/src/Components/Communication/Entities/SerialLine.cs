using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// A PLC connection on a serial port — an entity of its own, selected by a
/// device and shared by any number of them on the same port. Owns the
/// serial line (port, baud, format, mode), its timing settings and the
/// device list for loading.
/// </summary>
public sealed class SerialLine
{
    public const int DefaultBaudRate = 9600;
    public const int DefaultResponseTimeoutMs = 1000;
    public const int MinimumResponseTimeoutMs = 100;
    public const int MaximumResponseTimeoutMs = 60_000;
    public const int DefaultMinimumTransactionIntervalMs = 0;
    public const int MinimumAllowedTransactionIntervalMs = 0;
    public const int MaximumAllowedTransactionIntervalMs = 1_000;
    private static readonly TimeSpan HighSpeedAutomaticInterFrameSilence = TimeSpan.FromTicks(17_500);

    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }
    public DriverKind DriverKind { get; set; } = DriverKind.ModbusRtu;
    public string SerialPort { get; set; } = "COM1";
    public int BaudRate { get; set; } = DefaultBaudRate;
    public SerialLineFormat SerialFormat { get; set; } = SerialLineFormat.Default;

    /// <summary>
    /// Modbus transmission mode: Modbus RTU (default) or Modbus ASCII
    /// (AD-046). Modbus-only; ignored by Omron serial lines. The format
    /// must be one the mode offers (<see cref="ValidateModeAndFormat"/>).
    /// </summary>
    public ModbusSerialMode Mode { get; set; }
    public int ResponseTimeoutMs { get; set; } = DefaultResponseTimeoutMs;

    /// <summary>
    /// Minimum gap between serial transactions.
    /// </summary>
    public int MinimumTransactionIntervalMs { get; set; } =
        DefaultMinimumTransactionIntervalMs;

    /// <summary>Modbus lines use the binary Modbus RTU profile only.</summary>
    public bool IsModbus => DriverKind == DriverKind.ModbusRtu;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Devices on this line.
    /// </summary>
    public ICollection<Device> Devices { get; set; } = new List<Device>();

    public string NormalizedSerialPort => NormalizeSerialPort(SerialPort);
    public TimeSpan AutomaticInterFrameSilence => CalculateAutomaticInterFrameSilence(
        BaudRate, SerialFormat, Mode);
    public TimeSpan EffectiveInterFrameSilence => CalculateEffectiveInterFrameSilence(
        BaudRate, SerialFormat, MinimumTransactionIntervalMs, Mode);

    /// <summary>The line-format choices the editor offers for this line's
    /// driver and mode (AD-047).</summary>
    public IReadOnlyList<SerialLineFormat> OfferedFormats => FormatsFor(DriverKind, Mode);

    /// <summary>
    /// The line format a driver starts from — Omron 7E2, every other
    /// driver the default format. The single source for the editor's
    /// driver-switch default (AD-047).
    /// </summary>
    public static SerialLineFormat DefaultFormatFor(DriverKind driver) =>
        driver == DriverKind.Omron ? SerialLineFormat.Parse("7E2") : SerialLineFormat.Default;

    /// <summary>
    /// The line formats a driver's protocol offers for a transmission mode
    /// (AD-047) — Modbus per mode, every format for the other drivers.
    /// </summary>
    public static IReadOnlyList<SerialLineFormat> FormatsFor(
        DriverKind driver, ModbusSerialMode mode) =>
        driver == DriverKind.ModbusRtu
            ? SerialLineFormat.For(mode)
            : SerialLineFormat.All;

    /// <summary>
    /// Whether a driver runs on a serial line at all — Modbus RTU, Omron
    /// (over its host link), SCPI and Generic serial devices.
    /// </summary>
    public static bool Serves(DriverKind driver) =>
        driver is DriverKind.ModbusRtu or DriverKind.Omron or DriverKind.Scpi or DriverKind.GenericSerialTcp;

    /// <summary>
    /// A null port becomes empty, and surrounding whitespace is trimmed.
    /// </summary>
    public static string NormalizeSerialPort(string? serialPort) =>
        serialPort?.Trim() ?? string.Empty;

    /// <summary>
    /// Inter-frame silence in RTU mode is 3.5 character times, rounded up to whole ticks. For
    /// example, 8N1 at 9600 baud is 10 bits per character, so 7 × 10 × 10,000,000 / 19,200 gives
    /// 36,459 ticks, about 3.65 ms. ASCII mode returns zero, because its frames are delimited by
    /// characters rather than by silence.
    /// </summary>
    public static TimeSpan CalculateAutomaticInterFrameSilence(
        int baudRate,
        SerialLineFormat serialFormat,
        ModbusSerialMode mode = ModbusSerialMode.Rtu)
    {
        // This check runs before the mode check, so a non-positive baud rate throws even in ASCII
        // mode.
        if (baudRate <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(baudRate), baudRate,
                "Baud rate must be greater than zero.");

        _ = serialFormat.Code;

        if (mode == ModbusSerialMode.Ascii)
            return TimeSpan.Zero;

        // Above 19,200 baud the silence no longer scales with the baud rate; it is the fixed
        // 17,500 ticks (1.75 ms).
        if (baudRate > 19_200)
        {
            return HighSpeedAutomaticInterFrameSilence;
        }

        // Any parity other than 'N' adds one bit. Each character also carries one start bit,
        // counted in the next line.
        int parityBits = serialFormat.Parity == 'N' ? 0 : 1;
        int characterBits = 1 + serialFormat.DataBits + parityBits + serialFormat.StopBits;
        // An overflow here throws OverflowException instead of wrapping into a negative silence.
        checked
        {
            long numerator = 7L * characterBits * TimeSpan.TicksPerSecond;
            long denominator = 2L * baudRate;
            // Ceiling division: the silence is never shorter than the exact 3.5-character time.
            long ticks = (numerator + denominator - 1L) / denominator;
            return TimeSpan.FromTicks(ticks);
        }
    }

    /// <summary>
    /// The effective gap is the larger of the automatic silence and the configured interval. For
    /// example, 9600 8N1 gives about 3.65 ms automatically; with a 5 ms interval configured the
    /// result is 5 ms.
    /// </summary>
    public static TimeSpan CalculateEffectiveInterFrameSilence(
        int baudRate,
        SerialLineFormat serialFormat,
        int minimumTransactionIntervalMs,
        ModbusSerialMode mode = ModbusSerialMode.Rtu)
    {
        // The interval is range-checked first, so an out-of-range interval is refused before the
        // baud rate is looked at.
        ValidateMinimumTransactionIntervalMs(minimumTransactionIntervalMs);

        TimeSpan autoSilence = CalculateAutomaticInterFrameSilence(
            baudRate, serialFormat, mode);
        TimeSpan configured = TimeSpan.FromMilliseconds(minimumTransactionIntervalMs);
        return autoSilence >= configured ? autoSilence : configured;
    }

    /// <summary>
    /// The Modbus serial checks the domain enforces (AD-046): a known
    /// transmission mode, and a format that mode offers.
    /// </summary>
    public static void ValidateModeAndFormat(
        ModbusSerialMode mode, SerialLineFormat serialFormat)
    {
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(
                nameof(mode), mode, "Unknown Modbus serial transmission mode.");

        // Every format the mode does not offer is refused with this single reason, carrying the
        // format code.
        if (!serialFormat.IsOfferedFor(mode))
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.RtuModeNeedsEightDataBits,
                serialFormat.Code));
    }

    /// <summary>The transaction interval range check.</summary>
    public static void ValidateMinimumTransactionIntervalMs(int value)
    {
        // Both bounds are inclusive: 0 to 1,000 ms.
        if (value < MinimumAllowedTransactionIntervalMs
            || value > MaximumAllowedTransactionIntervalMs)
        {
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.TransactionIntervalOutOfRange,
                MinimumAllowedTransactionIntervalMs,
                MaximumAllowedTransactionIntervalMs));
        }
    }

    public SerialLine()
    {
    }

    /// <summary>
    /// The copy takes a fresh Id from the initializer and an empty device list; only the settings
    /// in CopyStateFrom carry over.
    /// </summary>
    [SetsRequiredMembers]
    public SerialLine(SerialLine source) => CopyStateFrom(source);

    public static Task<IReadOnlyList<SerialLine>> LoadAllAsync(
        IConfigRepository repository,
        CancellationToken cancellationToken = default) =>
        repository.GetSerialLinesAsync(cancellationToken);

    public static Task<SerialLine?> LoadAsync(
        Guid id,
        IConfigRepository repository,
        CancellationToken cancellationToken = default) =>
        repository.GetSerialLineAsync(id, cancellationToken);

    public Task CreateAsync(
        IConfigRepository repository,
        CancellationToken cancellationToken = default) =>
        repository.AddSerialLineAsync(this, cancellationToken);

    public Task SaveAsync(
        IConfigRepository repository,
        CancellationToken cancellationToken = default) =>
        repository.UpdateSerialLineAsync(this, cancellationToken);

    public Task DeleteAsync(
        IConfigRepository repository,
        CancellationToken cancellationToken = default) =>
        repository.DeleteSerialLineAsync(Id, cancellationToken);

    /// <summary>
    /// Copies the line settings only. Id and Devices stay as they are on the target.
    /// </summary>
    [MemberNotNull(nameof(Name))]
    public void CopyStateFrom(SerialLine source)
    {
        ArgumentNullException.ThrowIfNull(source);

        Name = source.Name;
        DriverKind = source.DriverKind;
        SerialPort = source.SerialPort;
        BaudRate = source.BaudRate;
        SerialFormat = source.SerialFormat;
        Mode = source.Mode;
        ResponseTimeoutMs = source.ResponseTimeoutMs;
        MinimumTransactionIntervalMs = source.MinimumTransactionIntervalMs;
        Enabled = source.Enabled;
    }

    /// <summary>
    /// Keeps the source Id, so the copy can be saved back as the same line. Devices still start
    /// empty.
    /// </summary>
    public SerialLine CreateDetachedCopy() => new(this) { Id = Id };
}
