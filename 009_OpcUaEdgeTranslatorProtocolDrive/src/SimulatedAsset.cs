using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    public class SimulatedAsset : IAsyncAsset, IAssetReadDiagnostics
    {
        private const string BaselineArg = "baseline";
        private const string HoldArg = "hold";
        private const string WarmupArg = "warmup";
        private const string OutageArg = "outage";
        private const string OutageEveryArg = "outageEvery";
        private const double DefaultHoldSeconds = 10.0;
        private const double DefaultOutageEverySeconds = 60.0;
        private readonly TimeProvider _time;
        private readonly DateTime _startedUtc;
        private DateTime _connectedUtc;

        public SimulatedAsset()
            : this(TimeProvider.System)
        {
        }

        // One shared bookkeeping for every refused point of this driver.
        private readonly RefusedTagAddressLog _refusedPoints = new("Simulated");

        // Why a point in an outage gave no value, kept for ExplainMissingValue
        // together with the address it was read on.
        private readonly ConcurrentDictionary<string, SilentPoint> _silent =
            new ConcurrentDictionary<string, SilentPoint>(StringComparer.Ordinal);

        // The signals a Simulated station generates, and what each reads as:
        //
        //   Sine, Ramp, RandomWalk, Counter  a number of the point's type
        //   Toggle                           a Boolean, alternating each second
        //   EnumTick  a String               one of the point's `values`
        //   Clock                            the instant of the read, as a DateTime
        //   Identifier                       a fresh Guid per read
        //   RandomBytes                      an 8 byte ByteString per read
        //
        // A SetpointHold holds the client's write — its 'default' until the
        // first. A Pulse reads a written value until its hold has elapsed,
        // then its baseline again (see CurrentPulse).

        private readonly ConcurrentDictionary<string, object> _overrides =
            new ConcurrentDictionary<string, object>(StringComparer.Ordinal);

        private readonly ConcurrentDictionary<string, PulseEpisode> _pulses =
            new ConcurrentDictionary<string, PulseEpisode>(StringComparer.Ordinal);

        private readonly ConcurrentDictionary<string, long> _counters =
            new ConcurrentDictionary<string, long>(StringComparer.Ordinal);

        private readonly ConcurrentDictionary<string, double> _walks =
            new ConcurrentDictionary<string, double>(StringComparer.Ordinal);

        public SimulatedAsset(TimeProvider time)
        {
            _time = time ?? throw new ArgumentNullException(nameof(time));
            _startedUtc = _time.GetUtcNow().UtcDateTime;
        }

        public bool IsConnected { get; private set; }

        public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
        {
            // Failures are returned inside the task rather than thrown, so callers see every error
            // the same way. Cancellation is reported as cancelled only when this token asked for
            // it.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                Connect(ipAddress);
                return Task.CompletedTask;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled(cancellationToken);
            }
            catch (Exception exception)
            {
                return Task.FromException(exception);
            }
        }

        internal void Connect(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                throw new ArgumentException("Host must be provided.", nameof(ipAddress));
            }

            // A reconnect restarts both the warmup and the outage cycle.
            _connectedUtc = _time.GetUtcNow().UtcDateTime;
            IsConnected = true;
        }

        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null tag comes back as a faulted task, not as a thrown exception.
        /// </summary>
        public ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                ArgumentNullException.ThrowIfNull(tag);

                // Only a read still inside its warmup goes async; every other read completes
                // synchronously without allocating a task.
                return WarmupEnds(tag) is { } readyUtc
                    ? WarmUpThenReadAsync(tag, readyUtc, cancellationToken)
                    : new ValueTask<AssetReading>(new AssetReading(Read(tag)));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return ValueTask.FromCanceled<AssetReading>(cancellationToken);
            }
            catch (Exception exception)
            {
                return ValueTask.FromException<AssetReading>(exception);
            }
        }

        // The one read path: every reader of the station comes here, so every
        // reader sees the same values.
        private object? Read(AssetTag tag)
        {
            ArgumentNullException.ThrowIfNull(tag);
            if (!IsConnected)
            {
                throw new InvalidOperationException("SimulatedAsset is not connected.");
            }

            // A point's silence is forgotten on every read, and kept again
            // below only while it is still in an outage.
            _silent.TryRemove(tag.Name, out SilentPoint? previous);

            if (!TryParseDataType(tag, out OpcUaDataType type))
            {
                return null;
            }

            if (!TryParseSignalKind(tag, out SimulatedSignalKind kind, out string? kindRefusal))
            {
                _refusedPoints.RefuseRead(tag, kindRefusal);
                return null;
            }

            IReadOnlyDictionary<string, string> args = AddressArgs(tag);
            DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
            // Sine, Ramp, Toggle and EnumTick run on time since construction. Warmup and outages
            // run on time since the last connect.
            double elapsedSeconds = (nowUtc - _startedUtc).TotalSeconds;
            if (IsInOutage(args, nowUtc, out double outageSeconds, out double everySeconds))
            {
                // A null address is stored as empty, and ExplainMissingValue compares it the same
                // way.
                string refusedPointAddress = tag.Address ?? string.Empty;
                // The same note object is kept while the address is unchanged, so repeated silent
                // reads do not rebuild the refusal text.
                _silent[tag.Name] = previous is not null
                    && string.Equals(previous.Address, refusedPointAddress, StringComparison.Ordinal)
                    ? previous
                    : new SilentPoint(refusedPointAddress, OutageRefusal(refusedPointAddress, outageSeconds, everySeconds));
                return null;
            }

            // The answer per kind. A kind whose value is a fixed shape refuses
            // a declared type that cannot hold it through Accepts or
            // AcceptsNumeric, and yields no value.
            switch (kind)
            {
                case SimulatedSignalKind.SetpointHold:
                    // The client's write is held and read back as written;
                    // before the first, the point reads its 'default'.
                    return _overrides.TryGetValue(tag.Name, out object? overridden)
                        ? overridden
                        : ParseTyped(args, "default", type, nowUtc);

                // Pulse is not type-checked here. The value read is whatever was written or the
                // parsed baseline.
                case SimulatedSignalKind.Pulse:
                    return CurrentPulse(tag.Name, args, type, nowUtc);

                case SimulatedSignalKind.Sine:
                    if (!AcceptsNumeric(tag, kind, type))
                    {
                        return null;
                    }
                    return CoerceNumeric(Sine(tag.Name, elapsedSeconds, args), type);

                case SimulatedSignalKind.Ramp:
                    if (!AcceptsNumeric(tag, kind, type))
                    {
                        return null;
                    }
                    return CoerceNumeric(Ramp(tag.Name, elapsedSeconds, args), type);

                case SimulatedSignalKind.RandomWalk:
                    if (!AcceptsNumeric(tag, kind, type))
                    {
                        return null;
                    }
                    return CoerceNumeric(RandomWalk(tag.Name, args), type);

                case SimulatedSignalKind.Counter:
                    if (!AcceptsNumeric(tag, kind, type))
                    {
                        return null;
                    }
                    return CoerceNumeric(NextCount(tag.Name, args), type);

                case SimulatedSignalKind.ToggleBool:
                    if (!Accepts(tag, kind, type, OpcUaDataType.Boolean))
                    {
                        return null;
                    }
                    // True in even seconds and false in odd ones.
                    return (long)elapsedSeconds % 2 == 0;

                case SimulatedSignalKind.EnumString:
                    if (!Accepts(tag, kind, type, OpcUaDataType.String))
                    {
                        return null;
                    }
                    return NextEnumString(args, elapsedSeconds);

                case SimulatedSignalKind.Clock:
                    if (!Accepts(tag, kind, type, OpcUaDataType.DateTime))
                    {
                        return null;
                    }
                    return nowUtc;

                case SimulatedSignalKind.RandomGuid:
                    if (!Accepts(tag, kind, type, OpcUaDataType.Guid))
                    {
                        return null;
                    }
                    return Guid.NewGuid();

                case SimulatedSignalKind.RandomBytes:
                    if (!Accepts(tag, kind, type, OpcUaDataType.ByteString))
                    {
                        return null;
                    }
                    return RandomBytes();

                default:
                    _refusedPoints.RefuseRead(tag, $"this station has no generator for the signal '{kind}'.");
                    return null;
            }
        }

        // The reason a read of the point gave no value: its outage, while the
        // note was taken on the address the point still has, and otherwise the
        // refusal log's explanation.
        public AssetReadRefusal ExplainMissingValue(AssetTag tag)
        {
            // An outage note counts only while the point keeps the address it went silent on.
            // Otherwise the refusal log explains.
            return _silent.TryGetValue(tag.Name, out SilentPoint? silent)
                && string.Equals(silent.Address, tag.Address ?? string.Empty, StringComparison.Ordinal)
                ? silent.Refusal
                : _refusedPoints.Explain(tag);
        }

        private bool IsInOutage(IReadOnlyDictionary<string, string> args, DateTime nowUtc,
            out double outageSeconds, out double everySeconds)
        {
            everySeconds = 0.0;
            if (NumberArg(args, OutageArg) is not { } outage || outage <= 0.0)
            {
                outageSeconds = 0.0;
                return false;
            }

            outageSeconds = outage;
            // A missing or non-positive 'outageEvery' falls back to 60 s.
            everySeconds = NumberArg(args, OutageEveryArg) is { } every && every > 0.0
                ? every
                : DefaultOutageEverySeconds;
            // An outage as long as its cycle or longer leaves no time to answer, so the point is
            // always silent.
            if (outageSeconds >= everySeconds)
            {
                return true;
            }

            double elapsed = Math.Max(0.0, (nowUtc - _connectedUtc).TotalSeconds);
            // The silent window is the last outageSeconds of each cycle, counted from the
            // connection. For example, an outage of 5 in every 60 is silent from 55 to 60 s, 115
            // to 120 s, and so on.
            return elapsed % everySeconds >= everySeconds - outageSeconds;
        }

        private static AssetReadRefusal OutageRefusal(string address, double outageSeconds, double everySeconds) =>
            new AssetReadRefusal(
                $"The Simulated driver is not answering the address '{address}': it declares an outage of " +
                $"{outageSeconds.ToString(CultureInfo.InvariantCulture)} s in every " +
                $"{everySeconds.ToString(CultureInfo.InvariantCulture)} s.");

        // The instant at which a point's declared warmup ends, or null for a
        // read that may be answered at once: a station not connected, a type
        // or signal not known, no warmup declared, or the warmup over.
        private DateTime? WarmupEnds(AssetTag tag)
        {
            // Unknown types or signals are not held back by a warmup. They reach Read at once and
            // are refused there with their reason.
            if (!IsConnected
                || !Enum.TryParse(tag.Type, true, out OpcUaDataType _)
                || !Enum.TryParse(tag.Entity, true, out SimulatedSignalKind _)
                || NumberArg(AddressArgs(tag), WarmupArg) is not { } warmupSeconds
                || warmupSeconds <= 0.0)
            {
                return null;
            }

            // Warmup counts from the last Connect, so reconnecting starts it again.
            DateTime readyUtc = _connectedUtc.AddSeconds(warmupSeconds);
            return _time.GetUtcNow().UtcDateTime < readyUtc ? readyUtc : null;
        }

        private async ValueTask<AssetReading> WarmUpThenReadAsync(AssetTag tag, DateTime readyUtc, CancellationToken cancellationToken)
        {
            // The clock is polled every 50 ms rather than waiting once, so an injected
            // TimeProvider that advances is noticed. A disconnect during the wait fails the read.
            while (_time.GetUtcNow().UtcDateTime < readyUtc)
            {
                if (!IsConnected)
                {
                    throw new InvalidOperationException("SimulatedAsset is not connected.");
                }
                // Cancellation during the wait surfaces as a cancelled read.
                await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
            }

            return new AssetReading(Read(tag));
        }

        public Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object? value, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(Write(tag, value, out string? refusal, out WriteRefusal? coded)
                    ? AssetWriteAnswer.Delivered
                    : AssetWriteAnswer.Refused(refusal, coded));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<AssetWriteAnswer>(cancellationToken);
            }
            catch (Exception exception)
            {
                return Task.FromException<AssetWriteAnswer>(exception);
            }
        }

        private bool Write(AssetTag tag, object? value, out string? refusal, out WriteRefusal? coded)
        {
            ArgumentNullException.ThrowIfNull(tag);
            refusal = null;
            coded = null;
            if (!IsConnected)
            {
                throw new InvalidOperationException("SimulatedAsset is not connected.");
            }

            if (!TryParseSignalKind(tag, out SimulatedSignalKind kind, out string? kindRefusal))
            {
                refusal = _refusedPoints.RefuseWrite(tag, kindRefusal);
                // An unknown signal is reported as a bad address; a known but non-writable one is
                // reported as read only.
                coded = WriteRefusal.For(WriteRefusalReason.AddressNotWritable);
                return false;
            }

            if (kind is SimulatedSignalKind.Pulse)
            {
                // A pulse: the value is held for the point's 'hold', from this
                // moment on (see CurrentPulse). A new write replaces an episode
                // in progress with one of its own.
                DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
                // The hold is read from the address at write time, so changing 'hold' later does
                // not affect an episode already running.
                double holdSeconds = HoldSeconds(AddressArgs(tag));
                // The hold runs from the write instant. A later write replaces the episode, so
                // writing again restarts the hold.
                _pulses[tag.Name] = new PulseEpisode(value, nowUtc.AddSeconds(holdSeconds));
                return true;
            }

            if (kind is not SimulatedSignalKind.SetpointHold)
            {
                refusal = _refusedPoints.RefuseWrite(tag,
                    $"the {kind} signal is read only, and only a SetpointHold or a Pulse point takes a write.");
                coded = WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint);
                return false;
            }

            // A set value reads back unchanged.
            _overrides[tag.Name] = value;
            return true;
        }

        public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object?> inputArgs, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                IList<object?> outputArgs = new List<object?>();
                return Task.FromResult(new AssetActionAnswer(ExecuteAction(method, ref outputArgs), outputArgs));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<AssetActionAnswer>(cancellationToken);
            }
            catch (Exception exception)
            {
                return Task.FromException<AssetActionAnswer>(exception);
            }
        }

        private string? ExecuteAction(MethodState method, ref IList<object?> outputArgs)
        {
            ArgumentNullException.ThrowIfNull(method);
            if (!IsConnected)
            {
                throw new InvalidOperationException("SimulatedAsset is not connected.");
            }

            // The station keeps no state to change, so a method it serves
            // simply answers with its own name.
            string localName = method.BrowseName?.Name ?? string.Empty;
            // The same text is both the output argument and the answer.
            outputArgs = new List<object?> { $"simulated:{localName}:ok" };
            return $"simulated:{localName}:ok";
        }

        // ---- the signals ---------------------------------------------------

        // A sine around a midpoint of its own per point. Optional address
        // arguments: 'period' (seconds), 'phase' (degrees), 'min' and 'max';
        // given min or max the value is clipped into that range.
        private static double Sine(string tagName, double elapsedSeconds, IReadOnlyDictionary<string, string> args)
        {
            // The hash is masked to 31 bits, so it is never negative and every "hash % n" below
            // stays in 0..n-1.
            int hash = StableHash(tagName);

            // Varied deterministically per point, so equal names still read
            // alike on every host and every run.
            double amplitude = DefaultHoldSeconds + hash % 40;
            // For example, hash % 40 = 5 and hash % 30 = 12 give an amplitude of 15 around a
            // midpoint of 32, so the wave spans 17..47. The amplitude's base reuses
            // DefaultHoldSeconds (10) only as a number; changing the pulse hold default also
            // changes this.
            double midpoint = 20 + hash % 30;

            double midpoint1 = NumberArg(args, "min") ?? midpoint - amplitude;
            double midpoint2 = NumberArg(args, "max") ?? midpoint + amplitude;
            // Swapped so that min > max still gives a valid band rather than a negative amplitude.
            if (midpoint2 < midpoint1)
            {
                (midpoint1, midpoint2) = (midpoint2, midpoint1);
            }

            // For example, min=0 and max=100 give an amplitude of 50 around an offset of 50.
            double amplitude2 = (midpoint2 - midpoint1) / 2.0;
            double offset = midpoint1 + amplitude2;

            // Periods of 1 ms or less are ignored. The default frequency is 0.05..0.24 Hz, which
            // is a period of about 4 to 20 seconds.
            double frequency = NumberArg(args, "period") is { } declaredPeriod && declaredPeriod > 1e-3
                ? 1.0 / declaredPeriod
                : 0.05 + (hash >> 4) % 20 * 0.01;
            double phase = (NumberArg(args, "phase") ?? hash % 360) * Math.PI / 180.0;

            // A slow wave with a small ripple at seven times its frequency.
            double slow = amplitude2 * Math.Sin(2.0 * Math.PI * frequency * elapsedSeconds + phase);
            // The ripple adds up to 5% of the amplitude, so the sum can overshoot the band by that
            // much. With min=0 and max=100 it can reach -5 or 105. That is why the result is
            // clamped below when a bound is given.
            double ripple = amplitude2 * 0.05 * Math.Sin(2.0 * Math.PI * frequency * 7.0 * elapsedSeconds);
            double value = offset + slow + ripple;
            // Without min or max, no clamp is applied, so the hash-derived band can be exceeded by
            // the ripple.
            return args.ContainsKey("min") || args.ContainsKey("max") ? Math.Clamp(value, midpoint1, midpoint2) : value;
        }

        private static double? NumberArg(IReadOnlyDictionary<string, string> args, string name) =>
            args.TryGetValue(name, out string? text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : null;

        // A triangle wave between bounds fixed per point. Optional address
        // arguments: 'period' (seconds), 'min' and 'max'.
        private static double Ramp(string tagName, double elapsedSeconds, IReadOnlyDictionary<string, string> args)
        {
            int hash = StableHash(tagName);

            // Unless the address gives them, the period is 10..59 s and the span is 10..49 above a
            // minimum of 20..49.
            double period = NumberArg(args, "period") is { } declaredPeriod && declaredPeriod > 1e-3 ? declaredPeriod : 10.0 + hash % 50;
            double minimum = NumberArg(args, "min") ?? 20 + hash % 30;
            double maximum = NumberArg(args, "max") ?? minimum + (10.0 + hash % 40);

            // For example, with a period of 10 s at 12.5 s elapsed, the phase is 0.25 and the wave
            // is 0.5, so the value is halfway up. At 17.5 s it is halfway down again.
            double phase = (elapsedSeconds % period) / period;
            double wave = phase < 0.5 ? phase * 2.0 : (1.0 - phase) * 2.0;
            return minimum + wave * (maximum - minimum);
        }

        // Moves by a random step per read, with a mild pull back towards its
        // 'default' (50 when absent).
        private double RandomWalk(string tagName, IReadOnlyDictionary<string, string> args)
        {
            double center = args.TryGetValue("default", out string? text)
                            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : 50.0;
            // The step is 1% of the centre but never below 0.5. A default of 200 moves by up to ±2
            // per read, and a default of 0 by up to ±0.5.
            double step = Math.Max(0.5, Math.Abs(center) * 0.01);
            // The first read of a point returns the centre itself. Later reads move from the last
            // value, and the 5% pull keeps the walk from drifting away for good.
            return _walks.AddOrUpdate(
                tagName,
                _ => center,
                (_, previous) =>
                {
                    double move = (Random.Shared.NextDouble() * 2.0 - 1.0) * step;
                    double pull = (center - previous) * 0.05;
                    return previous + move + pull;
                });
        }

        private double NextCount(string tagName, IReadOnlyDictionary<string, string> args)
        {
            long start = args.TryGetValue("default", out string? text)
                         && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
                ? value
                : 0;
            // The first read returns 'default' (or 0); each later read adds one. The count is kept
            // per point name and is returned as a double for CoerceNumeric.
            return _counters.AddOrUpdate(tagName, _ => start, (_, previous) => previous + 1);
        }

        // The value a Pulse point reads right now: the pulsed value while an
        // episode's hold has not yet passed, and the baseline the rest of the
        // time.
        private object? CurrentPulse(string tagName, IReadOnlyDictionary<string, string> args,
            OpcUaDataType type, DateTime nowUtc)
        {
            // Once the hold has passed, the episode stays stored but is ignored, so the baseline
            // reads again.
            return _pulses.TryGetValue(tagName, out PulseEpisode? episode) && nowUtc < episode.EndsUtc
                ? episode.Value
                : ParseTyped(args, BaselineArg, type, nowUtc);
        }

        // The hold of a pulse, from 'hold': absent, unparsable or non-positive
        // means the default.
        private static double HoldSeconds(IReadOnlyDictionary<string, string> args) =>
            NumberArg(args, HoldArg) is { } held && held > 0.0 ? held : DefaultHoldSeconds;

        // Three seconds per value, from 'values' (separated by ';') or
        // Run -> Stop -> Pause -> Run.
        private static string NextEnumString(IReadOnlyDictionary<string, string> args, double elapsedSeconds)
        {
            string[] values = args.TryGetValue("values", out string? text) && !string.IsNullOrEmpty(text)
                ? text.Split(';', StringSplitOptions.RemoveEmptyEntries)
                : DefaultEnumValues;
            // A 'values' of only separators splits into nothing; this falls back rather than
            // dividing by zero below.
            if (values.Length == 0)
            {
                values = DefaultEnumValues;
            }

            // Each value lasts three seconds, counted from construction. For example, at 7 s with
            // three values, 7/3 = 2, so index 2 ("Pause") is returned.
            int index = (int)((long)(elapsedSeconds / 3.0) % values.Length);
            return values[index];
        }

        private static byte[] RandomBytes()
        {
            var value = new byte[8];
            Random.Shared.NextBytes(value);
            return value;
        }

        private static bool IsNumeric(OpcUaDataType type) => type
            is OpcUaDataType.SByte
            or OpcUaDataType.Byte
            or OpcUaDataType.Int16
            or OpcUaDataType.UInt16
            or OpcUaDataType.Int32
            or OpcUaDataType.UInt32
            or OpcUaDataType.Int64
            or OpcUaDataType.UInt64
            or OpcUaDataType.Float
            or OpcUaDataType.Double;

        private bool AcceptsNumeric(AssetTag tag, SimulatedSignalKind kind, OpcUaDataType type)
        {
            if (IsNumeric(type))
            {
                return true;
            }
            Refuse(tag, kind, type, "a number");
            return false;
        }

        private bool Accepts(AssetTag tag, SimulatedSignalKind kind, OpcUaDataType actual, OpcUaDataType expected)
        {
            if (actual == expected)
            {
                return true;
            }
            Refuse(tag, kind, actual, $"a value of type {expected}");
            return false;
        }

        // A point declaring a type its signal does not produce earns a
        // refusal that names the conflict, and yields no value.
        private void Refuse(AssetTag tag, SimulatedSignalKind kind, OpcUaDataType type, string produces)
        {
            _refusedPoints.RefuseRead(tag, $"the {kind} signal produces {produces}, and this point declares the type {type}.");
        }

        private static object? CoerceNumeric(double value, OpcUaDataType type) =>
            ValueConversion.CoerceToOpcUaType(value, type);

        // The address argument under the key, parsed as the declared type;
        // absent or unparsable gives that type's zero (the read instant for a
        // DateTime).
        private static object ParseTyped(IReadOnlyDictionary<string, string> args, string key, OpcUaDataType type, DateTime nowUtc)
        {
            args.TryGetValue(key, out string? text);
            bool hasText = !string.IsNullOrEmpty(text);
            CultureInfo culture = CultureInfo.InvariantCulture;
            switch (type)
            {
                case OpcUaDataType.Boolean:
                    // Only "true" (in any case) or "1" reads as true; anything else is false.
                    return hasText && (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1");
                case OpcUaDataType.SByte:
                    return hasText && sbyte.TryParse(text, NumberStyles.Integer, culture, out sbyte sbyteValue) ? sbyteValue : (sbyte)0;
                case OpcUaDataType.Byte:
                    return hasText && byte.TryParse(text, NumberStyles.Integer, culture, out byte byteValue) ? byteValue : (byte)0;
                case OpcUaDataType.Int16:
                    return hasText && short.TryParse(text, NumberStyles.Integer, culture, out short shortValue) ? shortValue : (short)0;
                case OpcUaDataType.UInt16:
                    return hasText && ushort.TryParse(text, NumberStyles.Integer, culture, out ushort ushortValue) ? ushortValue : (ushort)0;
                case OpcUaDataType.Int32:
                    return hasText && int.TryParse(text, NumberStyles.Integer, culture, out int intValue) ? intValue : 0;
                case OpcUaDataType.UInt32:
                    return hasText && uint.TryParse(text, NumberStyles.Integer, culture, out uint uintValue) ? uintValue : 0u;
                case OpcUaDataType.Int64:
                    return hasText && long.TryParse(text, NumberStyles.Integer, culture, out long longValue) ? longValue : 0L;
                case OpcUaDataType.UInt64:
                    return hasText && ulong.TryParse(text, NumberStyles.Integer, culture, out ulong ulongValue) ? ulongValue : 0UL;
                case OpcUaDataType.Float:
                    return hasText && float.TryParse(text, NumberStyles.Float, culture, out float floatValue) ? floatValue : 0f;
                case OpcUaDataType.Double:
                    return hasText && double.TryParse(text, NumberStyles.Float, culture, out double doubleValue) ? doubleValue : 0.0;
                case OpcUaDataType.String:
                    return text ?? string.Empty;
                case OpcUaDataType.DateTime:
                    // Parsed instants are adjusted to UTC. A missing or unparsable value gives the
                    // read instant, not DateTime.MinValue.
                    return hasText && DateTime.TryParse(text, culture, DateTimeStyles.AdjustToUniversal, out DateTime dateValue) ? dateValue : nowUtc;
                case OpcUaDataType.Guid:
                    return hasText && Guid.TryParse(text, out Guid guidValue) ? guidValue : Guid.Empty;
                case OpcUaDataType.ByteString:
                    // Text is taken as UTF-8 bytes, not decoded from any encoding.
                    return hasText ? Encoding.UTF8.GetBytes(text!) : Array.Empty<byte>();
                default:
                    throw new NotSupportedException($"No default conversion for '{type}'.");
            }
        }

        // The point's declared type, or false with a refusal naming it.
        private bool TryParseDataType(AssetTag tag, out OpcUaDataType type)
        {
            if (Enum.TryParse(tag.Type, true, out type))
            {
                return true;
            }

            // The raw declared type is quoted so that the refusal shows exactly what the point
            // declared.
            _refusedPoints.RefuseRead(tag, "'" + tag.Type + "' is not a data type this station knows.");
            return false;
        }

        private static bool TryParseSignalKind(
            AssetTag tag,
            out SimulatedSignalKind kind,
            [NotNullWhen(false)] out string? refusal)
        {
            if (Enum.TryParse(tag.Entity, true, out kind))
            {
                refusal = null;
                return true;
            }

            refusal = "'" + tag.Entity + "' is not a signal this station generates.";
            return false;
        }

        /// <summary>
        /// The address is parsed once per tag through ReadAddressOnce rather than on every read.
        /// </summary>
        private static IReadOnlyDictionary<string, string> AddressArgs(AssetTag tag) =>
            tag.ReadAddressOnce(ParseAddressArgs);

        // Parses the signals' parameters out of the point's own address.
        private static Dictionary<string, string> ParseAddressArgs(string? address)
        {
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(address))
            {
                return args;
            }

            // The part before '?' is skipped by starting at 1. For example, "sine?min=0&max=10"
            // splits into [sine, min, 0, max, 10], giving min=0 and max=10. A trailing key without
            // a value is dropped.
            string[] parts = address.Split(['?', '&', '=']);
            for (int i = 1; i + 1 < parts.Length; i += 2)
            {
                // Later duplicates overwrite earlier ones, and keys match case-insensitively.
                args[Uri.UnescapeDataString(parts[i])] = Uri.UnescapeDataString(parts[i + 1]);
            }

            return args;
        }

        // Deterministic across runs, hosts and GET_HASH_CODE seeds.
        private static int StableHash(string value)
        {
            unchecked
            {
                // These are fixed constants, unlike string.GetHashCode, which is randomised per
                // process. Changing them moves every point's generated wave.
                uint hash = 2166136261;
                foreach (char c in value ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return (int)(hash & 0x7FFFFFFF);
            }
        }

        private static readonly string[] DefaultEnumValues = { "Run", "Stop", "Pause" };

        // A point gone silent in an outage: the address it was read on, and
        // why it gave no value.
        private sealed record SilentPoint(string Address, AssetReadRefusal Refusal);

        // A pulse in progress: the written value and the instant its hold
        // runs out.
        private sealed record PulseEpisode(object? Value, DateTime EndsUtc);
    }
}
