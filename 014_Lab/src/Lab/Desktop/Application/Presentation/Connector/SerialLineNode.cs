using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Editable tree representation of one serial communication line.
/// </summary>
/// <remarks>
/// The node owns the operator-visible picture and conversion only. Line health stays unknown until
/// <see cref="ApplyPhysicalHealth"/> reports an endpoint's state.
/// </remarks>
public sealed class SerialLineNode
{
    /// <summary>
    /// Null until a health report arrives, so a new line never starts as Online.
    /// </summary>
    private ConnectionHealth? _reportedHealth;

    /// <summary>Last stored serial values from the communication service.</summary>
    private SerialLine? _stored;

    private SerialLineState _state = SerialLineState.Idle;

    private SerialLineState _reportedState = SerialLineState.Idle;

    private string _reportedDiagnostic = string.Empty;

    public SerialLineNode(SerialLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        Id = line.Id;
        DriverKind = line.DriverKind;
        ResetFrom(line);
    }

    /// <summary>Stable serial-line identifier.</summary>
    public Guid Id { get; }

    /// <summary>
    /// The driver the line runs.
    /// </summary>
    public DriverKind DriverKind { get; }

    /// <summary>Whether MODBUS owns the line's protocol settings.</summary>
    public bool IsModbus => DriverKind == DriverKind.ModbusRtu;

    /// <summary>Whether Omron FINS owns the line's protocol settings.</summary>
    public bool IsOmron => DriverKind == DriverKind.Omron;

    /// <summary>
    /// Whether the driver addresses slaves with a unit number, so the screen asks for one.
    /// </summary>
    public bool AddressesUnits => IsModbus || IsOmron;

    /// <summary>Configured line-level operating mode.</summary>
    public ModbusSerialMode Mode { get; set; }

    /// <summary>Required transaction spacing above the computed floor.</summary>
    public int MinimumTransactionIntervalMs { get; set; }

    /// <summary>Operator-visible line name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Operating-system serial port name.</summary>
    public string SerialPort { get; set; } = "COM1";

    /// <summary>Configured baud rate.</summary>
    public int BaudRate { get; set; } = 9600;

    /// <summary>Configured data bits, parity, and stop bits.</summary>
    public SerialLineFormat SerialFormat { get; set; } = SerialLineFormat.Default;

    /// <summary>Serial response timeout in milliseconds.</summary>
    public int ResponseTimeoutMs { get; set; } = 1000;

    /// <summary>Whether the line is switched on.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Child Modbus device endpoints.</summary>
    public IReadOnlyList<DeviceNode> Devices { get; private set; } = Array.Empty<DeviceNode>();

    /// <summary>Last reported line diagnostic, if any.</summary>
    public string LastError { get; set; } = string.Empty;

    /// <summary>Set from the ON endpoint of this line.</summary>
    public ConnectionHealth Health { get; private set; }

    /// <summary>Convenience property for line-level operator status rendering.</summary>
    public bool HasError => !string.IsNullOrEmpty(LastError);

    /// <summary>Direct child devices that are currently in an error state (configured and online but the
    /// most recent poll-tick operation failed), as distinct from devices that are not running at all.</summary>
    public IReadOnlyList<DeviceNode> DevicesWithErrors =>
        [.. Devices.Where(device => device.ErrorMark.Length > 0)];

    /// <summary>
    /// How the line summary should describe current device errors - see
    /// <see cref="ConnectorErrorSummary"/> for the wording.
    /// </summary>
    public string DeviceErrorSummary(IStringLocalizer text) =>
        ConnectorErrorSummary.Of([.. DevicesWithErrors.Select(device => device.Name)], "ErrorSummary_OneDevice", "ErrorSummary_Devices", text);

    /// <summary>Glyph drawn for the line in the tree.</summary>
    public string Glyph => NodeGlyphs.SerialLine;
    /// <summary>Header shown for the line in the tree.</summary>
    public string Header => Name;

    /// <summary>
    /// Whether the enable command is available. The root and line contexts read a single property, so the
    /// two commands are mutually exclusive — not commands with a hidden second check.
    /// </summary>
    public bool CanEnable => !Enabled;

    /// <summary>Whether the disable command is available. See <see cref="CanEnable"/>.</summary>
    public bool CanDisable => Enabled;

    /// <summary>
    /// Whether the physical tuple may be changed now, which is only while the line is OFF.
    /// </summary>
    public bool CanEditPhysicalSettings => !Enabled;

    /// <summary>Automatic transaction silence for the line's current tuple and mode.</summary>
    public TimeSpan AutomaticInterFrameSilence =>
        SerialLine.CalculateAutomaticInterFrameSilence(BaudRate, SerialFormat, Mode);

    /// <summary>Automatic silence plus any configured transaction spacing.</summary>
    public TimeSpan EffectiveInterFrameSilence =>
        SerialLine.CalculateEffectiveInterFrameSilence(BaudRate, SerialFormat, MinimumTransactionIntervalMs, Mode);

    /// <summary>Formats amenable to this line's currently selected mode.</summary>
    public IReadOnlyList<SerialLineFormat> SerialFormats => SerialLine.FormatsFor(DriverKind, Mode);

    /// <summary>Whether the current parity/stop tuple remains amenable to the selected mode.</summary>
    public bool FormatFitsMode => !IsModbus || SerialFormat.IsOfferedFor(Mode);

    /// <summary>Whether the line's mode frames without a protocol silence between frames.</summary>
    public bool HasNoProtocolSilence => IsModbus && Mode == ModbusSerialMode.Ascii;

    /// <summary>The operator name of <paramref name="mode"/>, phrased in <paramref name="text"/>'s language.</summary>
    public static string ModeName(ModbusSerialMode mode, IStringLocalizer text) =>
        ConnectorOptionNames.For(mode, text);

    /// <summary>The operator description of <paramref name="mode"/>, phrased in <paramref name="text"/>'s language.</summary>
    public static string ModeHint(ModbusSerialMode mode, IStringLocalizer text) =>
        ConnectorOptionNames.Describe(mode, text);

    /// <summary>Formatted silence text, or a dash when the saved tuple is transiently incomplete.</summary>
    public string AutomaticInterFrameSilenceDisplay => FormatCalculatedSilence(effective: false);

    /// <summary>Formatted effective-silence text, or a dash when the draft timing is incomplete.</summary>
    public string EffectiveInterFrameSilenceDisplay => FormatCalculatedSilence(effective: true);

    /// <summary>
    /// Whether probing slave ids is meaningful over this line, and whether it is the right moment to
    /// let it go. Probing opens the line's one port, which a runtime the user started already holds.
    /// </summary>
    public bool CanDiscover => IsModbus && (!Enabled || Devices.All(device => !device.Enabled));

    /// <summary>
    /// A local readiness answer for enabling or otherwise using the serial line.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Name)
        && !string.IsNullOrWhiteSpace(SerialPort)
        && BaudRate > 0
        && FormatFitsMode
        && (!IsModbus || ModbusTimingIsValid);

    /// <summary>
    /// Response timeout must be 100 to 60000 ms and transaction spacing 0 to 1000 ms;
    /// ValidationHint and FormatCalculatedSilence repeat these same bounds.
    /// </summary>
    private bool ModbusTimingIsValid =>
        ResponseTimeoutMs is >= 100 and <= 60000
        && MinimumTransactionIntervalMs is >= 0 and <= 1000;

    /// <summary>
    /// The first reason this line cannot be validated yet, phrased in <paramref name="text"/>'s language.
    /// </summary>
    public string ValidationHint(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Reports only the first failing rule, in the same order IsValid checks them; an empty
        // string means nothing to report, including for every non-Modbus line whose other rules
        // pass.
        return string.IsNullOrWhiteSpace(Name) ? (string)text["Line_NameRequired"]
            : string.IsNullOrWhiteSpace(SerialPort) ? (string)text["Line_PortRequired"]
            : BaudRate <= 0 ? (string)text["Line_BaudRateRequired"]
            : !FormatFitsMode ? (string)text["Refusal_RtuModeNeedsEightDataBits", SerialFormat.Code]
            : !IsModbus ? string.Empty
            : ResponseTimeoutMs is < 100 or > 60000 ? (string)text["Line_ResponseTimeoutRange", 100, 60000]
            : MinimumTransactionIntervalMs is < 0 or > 1000 ? (string)text["Line_TransactionIntervalRange", 0, 1000]
            : string.Empty;
    }

    /// <summary>Serial tuple shown on the trunk line — the stored endpoint values.</summary>
    public string PhysicalTuple => FormatTuple(_stored);

    /// <summary>The tuple a serial line is kept in, one phrasing everywhere it is written down.</summary>
    /// <remarks>
    /// Shown on the tree's line and copied by the list row's context command, so the clipboard can
    /// never disagree with the screen about which port a line uses.
    /// </remarks>
    public static string FormatTuple(SerialLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Non-Modbus lines carry no framing mode or response timeout in the tuple.
        if (!line.IsModbus)
        {
            return $"{line.SerialPort.Trim()} · {line.BaudRate} · {line.SerialFormat.Code}";
        }

        // Only ASCII is written out, so a tuple with no mode reads as RTU; for example "COM3 ·
        // 19200 · 8E1 · ASCII · 1000 ms".
        string mode = line.Mode is ModbusSerialMode.Ascii ? " · ASCII" : string.Empty;
        return $"{line.SerialPort.Trim()} · {line.BaudRate} · {line.SerialFormat.Code}{mode} · {line.ResponseTimeoutMs} ms";
    }

    /// <summary>Summary of child device endpoints. <paramref name="text"/> supplies the wording.</summary>
    public string DeviceSummary(IStringLocalizer text)
    {
        int count = Devices.Count;
        return count == 1
            ? (string)text["Tree_OneDevice"]
            : text["Tree_ManyDevices", count];
    }

    /// <summary>Line summary. <paramref name="text"/> supplies the wording.</summary>
    public string HealthSummary(IStringLocalizer text)
    {
        if (!Enabled)
        {
            return text["Line_StateAndDevices", StatusText(text), DeviceSummary(text)];
        }

        // Disabled devices are left out of the counts, so they never count as problems.
        DeviceNode[] enabled = Devices.Where(device => device.Enabled).ToArray();
        if (enabled.Length == 0)
        {
            return text["Line_NoEnabledDevices", StatusText(text)];
        }

        // Only Online counts as healthy; Unknown, Offline and any other state all count as
        // problems.
        int healthy = enabled.Count(device => device.Health == ConnectionHealth.Online);
        int problems = enabled.Length - healthy;
        return problems == 0
            ? text["Line_DevicesOnline", StatusText(text), healthy, enabled.Length]
            : text["Line_OnlineWithIssues", StatusText(text), healthy, problems];
    }

    /// <summary>Line state wording. <paramref name="text"/> supplies the wording.</summary>
    public string StatusText(IStringLocalizer text) => ConnectionHealthNames.For(_state, text);

    /// <summary>Replaces child endpoint set and recalculates fact-reported line health.</summary>
    public void SetDevices(IEnumerable<DeviceNode> devices)
    {
        List<DeviceNode> items = new();
        items.AddRange(devices);
        // Wrapped in a read-only collection over a fresh copy, so later changes to the caller's
        // sequence do not show here.
        Devices = new ReadOnlyCollection<DeviceNode>(items);
        foreach (DeviceNode device in Devices)
        {
            // Devices get a callback rather than a copy, so they always read this line's latest
            // stored settings.
            device.SetSerialLineContext(ToDeviceContext);
            device.PlaceUnder(this);
        }

        // Done after the devices are placed, so the line's state reflects the new device set.
        RecalculateHealth();
    }

    /// <summary>
    /// Recalculates line health from this line's reported endpoint fact. An unreported or OFF line must
    /// not look online.
    /// </summary>
    public void RecalculateHealth()
    {
        // An OFF line reads Disabled no matter what was last reported.
        if (!Enabled)
        {
            Draw(ConnectionHealth.Disabled, SerialLineState.Off, string.Empty);
            return;
        }

        // A report of Disabled, or one still in the default state, falls through to Unknown, so a
        // stale or empty report never shows as a fact.
        if (_reportedHealth is not null and not ConnectionHealth.Disabled && _reportedState != default)
        {
            Draw(_reportedHealth.Value, _reportedState, _reportedDiagnostic);
            return;
        }

        Draw(ConnectionHealth.Unknown, SerialLineState.Idle, string.Empty);
    }

    /// <summary>Applies an ON serial line's health snapshot. <c>null</c> is unknown or OFF, never a
    /// healthy fact.</summary>
    public void ApplyPhysicalHealth(
        ConnectionHealth? health,
        SerialLineState state = SerialLineState.Idle,
        string? diagnostic = null)
    {
        _reportedHealth = health;
        _reportedState = state;
        // Null becomes empty, so HasError stays false when no diagnostic is given.
        _reportedDiagnostic = diagnostic ?? string.Empty;
        RecalculateHealth();
    }

    private void Draw(ConnectionHealth health, SerialLineState state, string? diagnostic)
    {
        Health = health;
        _state = state;
        LastError = diagnostic ?? string.Empty;
    }

    /// <summary>Represents the editable state as the communication domain entity.</summary>
    public SerialLine ToDomain() => new()
    {
        Id = Id,
        DriverKind = DriverKind,
        Name = string.IsNullOrWhiteSpace(Name) ? "Serial line" : Name.Trim(),
        SerialPort = SerialPort.Trim(),
        BaudRate = BaudRate,
        SerialFormat = SerialFormat,
        Mode = Mode,
        ResponseTimeoutMs = ResponseTimeoutMs,
        MinimumTransactionIntervalMs = MinimumTransactionIntervalMs,
        Enabled = Enabled,
    };

    /// <summary>
    /// A detached copy that carries this line's stored physical serial settings — a child <c>DeviceNode</c>'s
    /// context. Distinct from <see cref="ToDomain"/>: the physical fields come from the stored answer
    /// rather than from the draft.
    /// </summary>
    public SerialLine ToDeviceContext()
    {
        SerialLine line = ToDomain();
        // Physical fields come from the last stored answer, so a device never works against
        // settings the line has not saved.
        line.SerialPort = _stored.SerialPort;
        line.BaudRate = _stored.BaudRate;
        line.SerialFormat = _stored.SerialFormat;
        line.Mode = _stored.Mode;
        line.ResponseTimeoutMs = _stored.ResponseTimeoutMs;
        line.MinimumTransactionIntervalMs = _stored.MinimumTransactionIntervalMs;
        return line;
    }

    /// <summary>
    /// Adopts the communication service's stored answer, including the physical tuple, while leaving
    /// operator draft fields untouched.
    /// </summary>
    public void AcceptStored(SerialLine stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        // Only the stored copy changes; draft fields the operator is editing keep their values.
        _stored = stored.CreateDetachedCopy();
    }

    /// <summary>Reloads from a committed entity.</summary>
    public void ResetFrom(SerialLine line)
    {
        // Unlike AcceptStored, this replaces the draft as well as the stored copy.
        _stored = line.CreateDetachedCopy();
        Name = line.Name;
        SerialPort = line.SerialPort;
        BaudRate = line.BaudRate;
        SerialFormat = line.SerialFormat;
        Mode = line.Mode;
        ResponseTimeoutMs = line.ResponseTimeoutMs;
        MinimumTransactionIntervalMs = line.MinimumTransactionIntervalMs;
        Enabled = line.Enabled;
        // Health is redrawn because Enabled may have changed.
        RecalculateHealth();
    }

    private static string FormatSilence(TimeSpan silence) =>
        silence.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture) + " ms";

    private string FormatCalculatedSilence(bool effective)
    {
        // A zero or negative baud rate, or out-of-range spacing when the effective value is asked
        // for, shows a dash instead of a computed figure.
        bool timingUnset = BaudRate <= 0
            || effective && MinimumTransactionIntervalMs is < 0 or > 1000;
        if (timingUnset)
        {
            return "—";
        }

        try
        {
            return FormatSilence(effective ? EffectiveInterFrameSilence : AutomaticInterFrameSilence);
        }
        catch (InvalidOperationException)
        {
            // A dash is shown here too when the calculation throws InvalidOperationException for
            // the current draft values.
            return "—";
        }
    }

    /// <summary>MODBUS framing alternatives the Rosetta connector offers.</summary>
    public static IReadOnlyList<ModbusSerialMode> Modes { get; } =
    [
        ModbusSerialMode.Rtu,
        ModbusSerialMode.Ascii,
    ];
}
