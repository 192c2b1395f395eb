using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lab.Desktop.Domain.Components.Communication.Configuration
{
    /// <summary>
    /// A measurement point, round-tripped through the <see cref="Tag"/>'s
    /// <see cref="Tag.Address"/> in a query form — one parameter a detail of
    /// the point.
    /// </summary>
    /// <remarks>
    /// The forms:
    /// <code><![CDATA[
    ///   ch=1                                  a DC volts point, on the automatic range
    ///   ch=1&fn=vac                           AC volts
    ///   ch=1&fn=ohms&range=3kohm&wires=2      ohms on a range
    ///   ch=1&fn=tc&tc=K&otc=on                a thermocouple
    ///   ch=1&fn=rtd&wires=4&r0=100            an RTD
    ///   ch=1&fn=current&shunt=250             a current point through the shunt
    ///   ch=1&fn=thermistor&a=0.0011&b=0.00023&c=0.000000087
    ///   dio=3                                 a digital-input line
    ///   relay=0                               a relay
    ///   totalizer
    /// ]]></code>
    /// </remarks>
    public sealed record NetDaqTagAddress
    {
        /// <summary>
        /// The channels of a module. A channel above it names its module in the
        /// hundreds — <c>101</c> is channel 1 of module 1 — and
        /// <see cref="Module"/> recovers it.
        /// </summary>
        public const int ChannelsPerModule = 20;

        /// <summary>The modules a channel's hundreds may name.</summary>
        public const int Modules = 6;

        /// <summary>The highest channel on a module a four-wire measurement may use.</summary>
        public const int MaximumFourWireChannel = 10;

        /// <summary>The highest digital-input line.</summary>
        public const int MaximumLine = 19;

        /// <summary>The highest relay.</summary>
        public const int MaximumRelay = 7;

        /// <summary>The lowest RTD resistance at 0 °C.</summary>
        public const double MinimumR0 = 10;

        /// <summary>The highest RTD resistance at 0 °C.</summary>
        public const double MaximumR0 = 1010;

        /// <summary>The most widely standardised platinum RTD's rating, so a point that sets no rating reads as one.</summary>
        public const double DefaultR0 = 100;

        /// <summary>The lowest current-shunt resistance.</summary>
        public const double MinimumShuntOhms = 10;

        /// <summary>The highest current-shunt resistance.</summary>
        public const double MaximumShuntOhms = 250;

        /// <summary>The shunt resistance a current point reads through when its address names none.</summary>
        public const double DefaultShuntOhms = 250;

        /// <summary>The largest magnitude a Steinhart-Hart coefficient may have.</summary>
        public const double MaximumCoefficient = 0.1;

        /// <summary>The Steinhart-Hart coefficients a thermistor point reads with when its address names none.</summary>
        public const double DefaultCoefficientA = 1.129148e-3;
        public const double DefaultCoefficientB = 2.34125e-4;
        public const double DefaultCoefficientC = 8.76741e-8;

        static readonly IReadOnlyList<OpcUaDataType> AnalogTypes = [OpcUaDataType.Double, OpcUaDataType.Float];
        static readonly IReadOnlyList<OpcUaDataType> LineTypes = [OpcUaDataType.Boolean];
        static readonly IReadOnlyList<OpcUaDataType> TotalizerTypes = [OpcUaDataType.Int64, OpcUaDataType.Double];
        static readonly IReadOnlyList<TagAccessType> ReadOnlyAccess = [TagAccessType.ReadOnly];
        static readonly IReadOnlyList<TagAccessType> ReadWriteAccess = [TagAccessType.ReadOnly, TagAccessType.ReadAndWrite];

        /// <summary>
        /// Every type a NetDAQ point transfers in — the union of the kinds' sets,
        /// for a caller that cannot yet name a point's kind.
        /// </summary>
        public static IReadOnlySet<OpcUaDataType> AllValueTypes { get; } = new HashSet<OpcUaDataType>
        {
            OpcUaDataType.Boolean,
            OpcUaDataType.Int64,
            OpcUaDataType.Float,
            OpcUaDataType.Double
        };

        /// <summary>Every kind of point, in the order an editor offers them.</summary>
        public static IReadOnlyList<NetDaqPointKind> PointKinds { get; } = Enum.GetValues<NetDaqPointKind>();

        /// <summary>Every function a channel measures, in the order an editor offers them.</summary>
        public static IReadOnlyList<NetDaqFunction> Functions { get; } = Enum.GetValues<NetDaqFunction>();

        /// <summary>Every thermocouple type, in the order an editor offers them.</summary>
        public static IReadOnlyList<NetDaqThermocouple> Thermocouples { get; } = Enum.GetValues<NetDaqThermocouple>();

        /// <summary>Every wiring a sensor takes, in the order an editor offers them.</summary>
        public static IReadOnlyList<NetDaqWiring> Wirings { get; } = Enum.GetValues<NetDaqWiring>();

        /// <summary>The point a parsed channel address starts from, with every default.</summary>
        public static NetDaqTagAddress Default { get; } = new NetDaqTagAddress();

        const string TotalizerToken = "totalizer";

        public NetDaqPointKind Kind { get; init; }
        public int Channel { get; init; } = 1;
        public int Line { get; init; }

        public NetDaqFunction Function { get; init; } = NetDaqFunction.VoltsDc;
        public NetDaqRange Range { get; init; } = NetDaqRange.Auto;
        public NetDaqThermocouple Thermocouple { get; init; } = NetDaqThermocouple.K;
        public bool OpenThermocoupleCheck { get; init; } = true;
        public NetDaqWiring Wiring { get; init; } = NetDaqWiring.TwoWire;
        public double R0 { get; init; } = DefaultR0;
        public double ShuntOhms { get; init; } = DefaultShuntOhms;
        public double CoefficientA { get; init; } = DefaultCoefficientA;
        public double CoefficientB { get; init; } = DefaultCoefficientB;
        public double CoefficientC { get; init; } = DefaultCoefficientC;

        /// <summary>
        /// An analog point's module — 0 for a channel of at most
        /// <see cref="ChannelsPerModule"/>, which names no module.
        /// </summary>
        public int Module => Channel <= ChannelsPerModule ? 0 : Channel / 100;

        /// <summary>The channel on its <see cref="Module"/>; the channel itself where it names no module.</summary>
        public int ChannelOnModule => Channel <= ChannelsPerModule ? Channel : Channel % 100;

        /// <summary>A point of <paramref name="kind"/> with every default.</summary>
        public static NetDaqTagAddress Of(NetDaqPointKind kind)
        {
            return new NetDaqTagAddress { Kind = kind };
        }

        /// <summary>This measurement on <paramref name="function"/>, with the defaults proper to it.</summary>
        public NetDaqTagAddress WithFunction(NetDaqFunction function)
        {
            // Switching function resets range and wiring to the new function's defaults, because
            // the old range may not exist for the new function. Other details, such as R0, are
            // kept but only printed for the function that uses them.
            return this with { Function = function, Range = DefaultRangeOf(function), Wiring = DefaultWiringOf(function) };
        }

        /// <summary>The ranges a function offers; empty where the function has none.</summary>
        public static IReadOnlyList<NetDaqRange> RangesOf(NetDaqFunction function)
        {
            return function switch
            {
                NetDaqFunction.VoltsDc => [NetDaqRange.Auto, NetDaqRange.Millivolts90, NetDaqRange.Millivolts300, NetDaqRange.Volts3, NetDaqRange.Volts30, NetDaqRange.Volts50, NetDaqRange.Volts300],
                NetDaqFunction.VoltsAc => [NetDaqRange.Auto, NetDaqRange.Millivolts300, NetDaqRange.Volts3, NetDaqRange.Volts30, NetDaqRange.Volts300],
                NetDaqFunction.Ohms => [NetDaqRange.Auto, NetDaqRange.Ohms300, NetDaqRange.Kilohms3, NetDaqRange.Kilohms30, NetDaqRange.Kilohms300, NetDaqRange.Megohms3],
                NetDaqFunction.Current => [NetDaqRange.Milliamps100, NetDaqRange.Loop4To20],
                _ => []
            };
        }

        /// <summary>Whether <paramref name="function"/> offers a range at all.</summary>
        public static bool HasRange(NetDaqFunction function)
        {
            return RangesOf(function).Count > 0;
        }

        /// <summary>The range a function reads on when its address names none.</summary>
        public static NetDaqRange DefaultRangeOf(NetDaqFunction function)
        {
            // Current offers no automatic range, so it defaults to 100 mA, which is in its list.
            return function == NetDaqFunction.Current ? NetDaqRange.Milliamps100 : NetDaqRange.Auto;
        }

        /// <summary>Whether <paramref name="function"/> measures through a chosen wiring — ohms, RTDs and thermistors do.</summary>
        public static bool HasWiring(NetDaqFunction function)
        {
            return function is NetDaqFunction.Ohms or NetDaqFunction.Rtd or NetDaqFunction.Thermistor;
        }

        /// <summary>A chosen function's wiring — four-wire for an RTD, two-wire elsewhere.</summary>
        public static NetDaqWiring DefaultWiringOf(NetDaqFunction function)
        {
            // An RTD defaults to four-wire, which limits it to channels whose on-module number is
            // at most 10.
            return function == NetDaqFunction.Rtd ? NetDaqWiring.FourWire : NetDaqWiring.TwoWire;
        }

        /// <summary>The symbol a <see cref="NetDaqRange"/> is shown with — <c>null</c> for those that have none.</summary>
        public static string? RangeSymbol(NetDaqRange range)
        {
            return range switch
            {
                NetDaqRange.Millivolts90 => "90 mV",
                NetDaqRange.Millivolts300 => "300 mV",
                NetDaqRange.Volts3 => "3 V",
                NetDaqRange.Volts30 => "30 V",
                NetDaqRange.Volts50 => "50 V",
                NetDaqRange.Volts300 => "150/300 V",
                NetDaqRange.Ohms300 => "300 Ω",
                NetDaqRange.Kilohms3 => "3 kΩ",
                NetDaqRange.Kilohms30 => "30 kΩ",
                NetDaqRange.Kilohms300 => "300 kΩ",
                NetDaqRange.Megohms3 => "3 MΩ",
                NetDaqRange.Milliamps100 => "100 mA",
                _ => null
            };
        }

        /// <summary>
        /// The types a kind transfers in, led by its default: a line or a relay
        /// answers only to a Boolean node; a totalizer carries an
        /// <see cref="OpcUaDataType.Int64"/> or a Double; an analog point a Double or a Float.
        /// </summary>
        public static IReadOnlyList<OpcUaDataType> ValueTypesOf(NetDaqPointKind kind)
        {
            return kind switch
            {
                NetDaqPointKind.Analog => AnalogTypes,
                NetDaqPointKind.DigitalLine or NetDaqPointKind.Relay => LineTypes,
                NetDaqPointKind.Totalizer => TotalizerTypes,
                _ => AnalogTypes
            };
        }

        /// <summary>
        /// The first entry of ValueTypesOf is the kind's default type, so the order of those lists
        /// matters.
        /// </summary>
        public static OpcUaDataType DefaultTypeOf(NetDaqPointKind kind)
        {
            return ValueTypesOf(kind)[0];
        }

        /// <summary>
        /// The accesses a kind may be tagged — an analog point is only read;
        /// every other kind may also be written.
        /// </summary>
        public static IReadOnlyList<TagAccessType> AccessTypesOf(NetDaqPointKind kind)
        {
            return kind == NetDaqPointKind.Analog ? ReadOnlyAccess : ReadWriteAccess;
        }

        /// <summary>
        /// A relay defaults to read-and-write; every other kind defaults to read-only, which is
        /// also the only access an analog point allows.
        /// </summary>
        public static TagAccessType DefaultAccessOf(NetDaqPointKind kind)
        {
            // Both defaults are members of AccessTypesOf for their kind, so a fresh tag passes the
            // access check.
            return kind == NetDaqPointKind.Relay ? TagAccessType.ReadAndWrite : TagAccessType.ReadOnly;
        }

        public static NetDaqTagFault Check(Device device, Tag tag)
        {
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(tag);
            return Check(tag.OpcUaType, tag.AccessType, tag.Address);
        }

        public static NetDaqTagFault Check(OpcUaDataType type, TagAccessType access, string address)
        {
            var fault = TryParse(address, out var point);
            // Parse faults come before range, type and access checks, and point is non-null
            // whenever the parse fault is None.
            return fault != NetDaqTagFault.None ? fault : point!.Check(type, access);
        }

        public NetDaqTagFault Check(OpcUaDataType type, TagAccessType access)
        {
            var shape = Kind switch
            {
                NetDaqPointKind.Analog => CheckAnalog(),
                NetDaqPointKind.DigitalLine => Line is >= 0 and <= MaximumLine ? NetDaqTagFault.None : NetDaqTagFault.LineOutOfRange,
                NetDaqPointKind.Relay => Line is >= 0 and <= MaximumRelay ? NetDaqTagFault.None : NetDaqTagFault.RelayOutOfRange,
                _ => NetDaqTagFault.None
            };
            // A fault in the point's shape is reported before a type or access mismatch, so a
            // caller sees the address problem first.
            if (shape != NetDaqTagFault.None) return shape;
            return !ValueTypesOf(Kind).Contains(type)
                ? NetDaqTagFault.TypeNotOfPoint
                : !AccessTypesOf(Kind).Contains(access) ? NetDaqTagFault.AccessNotOfPoint : NetDaqTagFault.None;
        }

        /// <summary>
        /// Checks an analog point: its channel, its range against the function's,
        /// a four-wire channel's place on its module, and the function's own details.
        /// </summary>
        NetDaqTagFault CheckAnalog()
        {
            if (!IsChannel(Channel)) return NetDaqTagFault.ChannelOutOfRange;
            // A range the function does not list, such as 90 mV on AC volts, is a parse-level
            // fault rather than a range-out-of-bounds fault.
            if (HasRange(Function) && !RangesOf(Function).Contains(Range)) return NetDaqTagFault.AddressInvalid;
            // Four-wire is limited by the channel on its module: channel 111 is channel 11 on
            // module 1, so it fails against the maximum of 10.
            if (HasWiring(Function) && Wiring == NetDaqWiring.FourWire && ChannelOnModule > MaximumFourWireChannel) return NetDaqTagFault.FourWireChannelOutOfRange;
            return Function switch
            {
                NetDaqFunction.Rtd when R0 is not (>= MinimumR0 and <= MaximumR0) => NetDaqTagFault.R0OutOfRange,
                NetDaqFunction.Current when ShuntOhms is not (>= MinimumShuntOhms and <= MaximumShuntOhms) => NetDaqTagFault.ShuntOutOfRange,
                NetDaqFunction.Thermistor when !IsCoefficient(CoefficientA) || !IsCoefficient(CoefficientB) || !IsCoefficient(CoefficientC) => NetDaqTagFault.CoefficientOutOfRange,
                _ => NetDaqTagFault.None
            };
        }

        public static bool IsChannel(int channel)
        {
            // A channel is either 1 to 20, or module*100 plus a channel from 1 to 20; for example,
            // 605 is valid, while 121, 700 and 21 are not.
            return channel is >= 1 and <= ChannelsPerModule || channel / 100 is >= 1 and <= Modules && channel % 100 is >= 1 and <= ChannelsPerModule;
        }

        static bool IsCoefficient(double value)
        {
            // Zero and negative values are refused, so each coefficient must lie strictly above 0
            // and be no more than 0.1.
            return value is > 0 and <= MaximumCoefficient;
        }

        /// <summary>The canonical <see cref="Tag.Address"/> of a point — its <see cref="Normalize"/>d query form.</summary>
        public static string BuildHref(Device device, Tag tag)
        {
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(tag);
            return Normalize(tag.Address);
        }

        public static string Normalize(string? address)
        {
            // An address that does not parse is returned trimmed but otherwise as it was, so
            // Normalize never throws and never throws away what the user typed.
            return TryParse(address, out var point) == NetDaqTagFault.None ? point!.ToString() : address?.Trim() ?? string.Empty;
        }

        public static NetDaqTagFault TryParse(string? address, out NetDaqTagAddress? point)
        {
            point = null;
            var text = address?.Trim() ?? string.Empty;
            if (text.Length == 0) return NetDaqTagFault.AddressRequired;
            // The totalizer is matched case-insensitively against the whole trimmed text, so
            // "Totalizer" is accepted but "totalizer=1" is not.
            if (string.Equals(text, TotalizerToken, StringComparison.OrdinalIgnoreCase))
            {
                point = Of(NetDaqPointKind.Totalizer);
                return NetDaqTagFault.None;
            }

            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Empty parts are dropped, so "ch=1&&fn=vac&" parses the same as "ch=1&fn=vac".
            foreach (var parameter in text.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = parameter.IndexOf('=');
                // A part with no '=' or with '=' first has no key, and a key given twice, in any
                // case, has no single value; both make the address invalid instead of letting one
                // spelling win.
                if (separator <= 0 || !parameters.TryAdd(parameter[..separator].Trim(), parameter[(separator + 1)..].Trim()))
                {
                    return NetDaqTagFault.AddressInvalid;
                }
            }

            // dio and relay must stand alone: with any other parameter the address falls through
            // to the channel path, which rejects it because dio or relay is not one of its keys.
            if (parameters.Count == 1 && parameters.TryGetValue("dio", out var line))
            {
                return Whole(line, out var number)
                    ? Parsed(Of(NetDaqPointKind.DigitalLine) with { Line = number }, out point)
                    : NetDaqTagFault.AddressInvalid;
            }

            if (parameters.Count == 1 && parameters.TryGetValue("relay", out var relay))
            {
                return Whole(relay, out var number)
                    ? Parsed(Of(NetDaqPointKind.Relay) with { Line = number }, out point)
                    : NetDaqTagFault.AddressInvalid;
            }

            if (!parameters.TryGetValue("ch", out var channel) || !Whole(channel, out var number2))
            {
                return NetDaqTagFault.AddressInvalid;
            }

            var function = NetDaqFunction.VoltsDc;
            if (parameters.TryGetValue("fn", out var token))
            {
                if (FunctionOf(token) is { } chosen) function = chosen;
                else return NetDaqTagFault.AddressInvalid;
            }

            // Starting from WithFunction gives the function's own default range and wiring, so a
            // current point with no range reads 100 mA and an RTD with no wires reads four-wire.
            var candidate = Default.WithFunction(function) with { Channel = number2 };
            // The parameters the function may carry; any other one, as in
            // `ch=10&fn=vdc&shunt=133`, makes the address invalid.
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ch", "fn" };

            // Range and wires are accepted only for a function that offers them; otherwise they
            // stay out of the allowed keys and are rejected at the end.
            if (HasRange(function))
            {
                own.Add("range");
                if (parameters.TryGetValue("range", out var token2))
                {
                    if (RangeOf(token2) is { } value) candidate = candidate with { Range = value };
                    else return NetDaqTagFault.AddressInvalid;
                }
            }

            if (HasWiring(function))
            {
                own.Add("wires");
                if (parameters.TryGetValue("wires", out var wires))
                {
                    // Only the exact text "2" or "4" is accepted; "04" or " 4 " is refused, since
                    // the values were already trimmed and no number parsing is done.
                    if (wires is not ("2" or "4")) return NetDaqTagFault.AddressInvalid;
                    candidate = candidate with { Wiring = wires == "4" ? NetDaqWiring.FourWire : NetDaqWiring.TwoWire };
                }
            }

            switch (function)
            {
                case NetDaqFunction.Thermocouple:
                    own.Add("tc");
                    own.Add("otc");
                    if (parameters.TryGetValue("tc", out var thermocouple))
                    {
                        // Enum.TryParse also takes numeric text such as "1" and names of any
                        // length, so IsDefined and the single-letter length test together keep
                        // only the letter names the enum defines.
                        if (!Enum.TryParse<NetDaqThermocouple>(thermocouple, true, out var chosen) || !Enum.IsDefined(chosen) || thermocouple.Length != 1) return NetDaqTagFault.AddressInvalid;
                        candidate = candidate with { Thermocouple = chosen };
                    }

                    if (parameters.TryGetValue("otc", out var open))
                    {
                        if (!string.Equals(open, "on", StringComparison.OrdinalIgnoreCase) && !string.Equals(open, "off", StringComparison.OrdinalIgnoreCase)) return NetDaqTagFault.AddressInvalid;
                        candidate = candidate with { OpenThermocoupleCheck = string.Equals(open, "on", StringComparison.OrdinalIgnoreCase) };
                    }
                    break;
                case NetDaqFunction.Rtd:
                    own.Add("r0");
                    if (parameters.TryGetValue("r0", out var r0))
                    {
                        if (!Real(r0, out var value)) return NetDaqTagFault.AddressInvalid;
                        candidate = candidate with { R0 = value };
                    }
                    break;
                case NetDaqFunction.Current:
                    own.Add("shunt");
                    if (parameters.TryGetValue("shunt", out var shunt))
                    {
                        if (!Real(shunt, out var value)) return NetDaqTagFault.AddressInvalid;
                        candidate = candidate with { ShuntOhms = value };
                    }
                    break;
                case NetDaqFunction.Thermistor:
                    own.Add("a");
                    own.Add("b");
                    own.Add("c");
                    var a = candidate.CoefficientA;
                    var b = candidate.CoefficientB;
                    var c = candidate.CoefficientC;
                    // Each coefficient starts at the default and is overwritten only where its key
                    // is present, so naming just b keeps the defaults for a and c.
                    if (parameters.TryGetValue("a", out var coefficientA) && !Real(coefficientA, out a) || parameters.TryGetValue("b", out var coefficientB) && !Real(coefficientB, out b) || parameters.TryGetValue("c", out var coefficientC) && !Real(coefficientC, out c))
                    {
                        return NetDaqTagFault.AddressInvalid;
                    }

                    candidate = candidate with { CoefficientA = a, CoefficientB = b, CoefficientC = c };
                    break;
            }

            // Every key must belong to the chosen function, so a parameter it does not use makes
            // the address invalid instead of being dropped; without this check, a stray shunt on a
            // volts point would vanish on the next Normalize.
            return parameters.Keys.All(own.Contains) ? Parsed(candidate, out point) : NetDaqTagFault.AddressInvalid;
        }

        public static NetDaqTagAddress Parse(string? address)
        {
            // TryParse's fault code is lost here; the exception carries only the address text.
            return TryParse(address, out var point) == NetDaqTagFault.None ? point! : throw new FormatException($"'{address}' is not a Fluke NetDAQ point; expected ch=<channel>&fn=<function>…, dio=<line>, relay=<relay> or totalizer.");
        }

        /// <summary>
        /// The one canonical <see cref="Tag.Address"/> of a point: a query in
        /// the fixed order — channel, function, then <i>its</i> parameters — so
        /// two spellings of the same point print alike.
        /// </summary>
        public override string ToString()
        {
            return Kind switch
            {
                NetDaqPointKind.DigitalLine => "dio=" + Line.ToString(CultureInfo.InvariantCulture),
                NetDaqPointKind.Relay => "relay=" + Line.ToString(CultureInfo.InvariantCulture),
                NetDaqPointKind.Totalizer => TotalizerToken,
                _ => AnalogAddress(),
            };
        }

        string AnalogAddress()
        {
            var text = new StringBuilder("ch=")
                .Append(Channel.ToString(CultureInfo.InvariantCulture))
                .Append("&fn=").Append(FunctionToken(Function));
            // The output order is fixed: ch, fn, range, then the function's details, with wires
            // last. Two spellings of one point therefore print the same.
            if (HasRange(Function)) text.Append("&range=").Append(RangeToken(Range));
            switch (Function)
            {
                case NetDaqFunction.Thermocouple:
                    // The thermocouple letter is printed from the enum name, which the parser
                    // accepts case-insensitively, so it round-trips.
                    text.Append("&tc=").Append(Thermocouple).Append("&otc=").Append(OpenThermocoupleCheck ? "on" : "off");
                    break;
                case NetDaqFunction.Rtd:
                    // The R0 value is printed even when it equals the default, so the canonical
                    // form always spells it out.
                    text.Append("&r0=").Append(Number(R0));
                    break;
                case NetDaqFunction.Current:
                    text.Append("&shunt=").Append(Number(ShuntOhms));
                    break;
                case NetDaqFunction.Thermistor:
                    text.Append("&a=").Append(Number(CoefficientA)).Append("&b=").Append(Number(CoefficientB)).Append("&c=").Append(Number(CoefficientC));
                    break;
            }

            if (HasWiring(Function)) text.Append("&wires=").Append(Wiring == NetDaqWiring.FourWire ? "4" : "2");
            return text.ToString();
        }

        public static string FunctionToken(NetDaqFunction function)
        {
            return function switch
            {
                NetDaqFunction.VoltsAc => "vac",
                NetDaqFunction.Ohms => "ohms",
                NetDaqFunction.Frequency => "freq",
                NetDaqFunction.Rtd => "rtd",
                NetDaqFunction.Thermocouple => "tc",
                NetDaqFunction.Current => "current",
                NetDaqFunction.Thermistor => "thermistor",
                _ => "vdc"
            };
        }

        public static string RangeToken(NetDaqRange range)
        {
            return range switch
            {
                NetDaqRange.Millivolts90 => "90mv",
                NetDaqRange.Millivolts300 => "300mv",
                NetDaqRange.Volts3 => "3v",
                NetDaqRange.Volts30 => "30v",
                NetDaqRange.Volts50 => "50v",
                NetDaqRange.Volts300 => "300v",
                NetDaqRange.Ohms300 => "300ohm",
                NetDaqRange.Kilohms3 => "3kohm",
                NetDaqRange.Kilohms30 => "30kohm",
                NetDaqRange.Kilohms300 => "300kohm",
                NetDaqRange.Megohms3 => "3mohm",
                NetDaqRange.Milliamps100 => "100ma",
                NetDaqRange.Loop4To20 => "4-20ma",
                _ => "auto"
            };
        }

        static NetDaqFunction? FunctionOf(string token)
        {
            // Matching goes through FunctionToken, so only the printed tokens are accepted; the
            // cast to a nullable type makes an unknown token give null instead of the first enum
            // value.
            return Enum.GetValues<NetDaqFunction>().Cast<NetDaqFunction?>().FirstOrDefault(function => string.Equals(FunctionToken(function!.Value), token, StringComparison.OrdinalIgnoreCase));
        }

        static NetDaqRange? RangeOf(string token)
        {
            // As with functions, an unknown range token gives null instead of the default enum
            // member.
            return Enum.GetValues<NetDaqRange>().Cast<NetDaqRange?>().FirstOrDefault(range => string.Equals(RangeToken(range!.Value), token, StringComparison.OrdinalIgnoreCase));
        }

        static NetDaqTagFault Parsed(NetDaqTagAddress address, out NetDaqTagAddress? point)
        {
            point = address;
            return NetDaqTagFault.None;
        }

        /// <summary>A whole number with no sign, decimal point or exponent — a channel or a line, not a float.</summary>
        static bool Whole(string text, out int value)
        {
            // NumberStyles.None refuses a sign, whitespace and separators, so "-1", "+3" and
            // "1,000" are invalid instead of being read as numbers.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A measured parameter — an R0 of 100.5, a shunt, a coefficient — as a
        /// finite number; <c>double.TryParse</c> would also accept <c>NaN</c>
        /// and <c>Infinity</c>.
        /// </summary>
        static bool Real(string text, out double value)
        {
            // The invariant culture makes "100.5" mean the same thing on every machine, whatever
            // its locale.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
        }

        static string Number(double value)
        {
            // The "R" format gives a string that parses back to the same double, so a value
            // survives a round trip through Normalize.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
