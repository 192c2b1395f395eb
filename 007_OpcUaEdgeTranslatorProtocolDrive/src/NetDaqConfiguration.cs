/*
 * Builds the little-endian scan configuration buffer for a NetDAQ or a 2680 Series instrument from
 * tag addresses, and records which points it refuses and where each kept channel's reading falls.
 * Build adopts refusals passed in, checks each point with Unreadable, keeps one analog point per
 * channel and drops the sense channels of four-wire channels. It then numbers the kept channels
 * per module in ascending channel order, clamps the interval, and hands them to BuildNetDaq or
 * Build2680. Those builders first write every channel record as off and then overwrite the
 * measured ones with WriteChannel. ChannelOfError and ErrorNumber split a configuration error word
 * into a tag channel number and an error number.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Serilog;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The binary scan configuration of a NetDAQ or a 2680 Series instrument, built from its measuring points,
/// together with the points it refuses and where each measured channel's reading sits.
/// </summary>
internal sealed class NetDaqConfiguration
{
    public static readonly TimeSpan ShortestInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// One day minus a millisecond is 23:59:59.999, the longest interval whose hour, minute, second
    /// and millisecond components describe it fully. PutInterval writes components and drops whole
    /// days, so a full day would be written as zero.
    /// </summary>
    public static readonly TimeSpan LongestInterval = TimeSpan.FromDays(1) - TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Whole-buffer sizes for each instrument family; every offset written below falls inside them,
    /// so the slices taken by Put never run short.
    /// </summary>
    public const int NetDaqSize = 2492;
    public const int Series2680Size = 17860;
    public const uint EnhancedRevision = 2;
    /// <summary>
    /// A module block holds a type word, a speed word and a 16-byte interval, then channel records
    /// from offset 56: 56 + 20 × 64 = 1336, which is ModuleSize.
    /// </summary>
    private const int NetDaqChannelSize = 48;
    private const int Series2680ChannelSize = 64;
    private const int ModuleSize = 1336;
    /// <summary>
    /// On a NetDAQ, thirty 48-byte channel records start at offset 52 and end at 52 + 30 × 48 =
    /// 1492.
    /// </summary>
    private const int NetDaqChannelsOffset = 52;
    private const int ModulesOffset = 4;

    /// <summary>
    /// Function, wiring, trigger and flag codes written verbatim into channel and header words.
    /// </summary>
    internal const uint ChannelOff = 0;
    internal const uint ChannelOhms = 1;
    internal const uint ChannelVdc = 2;
    internal const uint ChannelVac = 4;
    internal const uint ChannelFrequency = 8;
    internal const uint ChannelRtd = 16;
    internal const uint ChannelThermocouple = 32;
    internal const uint ChannelThermistor = 64;
    internal const uint ChannelCurrent = 0x00010002;
    internal const uint Wires2 = 0x00009000;
    internal const uint Wires4 = 0x00009001;
    internal const uint RtdAlpha385 = 0x00005020;
    internal const uint ScanSpeedSlow = 0, ScanSpeedMedium = 1, ScanSpeedFast = 2;
    internal const uint PrimaryIntervalTrigger = 64;
    internal const uint AutoDisableOff = 0x0800;
    internal const uint PcCardInhibit = 0x1000;
    /// <summary>
    /// Module type words chosen from the letters ModuleIn reports: 'F', 'P', 'D' or anything else.
    /// </summary>
    internal const uint ModuleEmpty = 0, ModuleFai = 1, ModulePai = 2, ModuleDio = 3;
    /// <summary>
    /// On a 2680 Series, digital lines, relays and the totalizer are refused unless ModuleIn
    /// reports 'D' for this slot.
    /// </summary>
    internal const int DioSlot = 6;
    /// <summary>
    /// Keyed by the channel as tags number it, for example 5 on a NetDAQ or 203 on a 2680 Series.
    /// </summary>
    private readonly Dictionary<int, (int module, int index)> _slots;

    private NetDaqConfiguration(
        byte[] bytes,
        bool is2680Series,
        Dictionary<string, string> faults,
        Dictionary<int, (int, int)> slots,
        Dictionary<int, int> readingsPerModule)
    {
        Bytes = bytes;
        Is2680Series = is2680Series;
        Faults = faults;
        _slots = slots;
        ReadingsPerModule = readingsPerModule;
    }

    /// <summary>
    /// Only kept analog channels add entries to ReadingsPerModule, so this is false when every
    /// analog point was refused or none was given.
    /// </summary>
    public bool HasAnalogChannels => ReadingsPerModule.Count > 0;

    public byte[] Bytes { get; }
    public bool Is2680Series { get; }

    /// <summary>Tag name to message for every point this configuration refuses.</summary>
    public IReadOnlyDictionary<string, string> Faults { get; }

    /// <summary>The number of readings each module delivers; a NetDAQ counts as module 0.</summary>
    public IReadOnlyDictionary<int, int> ReadingsPerModule { get; }

    /// <summary>Where a channel reads: its module, and its index among that module's readings.</summary>
    public (int module, int index)? SlotOf(int channel) => _slots.TryGetValue(channel, out var slot) ? slot : null;

    /// <param name="refused">
    /// Points refused beforehand, by tag name and message. Adopted as they are, alongside the configuration's
    /// own refusals.
    /// </param>
    public static NetDaqConfiguration Build(
        NetDaqModel model,
        IEnumerable<NetDaqTagAddress> points,
        NetDaqScanSpeed speed,
        TimeSpan interval,
        IReadOnlyDictionary<string, string> refused = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(points);
        var faults = new Dictionary<string, string>(StringComparer.Ordinal);
        var analog = new SortedDictionary<int, NetDaqTagAddress>();
        // Distinct relies on the equality of NetDaqTagAddress, so equal points are judged once.
        foreach (var point in points.Distinct())
        {
            var tag = point.ToString();
            // A refusal passed in takes precedence over every check below, and the point is not
            // considered further.
            if (refused is not null && refused.TryGetValue(tag, out var fault))
            {
                faults[tag] = fault;
                continue;
            }
            if (Unreadable(model, point) is { } failure)
            {
                faults[tag] = failure;
                continue;
            }
            // Digital lines, relays and the totalizer that pass Unreadable take no place in the
            // scan buffer, the slots or the reading counts.
            if (point.Kind != NetDaqPointKind.Analog)
            {
                continue;
            }
            // The first point in enumeration order claims a channel. A later, different point
            // naming the same channel is refused, and its message names the point that kept it.
            if (analog.TryGetValue(point.Channel, out var other))
            {
                faults[tag] = FormattableString.Invariant(
                    $"another tag of this device already configures channel {point.Channel} otherwise ({other}); an instrument measures a channel one way.");
                continue;
            }
            analog[point.Channel] = point;
        }
        // The list is a snapshot because the loop removes entries from the dictionary it came
        // from. The sense pair lies ten channels up, so four-wire channel 3 claims channel 13, and
        // a point on that channel is refused.
        foreach (var point in analog.Values.Where(IsFourWire).ToList())
        {
            var sense = point.Channel + 10;
            if (analog.Remove(sense, out var used))
            {
                faults[used.ToString()] = FormattableString.Invariant(
                    $"channel {sense} is the sense pair of the four-wire channel {point.Channel}, so it measures nothing of its own.");
            }
        }
        // Indices follow ascending channel order because analog is sorted. NetDAQ channels 2, 5
        // and 9 get (0,0), (0,1) and (0,2). Two points on Module 1 and one on Module 2 get (1,0),
        // (1,1) and (2,0).
        var slots = new Dictionary<int, (int, int)>();
        var perModule = new Dictionary<int, int>();
        foreach (var point in analog.Values)
        {
            var module = model.Is2680Series ? point.Module : 0;
            // A module seen for the first time leaves index at 0.
            perModule.TryGetValue(module, out var index);
            slots[point.Channel] = (module, index);
            perModule[module] = index + 1;
        }
        var duration = Clamp(interval);
        return new NetDaqConfiguration(
            model.Is2680Series
                ? Build2680(model, analog.Values, speed, duration, perModule)
                : BuildNetDaq(analog.Values, speed, duration),
            model.Is2680Series,
            faults,
            slots,
            perModule);
    }

    /// <summary>
    /// The channel a configuration error names, numbered as tags number it: 1 to 20 on a NetDAQ, and the
    /// module times 100 plus the channel on a 2680 Series; null when it names none.
    /// </summary>
    public static int? ChannelOfError(bool is2680Series, uint configurationError)
    {
        if (!is2680Series)
        {
            // On a NetDAQ the top byte holds the channel. For example, 0x05000012 gives channel 5,
            // and ErrorNumber gives 18.
            var low = (int)(configurationError >> 24) & 0xFF;
            return low is >= 1 and <= 20 ? low : null;
        }

        // On a 2680 Series, bits 29–31 hold a zero-based module and bits 24–28 the channel on it.
        // For example, 0x23000007 gives module 1 and channel 3, which is channel 203. Modules 6
        // and 7 give null.
        var module = (int)(configurationError >> 29) & 7;
        var onModule = (int)(configurationError >> 24) & 31;
        return module is >= 0 and < 6 && onModule is >= 1 and <= 20
            ? (module + 1) * 100 + onModule
            : null;
    }

    /// <summary>The error number in the low sixteen bits of a configuration error.</summary>
    public static int ErrorNumber(uint configurationError) => (int)configurationError & 0xFFFF;

    /// <summary>
    /// Why a point cannot be read on this instrument, or null when it can.
    /// </summary>
    internal static string Unreadable(NetDaqModel model, NetDaqTagAddress point)
    {
        // Only digital lines, relays and the totalizer return from this switch; analog points fall
        // through to the range and front-end checks.
        switch (point.Kind)
        {
            case NetDaqPointKind.DigitalLine:
                if (model.Is2680Series)
                {
                    return model.ModuleIn(DioSlot) == 'D'
                        ? null
                        : $"this {model.DisplayName} has no DIO module in slot {DioSlot}, which holds its digital lines.";
                }
                // A NetDAQ needs no DIO module for its digital lines; only the line number is
                // checked.
                return point.Line > 7
                    ? FormattableString.Invariant(
                        $"a {model.DisplayName} has digital lines 0 to 7, and this tag names line {point.Line}.")
                    : null;
            case NetDaqPointKind.Relay:
                if (!model.Is2680Series)
                {
                    return $"a {model.DisplayName} has no relays; only the DIO module of a 2680 Series has them.";
                }
                return model.ModuleIn(DioSlot) == 'D'
                    ? null
                    : $"this {model.DisplayName} has no DIO module in slot {DioSlot}, which holds its relays.";
            case NetDaqPointKind.Totalizer:
                return model.Is2680Series && model.ModuleIn(DioSlot) != 'D'
                    ? $"this {model.DisplayName} has no DIO module in slot {DioSlot}, which holds its totalizer."
                    : null;
        }

        // On a 2680 Series each slot's module decides the front end ('F' is fast); on a NetDAQ the
        // model decides for every channel.
        bool fast;
        if (model.Is2680Series)
        {
            if (point.Module == 0)
            {
                return FormattableString.Invariant(
                    $"a {model.DisplayName} numbers its channels by module, 101 to 620, and this tag names channel {point.Channel}.");
            }
            var in_slot = model.ModuleIn(point.Module);
            if (!(in_slot is 'F' or 'P'))
            {
                return FormattableString.Invariant(
                    $"slot {point.Module} of this {model.DisplayName} holds no measurement module.");
            }
            fast = in_slot == 'F';
        }
        else
        {
            if (point.Module != 0)
            {
                return FormattableString.Invariant(
                    $"a {model.DisplayName} numbers its channels 1 to 20, and this tag names channel {point.Channel}, a 2680 Series channel.");
            }
            if (point.Function == NetDaqFunction.Thermistor)
            {
                return $"a {model.DisplayName} does not measure thermistors; only the 2680 Series does.";
            }
            if (point.Function == NetDaqFunction.Thermocouple
                && point.Thermocouple is NetDaqThermocouple.L or NetDaqThermocouple.U)
            {
                return
                    $"a {model.DisplayName} does not read type {point.Thermocouple} thermocouples; only the 2680 Series does.";
            }
            fast = model.IsFastNetDaq;
        }

        // Used only to name the front end in the messages below.
        var front_end = fast ? "fast (2645A, FAI)" : "precision (2640A, PAI)";
        if (point.Range == NetDaqRange.Volts50 && !fast)
        {
            return $"the 50 V range belongs to the fast front end, and this channel is on the {front_end} one.";
        }
        if (point.Range == NetDaqRange.Volts300 && fast)
        {
            return $"the 150/300 V range belongs to the precision front end, and this channel is on the {front_end} one.";
        }
        // The fast front end refuses two-wire RTDs and two-wire ohms on the 300 Ω and 3 kΩ ranges;
        // other ohms ranges pass with either wiring.
        if (fast && point.Wiring == NetDaqWiring.TwoWire
                 && (point.Function == NetDaqFunction.Rtd
                     || (point.Function == NetDaqFunction.Ohms
                         && point.Range is NetDaqRange.Ohms300 or NetDaqRange.Kilohms3)))
        {
            return "the fast front end measures an RTD, and the 300 Ω and 3 kΩ ranges, over four wires only.";
        }
        return null;
    }

    /// <summary>
    /// Only functions for which HasWiring is true count, whatever their Wiring value holds.
    /// </summary>
    private static bool IsFourWire(NetDaqTagAddress point) =>
        NetDaqTagAddress.HasWiring(point.Function) && point.Wiring == NetDaqWiring.FourWire;

    private static byte[] BuildNetDaq(
        IEnumerable<NetDaqTagAddress> analog,
        NetDaqScanSpeed speed,
        TimeSpan interval)
    {
        var buffer = new byte[NetDaqSize];
        var span = buffer.AsSpan();
        // The header word combines the speed with the interval trigger. For example, Medium gives
        // 1 | 64 = 65.
        Put(span, 0, SpeedBits(speed) | PrimaryIntervalTrigger);
        PutInterval(span, 4, interval);
        // All thirty records are written off, including those past the twenty channels a tag can
        // name. Kept channels are then overwritten in place.
        for (var channel = 1; channel <= 30; channel++)
        {
            WriteOffChannel(span, NetDaqChannelsOffset + ((channel - 1) * NetDaqChannelSize), false);
        }
        foreach (var point in analog)
        {
            // Channel n starts at 52 + (n − 1) × 48, so channel 20 starts at 964.
            WriteChannel(span, NetDaqChannelsOffset + ((point.Channel - 1) * NetDaqChannelSize), point, false);
        }
        return buffer;
    }

    private static byte[] Build2680(
        NetDaqModel model,
        IEnumerable<NetDaqTagAddress> analog,
        NetDaqScanSpeed speed,
        TimeSpan interval,
        IReadOnlyDictionary<int, int> perModule)
    {
        var buffer = new byte[Series2680Size];
        var span = buffer.AsSpan();
        // The header word holds PcCardInhibit only when the model's Code is 3.
        Put(span, 0, model.Code == 3 ? PcCardInhibit : 0u);
        for (var module = 1; module <= 6; module++)
        {
            var at = ModulesOffset + ((module - 1) * ModuleSize);
            uint type = model.ModuleIn(module) switch
            {
                'F' => ModuleFai,
                'P' => ModulePai,
                'D' => ModuleDio,
                _ => ModuleEmpty,
            };
            Put(span, at, type);
            // The speed word gains 64, the value of Series2680ChannelSize, only when the module
            // has kept analog readings.
            var read = perModule.ContainsKey(module);
            Put(span, at + 4, SpeedBits(speed) | (read ? Series2680ChannelSize : 0u));
            PutInterval(span, at + 8, interval);
            for (var on_module = 1; on_module <= 20; on_module++)
            {
                WriteOffChannel(span, at + 56 + ((on_module - 1) * Series2680ChannelSize), true);
            }
        }
        // This region starts just past the six module blocks, at 4 + 6 × 1336 = 8020. Sixty off
        // records run to 11860, well inside the buffer.
        var dio = ModulesOffset + (DioSlot * ModuleSize);
        for (var line = 0; line < 60; line++)
        {
            WriteOffChannel(span, dio + (line * Series2680ChannelSize), true);
        }
        foreach (var point in analog)
        {
            // For example, Module 2 with ChannelOnModule 5 starts at 4 + 1336 + 56 + 4 × 64 =
            // 1652.
            var at = ModulesOffset + ((point.Module - 1) * ModuleSize) + 56
                + ((point.ChannelOnModule - 1) * Series2680ChannelSize);
            WriteChannel(span, at, point, true);
        }
        return buffer;
    }

    /// <summary>A channel the scan leaves off.</summary>
    private static void WriteOffChannel(Span<byte> span, int at, bool extra)
    {
        // Clears the record, then writes 1.0 and 0.0 into its last two floats. These sit at 40 and
        // 44 in a 48-byte record and at 56 and 60 in a 64-byte one.
        span.Slice(at, extra ? Series2680ChannelSize : NetDaqChannelSize).Clear();
        PutFloat(span, at + (extra ? 56 : 40), 1f);
        PutFloat(span, at + (extra ? 60 : 44), 0f);
    }

    private static void WriteChannel(Span<byte> span, int at, NetDaqTagAddress point, bool extra)
    {
        // Each function maps to a function word at +0, a range or type code at +4, a raw word at
        // +8, a float at +12 and a flags word at +16. A thermistor stores coefficient B's float
        // bits at +8 and A at +12. A thermocouple's flag is 1 unless OpenThermocoupleCheck is
        // false. An unlisted function writes zeros.
        var (function, range, row, extra_a, flags) = point.Function switch
        {
            NetDaqFunction.VoltsDc => (ChannelVdc, RangeCode(point.Range, NetDaqFunction.VoltsDc), 0u, 0f, 0u),
            NetDaqFunction.VoltsAc => (ChannelVac, RangeCode(point.Range, NetDaqFunction.VoltsAc), 0u, 0f, 0u),
            NetDaqFunction.Ohms =>
                (ChannelOhms, RangeCode(point.Range, NetDaqFunction.Ohms), 0u, 0f, WiresOf(point)),
            NetDaqFunction.Frequency => (ChannelFrequency, 0u, 0u, 0f, 0u),
            NetDaqFunction.Rtd => (ChannelRtd, RtdAlpha385, 0u, (float)point.R0, WiresOf(point)),
            NetDaqFunction.Thermocouple =>
                (ChannelThermocouple, ThermocoupleCode(point.Thermocouple), 0u, 0f,
                    point.OpenThermocoupleCheck != false ? 1u : 0u),
            NetDaqFunction.Current =>
                (ChannelCurrent, RangeCode(point.Range, NetDaqFunction.Current), 0u, (float)point.ShuntOhms, 0u),
            NetDaqFunction.Thermistor =>
                (ChannelThermistor, 0u, FloatBits(point.CoefficientB), (float)point.CoefficientA, WiresOf(point)),
            _ => (0u, 0u, 0u, 0f, 0u),
        };
        Put(span, at, function);
        Put(span, at + 4, range);
        Put(span, at + 8, row);
        PutFloat(span, at + 12, extra_a);
        Put(span, at + 16, flags);
        // Coefficient C goes at offset 24, and only into the 64-byte 2680 Series records; NetDAQ
        // records omit it.
        if (extra && point.Function == NetDaqFunction.Thermistor)
        {
            Put(span, at + 20 + 4, FloatBits(point.CoefficientC));
        }
    }

    private static uint WiresOf(NetDaqTagAddress point) =>
        point.Wiring == NetDaqWiring.FourWire ? Wires4 : Wires2;

    /// <summary>
    /// An unlisted thermocouple type gets the same code as type T.
    /// </summary>
    internal static uint ThermocoupleCode(NetDaqThermocouple thermocouple) => thermocouple switch
    {
        NetDaqThermocouple.B => 24577,
        NetDaqThermocouple.C => 24833,
        NetDaqThermocouple.E => 25345,
        NetDaqThermocouple.J => 25857,
        NetDaqThermocouple.K => 26113,
        NetDaqThermocouple.N => 26369,
        NetDaqThermocouple.L => 26625,
        NetDaqThermocouple.R => 26881,
        NetDaqThermocouple.T => 27137,
        _ => 27137,
    };

    /// <summary>
    /// The protocol code of a range; each function has ranges of its own, and a function without ranges is 0.
    /// </summary>
    internal static uint RangeCode(NetDaqRange range, NetDaqFunction function)
    {
        // For each function, a range not listed falls back to that function's last code. Functions
        // other than these four get 0; WriteChannel asks only for these four.
        if (function == NetDaqFunction.VoltsAc)
        {
            return range switch
            {
                NetDaqRange.Millivolts300 => 12289,
                NetDaqRange.Volts3 => 12546,
                NetDaqRange.Volts30 => 12804,
                NetDaqRange.Volts300 => 13584,
                _ => 13064,
            };
        }
        if (function == NetDaqFunction.Ohms)
        {
            return range switch
            {
                NetDaqRange.Ohms300 => 4097,
                NetDaqRange.Kilohms3 => 4354,
                NetDaqRange.Kilohms30 => 4612,
                NetDaqRange.Kilohms300 => 4872,
                NetDaqRange.Megohms3 => 5136,
                _ => 5408,
            };
        }
        if (function == NetDaqFunction.Current)
        {
            // The 4-20 mA loop uses the second current code; any other range the first.
            return range == NetDaqRange.Loop4To20 ? 28674u : 28673u;
        }
        if (function == NetDaqFunction.VoltsDc)
        {
            return range switch
            {
                NetDaqRange.Millivolts90 => 8193,
                NetDaqRange.Millivolts300 => 8450,
                NetDaqRange.Volts3 => 8968,
                NetDaqRange.Volts30 => 9232,
                NetDaqRange.Volts50 => 9792,
                NetDaqRange.Volts300 => 10048,
                _ => 9504,
            };
        }
        return 0;
    }

    /// <summary>
    /// Slow and any unlisted speed write 0.
    /// </summary>
    internal static uint SpeedBits(NetDaqScanSpeed speed) => speed switch
    {
        NetDaqScanSpeed.Medium => ScanSpeedMedium,
        NetDaqScanSpeed.Fast => ScanSpeedFast,
        _ => ScanSpeedSlow,
    };

    /// <summary>
    /// Intervals outside the range are pinned to it, so 50 ms becomes 100 ms.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan interval) =>
        interval < ShortestInterval ? ShortestInterval
        : interval > LongestInterval ? LongestInterval
        : interval;

    private static void PutInterval(Span<byte> span, int at, TimeSpan interval)
    {
        // Components, not totals, are written: 90 minutes gives Hours 1 and Minutes 30. Whole days
        // are lost, which the clamp rules out.
        Put(span, at, (uint)interval.Hours);
        Put(span, at + 4, (uint)interval.Minutes);
        Put(span, at + 8, (uint)interval.Seconds);
        Put(span, at + 12, (uint)interval.Milliseconds);
    }

    /// <summary>
    /// Writes four little-endian bytes at the offset; the slice throws if fewer than four bytes
    /// remain.
    /// </summary>
    private static void Put(Span<byte> span, int at, uint value) =>
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[at..], value);

    private static void PutFloat(Span<byte> span, int at, float value) =>
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(span[at..], value);

    /// <summary>
    /// Narrows the double to float and keeps its IEEE bit pattern, so it fits a word written by
    /// Put.
    /// </summary>
    private static uint FloatBits(double value) => BitConverter.SingleToUInt32Bits((float)value);
}
