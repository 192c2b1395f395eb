using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration
{

/// <summary>
/// Reads and writes the locator of a DAQmx channel, for example ai0?measurement=voltageInput&amp;terminal=diff&amp;min=0&amp;max=5 or ctr0?measurement=edgeCount&amp;edge=falling&amp;direction=down&amp;initial=12&amp;input=PFI0. The first segment is the channel, the remainder the settings.
/// </summary>
public sealed class DaqmxChannelAddress
{

const string MeasurementParameter = "measurement";

const string TerminalParameter = "terminal";

const string MinimumParameter = "min";

const string MaximumParameter = "max";

const string ShuntParameter = "shunt";

const string ShuntOhmsParameter = "shuntOhms";

const string ThermocoupleParameter = "type";

const string CjcParameter = "cjc";

const string CjcTemperatureParameter = "cjcTemperature";

const string EdgeParameter = "edge";

const string DirectionParameter = "direction";

const string InitialParameter = "initial";

const string InputParameter = "input";

DaqmxChannelAddress(string deviceName, string channel, DaqmxMeasurement measurement, double minimum, double maximum, DaqmxTerminalConfiguration terminal, DaqmxThermocoupleType thermocouple, DaqmxCjcSource cjcSource, double cjcTemperature, DaqmxShuntLocation shunt, double shuntOhms, DaqmxEdge edge, DaqmxCountDirection direction, uint initialCount, string? counterTerminal)
{
DeviceName = deviceName;
Channel = channel;
Measurement = measurement;
Minimum = minimum;
Maximum = maximum;
Terminal = terminal;
Thermocouple = thermocouple;
CjcSource = cjcSource;
CjcTemperature = cjcTemperature;
Shunt = shunt;
ShuntOhms = shuntOhms;
Edge = edge;
Direction = direction;
InitialCount = initialCount;
CounterTerminal = counterTerminal;
}

/// <summary>
/// The device the channel belongs to; empty when the address names none.
/// </summary>
public string DeviceName { get; }

/// <summary>
/// The channel on that device, relative to its name.
/// </summary>
public string Channel { get; }

/// <summary>
/// The DAQmx physical channel name, '&lt;device&gt;/&lt;channel&gt;', or the channel alone when there is no device name.
/// </summary>
public string PhysicalChannel => DeviceName.Length == 0 ? Channel : DeviceName + "/" + Channel;

public DaqmxMeasurement Measurement { get; }

public double Minimum { get; }

public double Maximum { get; }

public DaqmxTerminalConfiguration Terminal { get; }

/// <summary>
/// The shunt resistor the current input uses, either the built-in one or an external one with its value in ShuntOhms.
/// </summary>
public DaqmxShuntLocation Shunt { get; }

/// <summary>
/// Used with an external shunt only.
/// </summary>
public double ShuntOhms { get; }

public DaqmxThermocoupleType Thermocouple { get; }

public DaqmxCjcSource CjcSource { get; }

/// <summary>
/// Alongside CjcSource.ConstantValue only.
/// </summary>
public double CjcTemperature { get; }

public DaqmxEdge Edge { get; }

public DaqmxCountDirection Direction { get; }

public uint InitialCount { get; }

/// <summary>
/// The terminal the counter counts edges on, when one is set.
/// </summary>
public string? CounterTerminal { get; }

/// <summary>
/// The locator for a device and a tag.
/// </summary>
public static string BuildHref(Device device, Tag tag)
=> For(device, tag).ToString();

/// <summary>
/// The address a tag on a device describes, with the defaults of its measurement for every setting the tag leaves unset.
/// </summary>
public static DaqmxChannelAddress For(Device device, Tag tag)
{
ArgumentNullException.ThrowIfNull(device);
ArgumentNullException.ThrowIfNull(tag);

var deviceName = DaqmxEndpoint.Name(device.DaqmxDeviceName);
var measurement = tag.DaqmxMeasurement ?? DaqmxMeasurement.VoltageInput;
var (minimum, maximum) = DaqmxMeasurements.DefaultRangeOf(measurement);

// Each setting the tag leaves null takes the same default Offered and Parse use, so a tag with
// nothing set round-trips through ToString and Parse unchanged.
return new(deviceName, DaqmxMeasurements.RelativeChannel(deviceName, tag.Address), measurement,
minimum: tag.DaqmxMinimum ?? minimum,
maximum: tag.DaqmxMaximum ?? maximum,
terminal: tag.DaqmxTerminal ?? DaqmxTerminalConfiguration.Default,
thermocouple: tag.DaqmxThermocouple ?? DaqmxThermocoupleType.K,
cjcSource: tag.DaqmxCjcSource ?? DaqmxCjcSource.BuiltIn,
cjcTemperature: tag.DaqmxCjcTemperature ?? 25d,
shunt: tag.DaqmxShunt ?? DaqmxShuntLocation.Default,
shuntOhms: tag.DaqmxShuntOhms ?? 249d,
edge: tag.DaqmxEdge ?? DaqmxEdge.Rising,
direction: tag.DaqmxCountDirection ?? DaqmxCountDirection.Up,
initialCount: tag.DaqmxInitialCount is >= 0 and <= uint.MaxValue ? (uint)tag.DaqmxInitialCount.Value : 0,
counterTerminal: DaqmxMeasurements.CounterTerminal(deviceName, tag.DaqmxCounterTerminal));
}

/// <summary>
/// A new address with the given range, or the measurement's default range, and default settings beside it.
/// </summary>
public static DaqmxChannelAddress Offered(string? deviceName, string channel, DaqmxMeasurement measurement, (double Minimum, double Maximum)? range = null)
{
var (minimum, maximum) = range ?? DaqmxMeasurements.DefaultRangeOf(measurement);
return new(DaqmxEndpoint.Name(deviceName), channel, measurement, minimum, maximum,
DaqmxTerminalConfiguration.Default, DaqmxThermocoupleType.K, DaqmxCjcSource.BuiltIn, 25d,
DaqmxShuntLocation.Default, 249d, DaqmxEdge.Rising, DaqmxCountDirection.Up, initialCount: 0, counterTerminal: null);
}

/// <summary>
/// The settings when the text reads as one, otherwise nothing.
/// </summary>
public static DaqmxChannelAddress? TryParse(string? href)
{
try
{
return Parse(href);
}
catch (FormatException)
{
return null;
}
}

/// <summary>
/// The settings the text carries; a missing channel, a malformed or repeated setting, an unknown value, and a setting the measurement does not take throw a FormatException.
/// </summary>
public static DaqmxChannelAddress Parse(string? href)
{
var text = href?.Trim() ?? string.Empty;
var query = text.IndexOf('?', StringComparison.Ordinal);
// Leading slashes are dropped, so "/Dev1/ai0" and "Dev1/ai0" read the same; only the first '?'
// separates the channel from its settings.
var channel = (query < 0 ? text : text[..query]).Trim().TrimStart('/');
var parameters = query < 0 ? string.Empty : text[(query + 1)..];

if (channel.Length == 0)
{
throw new FormatException("The address names no physical channel.");
}

var slash = channel.IndexOf('/', StringComparison.Ordinal);
// A slash splits off a device name only when the whole text is not itself a channel whose
// measurement can be inferred from its name, so such a channel keeps its slash and gets an empty
// device name.
var deviceName = slash > 0 && !DaqmxMeasurements.NaturalMeasurementOf(channel).HasValue ? channel[..slash] : string.Empty;
var relative = deviceName.Length == 0 ? channel : channel[(slash + 1)..];

var values = new Dictionary<string, string>(StringComparer.Ordinal);
foreach (var term in parameters.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
// The split is limited to two parts, so a value may itself contain '=', as in "input=a=b", which
// reads as "a=b"; a term with no '=' throws.
var pair = term.Split('=', 2);
// Keys and values are unescaped before the duplicate check, so "min" and its percent-encoded
// spelling count as the same setting and the second one throws.
if (pair.Length != 2 || !values.TryAdd(Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1])))
{
throw new FormatException($"'{term}' is not a setting of the address.");
}
}

// Removing the measurement first leaves only its settings, and a missing measurement falls back to
// voltageInput, as in For.
var measurement = values.Remove(MeasurementParameter, out var measurementText) ? ReadMeasurement(measurementText) : DaqmxMeasurement.VoltageInput;
var (minimumDefault, maximumDefault) = DaqmxMeasurements.DefaultRangeOf(measurement);
var ranged = DaqmxMeasurements.HasRange(measurement);
// A range given on a measurement without one is not read here and fails at the leftover check.
var minimum = Take(values, MinimumParameter, ranged, ReadNumber, minimumDefault);
var maximum = Take(values, MaximumParameter, ranged, ReadNumber, maximumDefault);

var terminal = Take(values, TerminalParameter, DaqmxMeasurements.HasTerminalConfiguration(measurement), ReadTerminal, DaqmxTerminalConfiguration.Default);
var currentInput = measurement == DaqmxMeasurement.CurrentInput;
var shunt = Take(values, ShuntParameter, currentInput, ReadShunt, DaqmxShuntLocation.Default);
// The shunt resistance is read only after the shunt, because it applies to an external shunt
// alone; with the built-in shunt a shuntOhms setting is left over and rejected below.
var shuntOhms = Take(values, ShuntOhmsParameter, currentInput && shunt == DaqmxShuntLocation.External, ReadNumber, 249d);
var thermocouple = measurement == DaqmxMeasurement.Thermocouple;
var kind = Take(values, ThermocoupleParameter, thermocouple, ReadThermocouple, DaqmxThermocoupleType.K);
var cjcSource = Take(values, CjcParameter, thermocouple, ReadCjc, DaqmxCjcSource.BuiltIn);
// The CJC temperature likewise applies only once the CJC source is known to be the constant one.
var cjcTemperature = Take(values, CjcTemperatureParameter, thermocouple && cjcSource == DaqmxCjcSource.ConstantValue, ReadNumber, 25d);
var counting = measurement == DaqmxMeasurement.EdgeCount;
var edge = Take(values, EdgeParameter, counting, ReadEdge, DaqmxEdge.Rising);
var direction = Take(values, DirectionParameter, counting, ReadDirection, DaqmxCountDirection.Up);
var initial = Take(values, InitialParameter, counting, ReadCount, 0u);
// An empty input value becomes null below, so "input=" and no input setting read the same.
var counterTerminal = Take(values, InputParameter, counting, static value => value.Trim(), null);

// Every setting the measurement takes has been removed by now, so anything left is unknown or
// belongs to another measurement, as in "shunt=external" on a thermocouple; the first such key is
// named in the error.
if (values.Count > 0)
{
throw new FormatException($"The {Token(measurement)} measurement takes no '{values.Keys.First()}' setting.");
}

return new(
deviceName,
relative,
measurement,
minimum,
maximum,
terminal,
kind,
cjcSource,
cjcTemperature,
shunt,
shuntOhms,
edge,
direction,
initial,
string.IsNullOrEmpty(counterTerminal) ? null : counterTerminal);
}

/// <summary>
/// The offered settings become the tag, its value type and access type following the measurement.
/// </summary>
public void ApplyTo(Tag tag)
{
ArgumentNullException.ThrowIfNull(tag);
// Only the relative channel is stored; the device name comes from the device when For rebuilds the
// address.
tag.Address = Channel;
tag.DaqmxMeasurement = Measurement;

var ranged = DaqmxMeasurements.HasRange(Measurement);
// Settings of other measurements are set to null on the tag, so switching a tag from currentInput
// to edgeCount clears its shunt and leaves no stale values behind.
tag.DaqmxMinimum = ranged ? Minimum : null;
tag.DaqmxMaximum = ranged ? Maximum : null;
tag.DaqmxTerminal = DaqmxMeasurements.HasTerminalConfiguration(Measurement) ? Terminal : null;
var currentInput = Measurement == DaqmxMeasurement.CurrentInput;
tag.DaqmxShunt = currentInput ? Shunt : null;
// The resistance is kept only for an external shunt, matching what ToString writes and Parse
// reads.
tag.DaqmxShuntOhms = currentInput && Shunt == DaqmxShuntLocation.External ? ShuntOhms : null;
var thermocouple = Measurement == DaqmxMeasurement.Thermocouple;
tag.DaqmxThermocouple = thermocouple ? Thermocouple : null;
tag.DaqmxCjcSource = thermocouple ? CjcSource : null;
tag.DaqmxCjcTemperature = thermocouple && CjcSource == DaqmxCjcSource.ConstantValue ? CjcTemperature : null;
var counting = Measurement == DaqmxMeasurement.EdgeCount;
tag.DaqmxEdge = counting ? Edge : null;
tag.DaqmxCountDirection = counting ? Direction : null;
tag.DaqmxInitialCount = counting ? InitialCount : null;
tag.DaqmxCounterTerminal = counting ? CounterTerminal : null;

// A value type or access type the measurement does not support falls back to the measurement's default.
if (DaqmxMeasurements.ValueTypesOf(Measurement).Contains(tag.OpcUaType) is false)
{
tag.OpcUaType = DaqmxMeasurements.DefaultTypeOf(Measurement);
}
if (DaqmxMeasurements.AccessTypesOf(Measurement).Contains(tag.AccessType) is false)
{
tag.AccessType = DaqmxMeasurements.DefaultAccessOf(Measurement);
}
}

/// <summary>
/// A DaqmxMeasurement's locator name, lower-cased the way a hand-written href spells it.
/// </summary>
public static string Token(DaqmxMeasurement measurement)
{
var text = measurement.ToString();
// Only the first letter is lowered, so VoltageInput becomes voltageInput; an empty enum name would
// throw here, which a declared enum member never has.
return char.ToLowerInvariant(text[0]) + text[1..];
}

/// <summary>
/// A DaqmxTerminalConfiguration's locator name.
/// </summary>
public static string Token(DaqmxTerminalConfiguration terminal) => terminal switch
{
DaqmxTerminalConfiguration.Differential => "diff",
DaqmxTerminalConfiguration.ReferencedSingleEnded => "rse",
DaqmxTerminalConfiguration.NonReferencedSingleEnded => "nrse",
DaqmxTerminalConfiguration.PseudoDifferential => "pseudoDiff",
_ => "default",
};

/// <summary>
/// The offered settings as a locator, the channel first and only the parameters the measurement takes behind it, each under the name Parse reads back.
/// </summary>
public override string ToString()
{
// The measurement is always written, even voltageInput, so the locator never depends on Parse's
// default.
var builder = new StringBuilder(PhysicalChannel).Append('?').Append(MeasurementParameter).Append('=').Append(Token(Measurement));

switch (Measurement)
{
case DaqmxMeasurement.VoltageInput:
Append(builder, TerminalParameter, Token(Terminal));
AppendRange(builder);
break;

case DaqmxMeasurement.CurrentInput:
Append(builder, TerminalParameter, Token(Terminal));
AppendRange(builder);
Append(builder, ShuntParameter, Lower(Shunt.ToString()));
if (Shunt == DaqmxShuntLocation.External)
{
Append(builder, ShuntOhmsParameter, Number(ShuntOhms));
}
break;

case DaqmxMeasurement.Thermocouple:
Append(builder, ThermocoupleParameter, Thermocouple.ToString());
// These spellings must match ReadCjc, which compares against the same "constant" and "builtIn"
// texts.
Append(builder, CjcParameter, CjcSource == DaqmxCjcSource.ConstantValue ? "constant" : "builtIn");
if (CjcSource == DaqmxCjcSource.ConstantValue)
{
Append(builder, CjcTemperatureParameter, Number(CjcTemperature));
}
AppendRange(builder);
break;

case DaqmxMeasurement.VoltageOutput:
AppendRange(builder);
break;

case DaqmxMeasurement.EdgeCount:
Append(builder, EdgeParameter, Lower(Edge.ToString()));
Append(builder, DirectionParameter, Lower(Direction.ToString()));
Append(builder, InitialParameter, InitialCount.ToString(CultureInfo.InvariantCulture));
if (CounterTerminal is { Length: > 0 })
{
// The counter terminal is escaped because it may hold '&', '=' or '/'; Parse unescapes it back.
Append(builder, InputParameter, Uri.EscapeDataString(CounterTerminal));
}
break;
}

return builder.ToString();
}

void AppendRange(StringBuilder href)
{
Append(href, MinimumParameter, Number(Minimum));
Append(href, MaximumParameter, Number(Maximum));
}

static void Append(StringBuilder href, string name, string value)
{
href.Append('&').Append(name).Append('=').Append(value);
}

static string Number(double value)
=> value.ToString("R", CultureInfo.InvariantCulture);

static string Lower(string name)
=> char.ToLowerInvariant(name[0]) + name[1..];

// The settings that only apply to their measurement are read only when it is the one named, so a group's value never spills across a switch.
static T Take<T>(Dictionary<string, string> values, string name, bool applies, Func<string, T> read, T fallback)
=> applies && values.Remove(name, out var text) ? read(text) : fallback;

static DaqmxMeasurement ReadMeasurement(string text)
=> ReadToken(DaqmxMeasurements.All, Token, text, MeasurementParameter);

static DaqmxTerminalConfiguration ReadTerminal(string text)
=> ReadToken(DaqmxMeasurements.TerminalConfigurations, Token, text, TerminalParameter);

static DaqmxShuntLocation ReadShunt(string text)
=> ReadToken(DaqmxMeasurements.ShuntLocations, shunt => Lower(shunt.ToString()), text, ShuntParameter);

static DaqmxThermocoupleType ReadThermocouple(string text)
=> ReadToken(DaqmxMeasurements.ThermocoupleTypes, type => type.ToString(), text, ThermocoupleParameter);

static DaqmxCjcSource ReadCjc(string text)
=> ReadToken(DaqmxMeasurements.CjcSources, source => source == DaqmxCjcSource.ConstantValue ? "constant" : "builtIn", text, CjcParameter);

static DaqmxEdge ReadEdge(string text)
=> ReadToken(DaqmxMeasurements.Edges, edge => Lower(edge.ToString()), text, EdgeParameter);

static DaqmxCountDirection ReadDirection(string text)
=> ReadToken(DaqmxMeasurements.CountDirections, direction => Lower(direction.ToString()), text, DirectionParameter);

static T ReadToken<T>(IReadOnlyList<T> choices, Func<T, string> token, string text, string name)
{
foreach (var choice in choices)
{
// Matching ignores case, so "DIFF" and "Diff" both read as differential, but writing always uses
// the canonical spelling.
if (string.Equals(token(choice), text, StringComparison.OrdinalIgnoreCase))
{
return choice;
}
}

throw new FormatException($"'{text}' is not a value of the '{name}' setting.");
}

static double ReadNumber(string text)
{
// NaN and infinities parse as doubles but are rejected, so a range or resistance is always a
// finite number.
if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) is false || double.IsFinite(value) is false)
{
throw new FormatException($"'{text}' is not a number.");
}

return value;
}

static uint ReadCount(string text)
{
// NumberStyles.None admits digits only, so a sign, spaces, a decimal point or thousands separators
// all throw; "12" reads as 12.
if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var count) is false)
{
throw new FormatException($"'{text}' is not a count from 0 to {uint.MaxValue}.");
}

return count;
}
}

}
