/*
 * Exposes one NI-DAQmx device as an asset whose points are read and written by tag. Open must run
 * before anything else works. It reads the product type, builds one shared analog-input task with
 * each distinct channel indexed, and gives every other point its own task; it then starts a
 * background poller. The poller copies each successful analog read into a snapshot under _gate,
 * and ReadAsync answers analog tags from that snapshot while it asks the runtime directly for
 * digital lines and counters. Each tag's last refusal is kept by tag name for ExplainMissingValue.
 * A lost device, or DisconnectAsync, clears _open and sets _stop.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// One NI-DAQmx device as an <see cref="IAsyncAsset" />: its analog inputs share one task, sampled by a poller at
/// the asset's interval; every digital line, analog output and counter has a task of its own, asked when read or
/// written.
/// </summary>
internal sealed class DaqmxDeviceAsset : IAsyncAsset, IAssetReadDiagnostics
{
    /// <summary>How long a read waits for the runtime's sample, in seconds.</summary>
    private const double ReadTimeoutSeconds = 1.0;

    private readonly IDaqmxLibrary _daqmx;
    private readonly string _deviceName;
    private readonly IReadOnlyList<DaqmxChannelAddress> _points;
    private readonly TimeSpan _polling;
    private readonly TimeProvider _time;
    private readonly Action<TimeSpan>? _pause;
    private readonly Action<DaqmxDeviceAsset, string?>? _identified;
    /// <summary>
    /// Serializes every runtime call and all task, index and sample state among Open,
    /// DisconnectAsync, reads, writes and the poller thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set by DisconnectAsync or by a lost-device status; it ends the poller's loop and wakes its
    /// wait between samples early.
    /// </summary>
    private readonly ManualResetEventSlim _stop = new(false);
    /// <summary>
    /// Holds why each tag last gave no value, by tag name; a successful read removes the entry, and
    /// ExplainMissingValue reads it without taking _gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, AssetReadRefusal> _refusals = new(StringComparer.Ordinal);
    /// <summary>The task of each point that is not an analog input, by the point's address.</summary>
    private readonly Dictionary<string, nint> _tasks = new(StringComparer.Ordinal);
    /// <summary>The index of each analog input among the analog task's channels, by the point's address.</summary>
    private readonly Dictionary<string, int> _analogIndex = new(StringComparer.Ordinal);
    /// <summary>The value last written to each analog output, which the runtime does not read back.</summary>
    private readonly ConcurrentDictionary<string, double> _written = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero means there is no analog task; Open and ClearTasks rely on that to decide whether to
    /// start the poller and what to clear.
    /// </summary>
    private nint _analogTask;
    /// <summary>
    /// A copy of the latest successful analog read, in _analogIndex order; it is null before the
    /// first sample and after ClearTasks.
    /// </summary>
    private double[]? _samples;
    private DateTimeOffset _sampledAt;
    /// <summary>
    /// Description of the last failed analog read; while it is set, ReadAsync refuses analog tags
    /// even when older samples exist.
    /// </summary>
    private string? _samplingFailure;
    private Thread? _poller;
    /// <summary>
    /// Volatile because IsConnected reads it without the lock, and Failed may clear it.
    /// </summary>
    private volatile bool _open;

    internal DaqmxDeviceAsset(IDaqmxLibrary daqmx, string deviceName, IReadOnlyList<DaqmxChannelAddress> points,
        TimeSpan polling, TimeProvider time, Action<TimeSpan>? pause, Action<DaqmxDeviceAsset, string?>? identified)
    {
        _daqmx = daqmx ?? throw new ArgumentNullException(nameof(daqmx));
        _deviceName = deviceName ?? throw new ArgumentNullException(nameof(deviceName));
        _points = points ?? throw new ArgumentNullException(nameof(points));
        _polling = polling;
        // A null clock falls back to the system clock, which stamps each sample.
        _time = time ?? TimeProvider.System;
        // When given, this replaces the wait on _stop between samples, so the poller does not wake
        // early on disconnect.
        _pause = pause;
        _identified = identified;
    }

    public bool IsConnected => _open;

    /// <summary>The device is opened by the driver; connecting asks nothing of it.</summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Reads the device's product type and creates a task for every point; a device the runtime does not know, or
    /// a channel it refuses, fails the open with the runtime's reason and leaves nothing open.
    /// </summary>
    internal void Open()
    {
        lock (_gate)
        {
            // The product type is read before any task exists, so an unknown device throws here
            // with nothing to clear.
            var status = _daqmx.GetDeviceProductType(_deviceName, out var productType);
            Check(status, $"Reading the product type of {_deviceName}");
            try
            {
                // Points whose measurement reads an analog input all go into one task so that a
                // single read returns every sample.
                var analog = _points.Where(point => DaqmxMeasurements.ReadsAnalogInput(point.Measurement)).ToList();
                if (analog.Count > 0)
                {
                    Check(_daqmx.CreateTask(out _analogTask), "Creating the analog input task");
                    foreach (var point in analog)
                    {
                        var key = point.ToString();
                        // Points with the same address form share one channel. For example, three
                        // analog points of which two match give indices 0 and 1, and a samples
                        // array of length 2.
                        if (_analogIndex.ContainsKey(key))
                        {
                            continue;
                        }

                        CreateChannel(_analogTask, point);
                        // The index is the count before insertion, so the channels are numbered 0,
                        // 1, 2 in the order they were created, which is the order of the read
                        // buffer.
                        _analogIndex[key] = _analogIndex.Count;
                    }

                    // The analog task starts once, after all its channels exist.
                    Check(_daqmx.StartTask(_analogTask), "Starting the analog input task");
                }

                foreach (var point in _points.Where(point => !DaqmxMeasurements.ReadsAnalogInput(point.Measurement)))
                {
                    var key = point.ToString();
                    if (_tasks.ContainsKey(key))
                    {
                        continue;
                    }

                    Check(_daqmx.CreateTask(out var task), $"Creating the task of {point.PhysicalChannel}");
                    // The task is stored before its channel is created, so a refused channel still
                    // leaves the task where ClearTasks finds and clears it.
                    _tasks[key] = task;
                    CreateChannel(task, point);
                    // Only counters and digital inputs start here; output tasks are started by the
                    // autoStart flag that writes pass.
                    if (point.Measurement is DaqmxMeasurement.EdgeCount or DaqmxMeasurement.DigitalInput)
                    {
                        Check(_daqmx.StartTask(task), $"Starting the task of {point.PhysicalChannel}");
                    }
                }
            }
            catch
            {
                // Any failure clears every task made so far and rethrows, leaving _open false.
                ClearTasks();
                throw;
            }

            // A previous disconnect or lost device left _stop set; without this reset, a new
            // poller would exit at once.
            _stop.Reset();
            _open = true;
            if (_analogTask != 0)
            {
                _poller = new Thread(Poll) { IsBackground = true, Name = "NI-DAQmx " + _deviceName };
                _poller.Start();
            }

            AppLog.For(LogSource.Connector).Information(
                "Opened the NI-DAQmx device {Device} ({ProductType}) with {Points} point(s)",
                _deviceName, productType, _points.Count);
            // The callback runs under the lock with the product type; DisconnectAsync later passes
            // null.
            _identified?.Invoke(this, productType);
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // _stop is set before joining so the poller leaves its wait. The join happens outside the
        // lock because the poller takes _gate every cycle. It is skipped on the poller's own
        // thread, which cannot join itself.
        _stop.Set();
        var poller = _poller;
        if (poller is not null && !ReferenceEquals(Thread.CurrentThread, poller))
        {
            // The join is bounded to 5 seconds; tasks are cleared either way, and a poller that is
            // still running returns once it sees _open false.
            poller.Join(TimeSpan.FromSeconds(5));
        }

        lock (_gate)
        {
            // This runs under the lock, so no read or write sees _open true after the tasks have
            // been cleared.
            _open = false;
            _poller = null;
            ClearTasks();
        }

        _identified?.Invoke(this, null);
        return Task.CompletedTask;
    }

    public ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        cancellationToken.ThrowIfCancellationRequested();
        if (Point(tag, out var refusal) is not { } point)
        {
            return Refuse(tag, refusal!);
        }

        lock (_gate)
        {
            if (!_open)
            {
                // A closed device gives a null reading and records nothing, so any earlier refusal
                // for the tag stays.
                return new ValueTask<AssetReading>(new AssetReading(null));
            }

            var key = point.ToString();
            object? value;
            switch (point.Measurement)
            {
                // Analog inputs come from the poller's snapshot rather than from the runtime, and
                // they carry the time of that sample.
                case DaqmxMeasurement.VoltageInput or DaqmxMeasurement.CurrentInput or DaqmxMeasurement.Thermocouple:
                    if (_samplingFailure is not null)
                    {
                        return Refuse(tag, _samplingFailure);
                    }

                    if (_samples is null)
                    {
                        // StillWaiting tells a caller that the value is pending, not failed.
                        _refusals[tag.Name] = new AssetReadRefusal("The device has not delivered its first sample yet.", StillWaiting: true);
                        return new ValueTask<AssetReading>(new AssetReading(null));
                    }

                    value = _samples[_analogIndex[key]];
                    _refusals.TryRemove(tag.Name, out _);
                    return new ValueTask<AssetReading>(new AssetReading(Typed(value, tag.Type), _sampledAt.UtcDateTime));

                case DaqmxMeasurement.DigitalInput or DaqmxMeasurement.DigitalOutput:
                {
                    // There is one line per task, so one byte is enough; any nonzero level reads
                    // as true. A digital output is read back from its own output task.
                    var levels = new byte[1];
                    var status = _daqmx.ReadDigitalLines(_tasks[key], ReadTimeoutSeconds, levels, out _);
                    if (Failed(status, $"Reading {point.PhysicalChannel}") is { } failure)
                    {
                        return Refuse(tag, failure);
                    }

                    value = levels[0] != 0;
                    break;
                }

                case DaqmxMeasurement.EdgeCount:
                {
                    var status = _daqmx.ReadCounter(_tasks[key], ReadTimeoutSeconds, out var count);
                    if (Failed(status, $"Reading {point.PhysicalChannel}") is { } failure)
                    {
                        return Refuse(tag, failure);
                    }

                    // Typed later widens a uint count for tags declared Long, Int64 or Double.
                    value = count;
                    break;
                }

                default:
                    // Analog outputs land here; their value comes from _written, which only
                    // successful writes fill.
                    if (!_written.TryGetValue(key, out var output))
                    {
                        _refusals[tag.Name] = new AssetReadRefusal("An analog output reads back what was last written, and nothing has been written to it yet.", StillWaiting: true);
                        return new ValueTask<AssetReading>(new AssetReading(null));
                    }

                    value = output;
                    break;
            }

            // A value was obtained, so the tag's earlier refusal no longer applies.
            _refusals.TryRemove(tag.Name, out _);
            return new ValueTask<AssetReading>(new AssetReading(Typed(value, tag.Type)));
        }
    }

    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) =>
        tag is not null && _refusals.TryGetValue(tag.Name, out var refusal) ? refusal : null;

    public Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        cancellationToken.ThrowIfCancellationRequested();
        if (Point(tag, out var refusal) is not { } point)
        {
            // An address that does not parse, or that names no opened channel, is refused as not
            // writable before the lock is taken.
            return Task.FromResult(AssetWriteAnswer.Refused(refusal, WriteRefusal.For(WriteRefusalReason.AddressNotWritable)));
        }

        // Only digital outputs and voltage outputs take writes; every other kind is refused
        // without touching the device.
        if (point.Measurement is not (DaqmxMeasurement.DigitalOutput or DaqmxMeasurement.VoltageOutput))
        {
            return Task.FromResult(AssetWriteAnswer.Refused(
                $"{point.PhysicalChannel} is a {DaqmxChannelAddress.Token(point.Measurement)} point, which is only read.",
                WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint)));
        }

        lock (_gate)
        {
            if (!_open)
            {
                return Task.FromResult(AssetWriteAnswer.Refused("The device is not open.", WriteRefusal.For(WriteRefusalReason.NotConnected)));
            }

            var key = point.ToString();
            int status;
            try
            {
                if (point.Measurement == DaqmxMeasurement.DigitalOutput)
                {
                    var high = value switch
                    {
                        bool flag => flag,
                        string text when bool.TryParse(text, out var parsed) => parsed,
                        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0,
                    };
                    // autoStart is true, so an output task that Open never started begins on its
                    // first write.
                    status = _daqmx.WriteDigitalLines(_tasks[key], true, ReadTimeoutSeconds, [high ? (byte)1 : (byte)0], out _);
                }
                else
                {
                    var volts = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // The range comes from the point itself. For a 0 to 5 V point, 5.5 is refused
                    // with ValueOutOfRange before any runtime call.
                    if (volts < point.Minimum || volts > point.Maximum)
                    {
                        return Task.FromResult(AssetWriteAnswer.Refused(string.Create(CultureInfo.InvariantCulture,
                            $"{point.PhysicalChannel} puts out {point.Minimum} to {point.Maximum} V."),
                            WriteRefusal.For(WriteRefusalReason.ValueOutOfRange, point.Minimum, point.Maximum)));
                    }

                    status = _daqmx.WriteAnalog(_tasks[key], true, ReadTimeoutSeconds, volts);
                    if (status >= 0)
                    {
                        // The value is remembered only on success, so read-back never shows a
                        // value the device refused.
                        _written[key] = volts;
                    }
                }
            }
            catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
            {
                return Task.FromResult(AssetWriteAnswer.Refused($"'{value}' is not a value {point.PhysicalChannel} takes.",
                    WriteRefusal.For(WriteRefusalReason.ValueNotAccepted)));
            }

            // A negative status becomes a refusal that carries the status code as text, and Failed
            // may also mark the device lost. Zero or positive counts as delivered.
            return Task.FromResult(Failed(status, $"Writing {point.PhysicalChannel}") is { } failure
                ? AssetWriteAnswer.Refused(failure, WriteRefusal.Code(status.ToString(CultureInfo.InvariantCulture)))
                : AssetWriteAnswer.Delivered);
        }
    }

    /// <summary>A data-acquisition device takes no commands.</summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer("An NI-DAQmx device takes no commands.", new List<object?>()));

    /// <summary>Samples every analog input at the asset's interval until the asset is closed.</summary>
    private void Poll()
    {
        // The buffer is sized once, because the channel count is fixed while the asset is open. It
        // is reused on every read and cloned on success, so readers never see a buffer that is
        // being filled.
        var samples = new double[_analogIndex.Count];
        while (!_stop.IsSet)
        {
            lock (_gate)
            {
                // This returns when the asset has closed, including when Failed cleared _open
                // after a lost device.
                if (!_open)
                {
                    return;
                }

                var status = _daqmx.ReadAnalog(_analogTask, ReadTimeoutSeconds, samples, out var read);
                if (Failed(status, "Reading the analog inputs") is { } failure)
                {
                    // A failure is recorded but the old snapshot is kept; ReadAsync refuses analog
                    // tags until a later read succeeds and clears the failure.
                    _samplingFailure = failure;
                }
                else if (read > 0)
                {
                    _samples = (double[])samples.Clone();
                    _sampledAt = _time.GetUtcNow();
                    _samplingFailure = null;
                }
            }

            // The pause happens outside the lock, so reads and writes can run between samples.
            if (_pause is not null)
            {
                _pause(_polling);
            }
            else
            {
                // An interval of zero or less falls back to 500 ms; the wait ends early once _stop
                // is set.
                _stop.Wait(_polling > TimeSpan.Zero ? _polling : TimeSpan.FromMilliseconds(500));
            }
        }
    }

    /// <summary>The point a tag names among the asset's points, or why it names none.</summary>
    private DaqmxChannelAddress? Point(AssetTag tag, out string? refusal)
    {
        refusal = null;
        var parsed = tag.ReadAddressOnce(DaqmxChannelAddress.TryParse);
        if (parsed is null)
        {
            refusal = $"'{tag.Address}' is not an NI-DAQmx channel address.";
            return null;
        }

        // Addresses are compared by their ToString form, the same key Open used, so any tag whose
        // address parses to the same form reaches the same point.
        var key = parsed.ToString();
        if (!_analogIndex.ContainsKey(key) && !_tasks.ContainsKey(key))
        {
            refusal = $"{parsed.PhysicalChannel} is not among the channels the device was opened with; the device reconnects with it.";
            return null;
        }

        return parsed;
    }

    private void CreateChannel(nint task, DaqmxChannelAddress point)
    {
        var channel = point.PhysicalChannel;
        // Each measurement maps to its own runtime channel call; every kind not listed falls to
        // the edge-counter arm.
        var status = point.Measurement switch
        {
            DaqmxMeasurement.VoltageInput => _daqmx.CreateAnalogInputVoltageChannel(task, channel, Terminal(point.Terminal),
                point.Minimum, point.Maximum, DaqmxConstants.Volts),
            DaqmxMeasurement.CurrentInput => _daqmx.CreateAnalogInputCurrentChannel(task, channel, Terminal(point.Terminal),
                point.Minimum, point.Maximum, DaqmxConstants.Amps, point.Shunt switch
                {
                    DaqmxShuntLocation.Internal => DaqmxConstants.ShuntInternal,
                    DaqmxShuntLocation.External => DaqmxConstants.ShuntExternal,
                    _ => DaqmxConstants.ShuntDefault,
                }, point.ShuntOhms),
            DaqmxMeasurement.Thermocouple => _daqmx.CreateThermocoupleChannel(task, channel, point.Minimum, point.Maximum,
                DaqmxConstants.DegreesCelsius, Thermocouple(point.Thermocouple),
                point.CjcSource == DaqmxCjcSource.ConstantValue ? DaqmxConstants.CjcConstantValue : DaqmxConstants.CjcBuiltIn,
                point.CjcTemperature),
            DaqmxMeasurement.VoltageOutput => _daqmx.CreateAnalogOutputVoltageChannel(task, channel, point.Minimum, point.Maximum,
                DaqmxConstants.Volts),
            DaqmxMeasurement.DigitalInput => _daqmx.CreateDigitalInputChannel(task, channel),
            DaqmxMeasurement.DigitalOutput => _daqmx.CreateDigitalOutputChannel(task, channel),
            _ => _daqmx.CreateCountEdgesChannel(task, channel,
                point.Edge == DaqmxEdge.Falling ? DaqmxConstants.EdgeFalling : DaqmxConstants.EdgeRising,
                point.InitialCount, point.Direction == DaqmxCountDirection.Down ? DaqmxConstants.CountDown : DaqmxConstants.CountUp),
        };
        // One check covers every kind; inside Open, the thrown DaqmxException reaches Open's
        // catch, which clears the tasks.
        Check(status, $"Creating the {DaqmxChannelAddress.Token(point.Measurement)} channel {channel}");
        // The counter's input terminal is routed only when one is configured, that is, when it is
        // not null or empty.
        if (point.Measurement == DaqmxMeasurement.EdgeCount && point.CounterTerminal is { Length: > 0 } terminal)
        {
            Check(_daqmx.SetCountEdgesTerminal(task, channel, terminal), $"Routing {terminal} to {channel}");
        }
    }

    /// <summary>Throws the runtime's error for a failed call.</summary>
    private void Check(int status, string operation)
    {
        // Only negative statuses throw; zero and positive statuses pass.
        if (status < 0)
        {
            throw new DaqmxException(operation, status, Describe(status, operation));
        }
    }

    /// <summary>The refusal of a failed call, or null for a call that succeeded; a lost device closes the asset.</summary>
    private string? Failed(int status, string operation)
    {
        if (status >= 0)
        {
            return null;
        }

        // A lost device clears _open and sets _stop so the poller exits, but the tasks remain
        // until DisconnectAsync clears them.
        if (DaqmxErrors.IsDeviceLost(status))
        {
            _open = false;
            _stop.Set();
        }

        return Describe(status, operation);
    }

    private string Describe(int status, string operation)
    {
        // The extended error text is preferred; when it is blank, the runtime's text for the
        // status code is used instead.
        var detail = _daqmx.GetExtendedErrorInfo();
        if (string.IsNullOrWhiteSpace(detail))
        {
            detail = _daqmx.GetErrorString(status);
        }

        // The result has the form "Reading Dev/ai0 failed (timed out), NI-DAQmx error <status>:
        // <detail>", where the parenthesis appears only for timeouts and reserved devices.
        var kind = DaqmxErrors.IsTimeout(status) ? " (timed out)"
            : DaqmxErrors.IsReserved(status) ? " (the device is in use by another program)"
            : string.Empty;
        return string.Create(CultureInfo.InvariantCulture, $"{operation} failed{kind}, NI-DAQmx error {status}: {detail.Trim()}");
    }

    private void ClearTasks()
    {
        // The analog task is appended so one loop stops and clears every task; zero handles are
        // skipped, such as when there are no analog points. Both statuses are ignored.
        foreach (var task in _tasks.Values.Append(_analogTask).Where(task => task != 0))
        {
            _daqmx.StopTask(task);
            _daqmx.ClearTask(task);
        }

        // Emptying the maps makes Point refuse every address until the next Open, which numbers
        // the indices from 0 again.
        _tasks.Clear();
        _analogIndex.Clear();
        _analogTask = 0;
        _samples = null;
        _samplingFailure = null;
    }

    private ValueTask<AssetReading> Refuse(AssetTag tag, string cause)
    {
        // This refusal has no StillWaiting flag set, marking a failure rather than a pending
        // value.
        _refusals[tag.Name] = new AssetReadRefusal(cause);
        return new ValueTask<AssetReading>(new AssetReading(null));
    }

    /// <summary>A reading shaped as the type the tag declared.</summary>
    private static object Typed(object value, string? type) => (value, type) switch
    {
        (double number, "Float") => (float)number,
        (uint count, "Long" or "Int64") => (long)count,
        (uint count, "Double") => (double)count,
        _ => value,
    };

    /// <summary>
    /// An unlisted configuration maps to the runtime's default terminal setting.
    /// </summary>
    private static int Terminal(DaqmxTerminalConfiguration terminal) => terminal switch
    {
        DaqmxTerminalConfiguration.Differential => DaqmxConstants.TerminalDifferential,
        DaqmxTerminalConfiguration.ReferencedSingleEnded => DaqmxConstants.TerminalRse,
        DaqmxTerminalConfiguration.NonReferencedSingleEnded => DaqmxConstants.TerminalNrse,
        DaqmxTerminalConfiguration.PseudoDifferential => DaqmxConstants.TerminalPseudoDifferential,
        _ => DaqmxConstants.TerminalDefault,
    };

    /// <summary>
    /// Any type not listed, K included, maps to K.
    /// </summary>
    private static int Thermocouple(DaqmxThermocoupleType type) => type switch
    {
        DaqmxThermocoupleType.J => DaqmxConstants.ThermocoupleJ,
        DaqmxThermocoupleType.N => DaqmxConstants.ThermocoupleN,
        DaqmxThermocoupleType.R => DaqmxConstants.ThermocoupleR,
        DaqmxThermocoupleType.S => DaqmxConstants.ThermocoupleS,
        DaqmxThermocoupleType.T => DaqmxConstants.ThermocoupleT,
        DaqmxThermocoupleType.B => DaqmxConstants.ThermocoupleB,
        DaqmxThermocoupleType.E => DaqmxConstants.ThermocoupleE,
        _ => DaqmxConstants.ThermocoupleK,
    };
}
