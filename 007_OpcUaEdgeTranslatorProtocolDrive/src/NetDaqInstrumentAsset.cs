using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>One Fluke NetDAQ instrument as an <see cref="IAsyncAsset" />: its analog channels, its
/// digital lines and its totalizer, asked through the shared toolbox queue.</summary>
internal sealed partial class NetDaqInstrumentAsset : IAsyncAsset, IAssetReadDiagnostics
{
    internal const string DriverName = "Fluke NetDAQ";

    /// <summary>How long the instrument is waited for when it is busy, in milliseconds.</summary>
    internal const uint BusyWaitMs = 10000;
    private const int MaxQueueBatches = 40;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<int, Sample<float[]>> _scans = new();
    private readonly NetDaqToolboxQueue _queue;
    private readonly NetDaqInstruments _instruments;
    private readonly NetDaqEndpoint _endpoint;
    private readonly IReadOnlyList<NetDaqTagAddress> _points;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _freshness;
    private readonly TimeProvider _time;
    private readonly Action<NetDaqInstrumentAsset, NetDaqModel?>? _identified;
    private readonly RefusedTagAddressLog _refusals = new(DriverName);
    private Sample<uint>? _lines;
    private Sample<uint>? _totalizer;
    private NetDaqConfiguration? _configuration;
    private volatile bool _open;

    internal NetDaqInstrumentAsset(NetDaqToolboxQueue queue, NetDaqInstruments instruments,
        NetDaqEndpoint endpoint, IReadOnlyList<NetDaqTagAddress> points, TimeSpan interval,
        TimeSpan freshness, TimeProvider? time = null,
        Action<NetDaqInstrumentAsset, NetDaqModel?>? identified = null)
    {
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _instruments = instruments ?? throw new ArgumentNullException(nameof(instruments));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _points = points ?? throw new ArgumentNullException(nameof(points));
        _interval = interval;
        _freshness = freshness;
        _time = time ?? TimeProvider.System;
        _identified = identified;
    }

    /// <summary>What the instrument is once it has answered.</summary>
    public NetDaqModel? Model { get; private set; }

    /// <summary>The points the instrument refused, with their reasons.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> Faults => _configuration?.Faults
        ?? new Dictionary<string, string>(System.StringComparer.Ordinal);

    private uint BaseChannel => (uint)_endpoint.BaseChannel;

    public bool IsConnected => _open;

    /// <summary>The instrument is dialled when it is opened; connecting asks nothing of the device and
    /// changes nothing on it.</summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Not cancelled: the instrument is always hung up.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            var was = _open;
            _open = false;
            _scans.Clear();
            _lines = _totalizer = null;
            if (was)
            {
                await _queue.RunAsync(toolbox =>
                {
                    // Scans are stopped only while the instrument is still open; it is closed
                    // either way.
                    if (_instruments.IsOpen(BaseChannel))
                    {
                        toolbox.ScansEnable(BaseChannel, false);
                    }

                    _instruments.Close(toolbox, BaseChannel);
                }, CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            Model = null;
            _gate.Release();
        }

        // Raised outside the gate so the handler can call back into the asset without waiting on
        // itself.
        _identified?.Invoke(this, null);
    }

    /// <summary>Dials the instrument, reads back what it is and configures every requested point,
    /// before anything is read.</summary>
    /// <remarks>A point the instrument refuses is left out of the configuration with the instrument's
    /// own error; the rest are configured and read.</remarks>
    internal async Task OpenAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The whole open runs on the toolbox queue while the gate is held, so no read or write
            // sees a half-configured instrument.
            var (model, configuration) = await _queue.RunAsync(Open, cancellationToken)
                .ConfigureAwait(false);
            Model = model;
            _configuration = configuration;
            _scans.Clear();
            _lines = _totalizer = null;
            _open = true;
        }
        finally
        {
            _gate.Release();
        }

        // Raised outside the gate for the same reason as on disconnect.
        _identified?.Invoke(this, Model);
        AppLog.For(LogSource.Connector).Information(
            "Connected to the Fluke {Model} with base channel {BaseChannel} at {Host} (firmware {Firmware}) " +
            "with {Points} point(s), {Refused} of them refused, scanning every {Interval} at {Speed} speed",
            Model.DisplayName, BaseChannel, _endpoint.Host, Model.MainVersion,
            _points.Count, _configuration.Faults.Count, _interval, _endpoint.ScanSpeed);
    }

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        var point = PointOf(tag);
        var address = point.Address;
        // An address that failed to parse refuses with its parse error, without waiting for the
        // gate or the connection.
        if (address is null)
        {
            _refusals.RefuseRead(tag, point.Refusal!);
            return new AssetReading(null);
        }

        // After the address: a badly addressed tag refuses even while the device is being dialled.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A closed asset returns no value and logs no refusal, as the cause is the connection
            // and not the tag.
            if (!_open)
            {
                return new AssetReading(null);
            }

            // Refused when the instrument was configured.
            if (_configuration!.Faults.TryGetValue(point.Href, out var fault))
            {
                _refusals.RefuseRead(tag, fault);
                return new AssetReading(null);
            }

            object? value = address.Kind switch
            {
                NetDaqPointKind.Analog => await ReadAnalogAsync(tag, address, cancellationToken).ConfigureAwait(false),
                NetDaqPointKind.Totalizer => await ReadTotalizerAsync(tag, cancellationToken).ConfigureAwait(false),
                _ => await ReadLineAsync(tag, address, cancellationToken).ConfigureAwait(false)
            };
            return new AssetReading(value is null ? null : Typed(value, tag.Type));
        }
        finally
        {
            _gate.Release();
        }
    }

    public AssetReadRefusal ExplainMissingValue(AssetTag tag)
        => _refusals.Explain(tag);

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object? value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        var point = PointOf(tag);
        var address = point.Address;
        if (address is null)
        {
            return AssetWriteAnswer.Refused(
                _refusals.RefuseWrite(tag, point.Refusal!), WriteRefusal.For(
                    WriteRefusalReason.AddressNotWritable));
        }

        // After the address for the same reason as a read.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (!_open)
            {
                return AssetWriteAnswer.Refused(
                    _refusals.RefuseWrite(tag, "the instrument is not connected."),
                    WriteRefusal.For(WriteRefusalReason.NotConnected));
            }

            if (_configuration!.Faults.TryGetValue(point.Href, out var fault))
            {
                return AssetWriteAnswer.Refused(_refusals.RefuseWrite(tag, fault));
            }

            switch (address.Kind)
            {
                case NetDaqPointKind.Analog:
                    return AssetWriteAnswer.Refused(
                        _refusals.RefuseWrite(tag, "an analog channel is only read."),
                        WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint));

                case NetDaqPointKind.Totalizer:
                    // Clearing is the whole of what a client may do.
                    if (!IsZero(value))
                    {
                        return AssetWriteAnswer.Refused(_refusals.RefuseWrite(tag,
                            $"the totalizer is only set back to 0, not to '{value}'."),
                            WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
                    }

                    var cleared = await CallAsync(toolbox => toolbox.TotalizerClear(BaseChannel),
                        "flkTotalizerClear").ConfigureAwait(false);
                    // The held count is dropped so the next read asks the instrument, whether or
                    // not the clear succeeded.
                    _totalizer = null;
                    return cleared is null
                        ? AssetWriteAnswer.Delivered
                        : AssetWriteAnswer.Refused(_refusals.RefuseWrite(tag, cleared.Value.Detail),
                            WriteRefusal.Code(cleared.Value.Status));

                default:
                    if (!TryBoolean(value, out var high))
                    {
                        return AssetWriteAnswer.Refused(_refusals.RefuseWrite(tag,
                            $"a line or a relay takes true or false, not '{value}'."),
                            WriteRefusal.For(WriteRefusalReason.ValueNotAccepted));
                    }

                    var mask = LineBit(address);
                    // Only the addressed line's bit is in the mask, so the other lines keep their
                    // levels; a low level is written as 0 under that mask.
                    var failure = await CallAsync(toolbox => toolbox.DioSet(BaseChannel, mask,
                            high ? mask : 0), "flkDIOSet").ConfigureAwait(false);
                    // The held I/O word is dropped so the next read shows the new level, even
                    // after a failed set.
                    _lines = null;
                    return failure is null
                        ? AssetWriteAnswer.Delivered
                        : AssetWriteAnswer.Refused(_refusals.RefuseWrite(tag, failure.Value.Detail),
                            WriteRefusal.Code(failure.Value.Status));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The instrument takes no commands.</summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object?> inputArgs,
        CancellationToken cancellationToken)
        => Task.FromResult(new AssetActionAnswer("A Fluke NetDAQ instrument takes no commands.",
            new List<object?>()));

    /// <summary>Dials the instrument and configures the requested points, under the held gate.</summary>
    private (NetDaqModel Model, NetDaqConfiguration Configuration) Open(INetDaqToolbox toolbox)
    {
        var model = _instruments.Open(toolbox, BaseChannel, _endpoint.Host);
        try
        {
            // Firmware below 2.0 is not configured by Fluke's library; a 2680 series is not checked.
            if (!model.Is2680Series && model.MajorVersion is < 2)
            {
                throw new NetDaqException(
                    $"The {model.DisplayName} runs firmware {model.MainVersion}, older than 2.0, which " +
                    "Fluke's library does not configure; update the instrument's embedded software.");
            }

            return (model, Configure(toolbox, model));
        }
        catch
        {
            // The instrument is closed on any failure after it was dialled, so a failed open never
            // leaves it held; the exception still reaches the caller.
            _instruments.Close(toolbox, BaseChannel);
            throw;
        }
    }

    /// <summary>Configures the points the instrument has and leaves out the analog channels it refuses,
    /// until it takes the configuration; any other refusal ends the call.</summary>
    private NetDaqConfiguration Configure(INetDaqToolbox toolbox, NetDaqModel model)
    {
        var refused = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // Each pass either configures, throws, or refuses one more analog point, so at most one
        // pass per point plus a final pass is needed before every point has been tried; the loop
        // bound follows from that.
        for (var attempt = 0; attempt <= _points.Count; attempt++)
        {
            var configuration = NetDaqConfiguration.Build(model, _points, _endpoint.ScanSpeed,
                _interval, refused);
            var stopped = toolbox.ScansEnable(BaseChannel, false);
            // Stopping scans answers -5 when they were already stopped; only any other status is
            // treated as a failure.
            if (stopped != -5)
            {
                NetDaqInstruments.Fail(toolbox, "flkScansEnable", stopped);
            }
#pragma warning disable CA1806
            toolbox.BusyWait(BaseChannel, BusyWaitMs, out _);
#pragma warning restore CA1806
            var status = configuration.Is2680Series
                ? toolbox.JrConfigSet(BaseChannel, configuration.Bytes, out var error)
                : toolbox.ConfigSet(BaseChannel, 2, configuration.Bytes, out error);

            // A configuration error that names an analog channel not yet refused drops that
            // channel and sends the configuration again; the same channel is never refused twice,
            // so a repeated error on it falls through to the throw below.
            if (status == -2025
                && NetDaqConfiguration.ChannelOfError(configuration.Is2680Series, error) is { } bad
                && _points.FirstOrDefault(point =>
                    point.Kind == NetDaqPointKind.Analog && point.Channel == bad
                    && !refused.ContainsKey(point.ToString()!)) is { } point)
            {
                // The point is refused and the rest is configured without it.
                refused[point.ToString()!] = string.Create(CultureInfo.InvariantCulture,
                    $"the instrument refused the configuration of channel {bad} (configuration " +
                    $"error {NetDaqConfiguration.ErrorNumber(error)}: {toolbox.ErrorText(status)}).");
                continue;
            }

            // A configuration error that names no channel, or a channel already refused or not
            // analog, cannot be narrowed to one point and ends the open.
            if (status == -2025)
            {
                throw new NetDaqException(string.Create(CultureInfo.InvariantCulture,
                    $"The instrument refused its configuration (configuration error " +
                    $"{NetDaqConfiguration.ErrorNumber(error)}, 0x{error:X8}): {toolbox.ErrorText(status)}"));
            }

            NetDaqInstruments.Fail(toolbox,
                configuration.Is2680Series ? "flkJrConfigSet" : "flkConfigSet", status);

#pragma warning disable CA1806
            toolbox.BusyWait(BaseChannel, BusyWaitMs, out _);
#pragma warning restore CA1806
            // With no analog channel configured the scans are left stopped.
            if (configuration.HasAnalogChannels)
            {
                var started = toolbox.ScansEnable(BaseChannel, true);
                // Enabling scans answers -4 when they are already running; only any other status
                // is treated as a failure.
                if (started != -4)
                {
                    NetDaqInstruments.Fail(toolbox, "flkScansEnable", started);
                }
            }

            _instruments.Touch(BaseChannel);
            return configuration;
        }

        throw new NetDaqException("The instrument refused every configuration the driver sent.");
    }

    /// <summary>A channel's reading from its module's last scan, kept while fresh. A scan that holds
    /// another number of readings than the configuration drops the connection, so the instrument is
    /// configured again.</summary>
    private async Task<object?> ReadAnalogAsync(AssetTag tag, NetDaqTagAddress address, CancellationToken cancellationToken)
    {
        if (_configuration!.SlotOf(address.Channel) is not { } slot)
        {
            return RefuseRead(tag,
                "this channel is not in the instrument's configuration; the device reconnects with it.");
        }

        var (moduleIndex, position) = slot;
        var now = _time.GetUtcNow();
        if (!_scans.TryGetValue(moduleIndex, out var sample) || !sample.IsFresh(now, _freshness))
        {
            // The buffer is allocated per read because the queued call closes over it and fills it
            // on the queue's thread.
            var buffer = new byte[4096];
            var is2680 = _configuration.Is2680Series;
            var module = (uint)moduleIndex;
            var failure = await CallAsync(toolbox => is2680
                    ? toolbox.JrScansGetLast(BaseChannel, module, buffer)
                    : NewestQueuedScan(toolbox, BaseChannel, buffer),
                is2680 ? "flkJrScansGetLast" : "flkScansGet", cancellationToken).ConfigureAwait(false);
            var readings = failure is null ? NetDaqScan.Readings(is2680, buffer) : null;
            // Only the queued path treats a scan with no readings as an empty queue; the 2680 path
            // has no queue and leaves the readings empty.
            if (failure is null && readings is null && !is2680)
            {
                // The held scan stands in when none was queued.
                readings = sample?.Value;
            }

            var expected = _configuration.ReadingsPerModule.TryGetValue(moduleIndex, out var count) ? count : 0;
            var reason = failure?.Detail;
            // A failed call keeps its own reason, and the count check runs only on readings that
            // arrived.
            if (reason is null && readings is not null && readings.Length != expected)
            {
                reason = string.Create(CultureInfo.InvariantCulture,
                    $"the instrument's last scan holds {readings.Length} reading(s), and its configuration " +
                    $"{expected}; the device reconnects to configure it again.");
                // Dropping the connection here makes the device open again and send a fresh
                // configuration. The refusal is still stored with the sample, so reads of this
                // module refuse until it ages out.
                _open = false;
            }

            sample = new Sample<float[]>(now, readings, reason);
            _scans[moduleIndex] = sample;
        }

        // A position past the end of the readings, or a missing scan, reads as no value without
        // logging a refusal.
        return sample.Failure is not null
            ? RefuseRead(tag, sample.Failure)
            : sample.Value is { } values && position < values.Length
                ? (double)values[position]
                : null;
    }

    /// <summary>Drains the instrument's scan queue into the newest scan: 1 when a scan was taken, 0 when
    /// none was queued, or the toolbox's error.</summary>
    private static int NewestQueuedScan(INetDaqToolbox toolbox, uint baseChannel, byte[] scan)
    {
        var buffer = new byte[10812];
        var received = 0;
        // At most MaxQueueBatches batches of up to 100 scans are drained per read, so a queue that
        // keeps filling cannot hold the read forever.
        for (var batches = 0; batches < MaxQueueBatches; batches++)
        {
            var answered = toolbox.ScansGet(baseChannel, 100, buffer);
            if (answered < 0)
            {
                return answered;
            }

            // An empty batch, or a batch with no scan taken, ends the drain and keeps whatever was
            // taken so far.
            if (answered == 0 || !NetDaqScan.TakeNewest(buffer, scan, out var complete))
            {
                break;
            }

            received = 1;
            // A complete count of 0 means the batch emptied the queue, so no further batch is
            // asked for.
            if (complete == 0)
            {
                break;
            }
        }

        // Nothing queued keeps the scan the read already holds.
        return received;
    }

    /// <summary>None when the call succeeded; otherwise the failure's detail and its status. A lost
    /// connection or a timeout throws.</summary>
    private async Task<(string Detail, string Status)?> CallAsync(Func<INetDaqToolbox, int> call,
        string function, CancellationToken cancellationToken = default)
    {
        var (status, text) = await _queue.RunAsync(toolbox =>
        {
            _instruments.Touch(BaseChannel);
            var answer = call(toolbox);
            // Busy is answered once with a wait and one more call; a second busy reply is returned
            // like any other failure.
            if (answer == -3)
            {
                // Busy: wait once and ask again.
#pragma warning disable CA1806
                toolbox.BusyWait(BaseChannel, BusyWaitMs, out _);
#pragma warning restore CA1806
                answer = call(toolbox);
            }

            // The error text is fetched on the queue, while the toolbox is still held, and only
            // for a negative status.
            return (answer, answer < 0 ? toolbox.ErrorText(answer) : string.Empty);
        }, cancellationToken).ConfigureAwait(false);
        if (status >= 0)
        {
            return null;
        }

        var detail = text.Length == 0 ? "no description" : text;
        // A lost connection marks the asset closed before throwing, so later reads return nothing
        // until it is opened again.
        if (NetDaqErrors.IsConnectionLost(status))
        {
            _open = false;
            throw new NetDaqException(function, status, detail);
        }

        if (NetDaqErrors.IsTimeout(status))
        {
            throw new TimeoutException(string.Create(CultureInfo.InvariantCulture,
                $"The Fluke instrument with base channel {BaseChannel} did not answer {function} in " +
                $"time: {detail}"));
        }

        // For example a status of -12 yields a detail ending in "(name -12)" and a status of
        // "Fluke -12".
        return (string.Create(CultureInfo.InvariantCulture,
                $"{detail} ({NetDaqErrors.NameOf(status)} {status})"),
            string.Create(CultureInfo.InvariantCulture, $"Fluke {status}"));
    }

    /// <summary>The instrument's totalizer count, kept while fresh, or the refusal.</summary>
    private async Task<object?> ReadTotalizerAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        if (_totalizer is null || !_totalizer.IsFresh(now, _freshness))
        {
            uint total = 0;
            var is2680 = _configuration!.Is2680Series;
            var failure = await CallAsync(toolbox => is2680
                    ? toolbox.JrTotalizerGet(BaseChannel, out total, out _)
                    : toolbox.TotalizerGet(BaseChannel, out total),
                is2680 ? "flkJrTotalizerGet" : "flkTotalizerGet",
                cancellationToken).ConfigureAwait(false);
            _totalizer = new Sample<uint>(now, total, failure?.Detail);
        }

        return _totalizer.Failure is not null
            ? RefuseRead(tag, _totalizer.Failure)
            : _totalizer.Value;
    }

    /// <summary>Whether a digital line is set, from the instrument's I/O word kept while fresh, or the
    /// refusal.</summary>
    private async Task<object?> ReadLineAsync(AssetTag tag, NetDaqTagAddress address, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        var levels = _lines;
        if (levels is null || !levels.IsFresh(now, _freshness))
        {
            uint word = 0;
            var failure = await CallAsync(toolbox => toolbox.DioGet(BaseChannel, out word),
                "flkDIOGet", cancellationToken).ConfigureAwait(false);
            levels = new Sample<uint>(now, word, failure?.Detail);
            _lines = levels;
        }

        return levels.Failure is not null
            ? RefuseRead(tag, levels.Failure)
            : (levels.Value & LineBit(address)) != 0;
    }

    /// <summary>Logs why a read yields nothing, once per tag, and yields nothing.</summary>
    private object? RefuseRead(AssetTag tag, string reason)
    {
        _refusals.RefuseRead(tag, reason);
        return null;
    }

    /// <summary>The bit of a line in the instrument's digital I/O word; a relay's bits begin at
    /// bit 24.</summary>
    internal static uint LineBit(NetDaqTagAddress address)
        => address.Kind == NetDaqPointKind.Relay
            ? 1u << (24 + address.Line)
            : 1u << address.Line;

    /// <summary>Shapes an instrument reading as the type the model declared, so the value a client reads
    /// matches the variable.</summary>
    private static object? Typed(object value, string? type) => value switch
    {
        double number => type == "Float" ? (object)(float)number : number,
        uint count => type switch
        {
            "Double" => (object)(double)count,
            "Float" => unchecked((float)count),
            _ => unchecked((long)count)
        },
        _ => value
    };

    /// <summary>Whether a written value is the number 0 (or its text), the one value a totalizer takes.</summary>
    private static bool IsZero(object? value)
    {
        try
        {
            return value is not null and not bool
                && Convert.ToDouble(value, CultureInfo.InvariantCulture) == 0;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>A written level: a Boolean, its text, or a number (nonzero is high).</summary>
    private static bool TryBoolean(object? value, out bool high)
    {
        switch (value)
        {
            case bool flag:
                high = flag;
                return true;
            case string text when bool.TryParse(text, out high):
                return true;
            case null:
                high = false;
                return false;
        }

        try
        {
            high = Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            high = false;
            return false;
        }
    }

    private static ParsedPoint PointOf(AssetTag tag) => tag.ReadAddressOnce(ParsedPoint.Of);

    /// <summary>One tag's address, parsed once.</summary>
    private sealed record ParsedPoint(NetDaqTagAddress? Address, string Href, string? Refusal)
    {
        /// <summary>The address, or the reason it is unusable; only the read that refuses logs it.</summary>
        public static ParsedPoint Of(string href)
        {
            try
            {
                var address = NetDaqTagAddress.Parse(href);
                // The key is the parsed address's own text, so two spellings of one address share
                // the same refusal entry.
                return new ParsedPoint(address, address.ToString()!, null);
            }
            catch (FormatException refusal)
            {
                return new ParsedPoint(null, href, refusal.Message);
            }
        }
    }

    /// <summary>What the device delivered for a source at an instant, or why there was nothing to take.</summary>
    private sealed record Sample<T>(DateTimeOffset ReadAt, T? Value, string? Failure)
    {
        /// <summary>Fresh enough that the device need not be asked again; a failure ages like a value, so
        /// a held refusal expires with the rest.</summary>
        public bool IsFresh(DateTimeOffset now, TimeSpan freshness) => now - ReadAt < freshness;
    }
}
