using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The NI-DAQmx discovery scan: one browsable Thing per device installed on the
/// machine. Each device has a fixed hardware layout, so the Thing advertises
/// exactly its own channels; a channel range such as <c>port0/line0:7</c> is
/// expanded to one Data Point per line.
/// </summary>
internal sealed class DaqmxDiscoveryScan
{
    /// <summary>
    /// A device whose analog input range stays within this many volts on both
    /// sides offers its analog inputs as thermocouple inputs where the channel
    /// supports them.
    /// </summary>
    private const double MillivoltInputLimit = 1;

    private const int VoltageMeasurementType = 10322;
    private const int CurrentMeasurementType = 10134;
    private const int ThermocoupleMeasurementType = 10303;

    private const double MinimumVoltage = -10;
    private const double MaximumVoltage = 10;

    private readonly IDaqmxLibraryProvider _provider;

    public DaqmxDiscoveryScan(IDaqmxLibraryProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <summary>
    /// Yields one result per device enumerated on the machine; reports per-device
    /// progress, and discovers nothing — with a reason logged — when NI-DAQmx is
    /// unavailable.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="cancellationToken"/> was cancelled.
    /// </exception>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> ScanAsync(
        IProgress<DiscoveryProgress>? progress,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!_provider.TryGet(out var daqmx, out var unavailableReason))
        {
            AppLog.For(LogSource.Connector).Information("The NI-DAQmx scan listed no device: {Reason}", unavailableReason);
            // The scan reports one NoDevice step with a count of zero so progress listeners still
            // get a final state.
            progress?.Report(new DiscoveryProgress(0, null, null, null, new DiscoveryStep(DiscoveryStepKind.NiDaqmxAbsent, null)));
            yield break;
        }

        // The native enumeration runs on the thread pool so the caller is not blocked.
        // Cancellation only stops the call from starting; it does not interrupt one already
        // running.
        var devices = await Task.Run(() => DeviceNames(daqmx!), cancellationToken).ConfigureAwait(false);
        var found = 0;

        foreach (var device in devices)
        {
            // Cancellation is checked before each device, so a device already being described is
            // still yielded.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DiscoveryProgress(found, null, null, null, new DiscoveryStep(DiscoveryStepKind.NiDaqmxReading, device)));

            var endpoint = DaqmxEndpoint.Build(device);
            var (description, productType) = await Task.Run(
                () => Describe(daqmx!, device, device, endpoint),
                cancellationToken).ConfigureAwait(false);

            // The count increments before the result is yielded, so progress reports each device
            // as found before the consumer handles it.
            progress?.Report(new DiscoveryProgress(++found));
            yield return new ProtocolDiscoveryResult
            {
                Endpoint = endpoint,
                SuggestedName = productType is null ? device : $"{device} ({productType})",
                Description = description,
                BrowseChannels = false
            };
        }
    }

    /// <summary>The NI-DAQmx device names enumerated on this machine.</summary>
    internal static IReadOnlyList<string> DeviceNames(IDaqmxLibrary daqmx)
    {
        ArgumentNullException.ThrowIfNull(daqmx);

        var status = daqmx.GetSystemDeviceNames(out var names);
        if (status < 0)
        {
            AppLog.For(LogSource.Connector).Warning(
                "NI-DAQmx did not list its devices (error {Status}): {Reason}",
                status, daqmx.GetExtendedErrorInfo());
            // A listing failure is logged and treated as no devices, so the scan yields nothing
            // instead of throwing.
            return [];
        }

        // The names are trimmed, names the endpoint check rejects are dropped,
        // and each device is listed once regardless of case.
        return [.. Split(names)
            .Where(static name => DaqmxEndpoint.Check(name) is DaqmxDeviceFault.None)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Describes one device — its product type, and one Data Point per channel it
    /// offers — as a <see cref="ThingDescription"/>; the product type is <see
    /// langword="null"/> when the driver did not report one.
    /// </summary>
    internal static (ThingDescription Description, string? ProductType) Describe(
        IDaqmxLibrary daqmx,
        string device,
        string assetName,
        string endpoint)
    {
        ArgumentNullException.ThrowIfNull(daqmx);

        // A failed or blank product-type read yields null, and the suggested name then falls back
        // to the bare device name.
        var productType = daqmx.GetDeviceProductType(device, out var value) >= 0
            && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

        List<DaqmxChannelAddress> channels = [];

        var analogInputs = Channels(daqmx, device, DaqmxChannelList.AnalogInputs);
        // The range is read only when the device has analog inputs, so a device without them makes
        // no range call.
        var limit = analogInputs.Count is 0 ? null : VoltageRangeOf(daqmx, device);
        // The span is compared by its larger side. A device reporting -0.08 to 0.08 V qualifies
        // (0.08 < 1), while one reaching ±1 V does not.
        var millivoltInputs = limit is { } range
            && Math.Max(Math.Abs(range.Minimum), Math.Abs(range.Maximum)) < MillivoltInputLimit;
        foreach (string channel in analogInputs)
        {
            if (AnalogMeasurementOf(daqmx, device, channel, millivoltInputs) is { } measurement)
                channels.Add(DaqmxChannelAddress.Offered(device, channel, measurement, measurement is DaqmxMeasurement.VoltageInput ? limit : null));
        }

        // A line listed both as an input and as an output is offered once, as an input.
        var digitalInputs = Channels(daqmx, device, DaqmxChannelList.DigitalInputLines);
        var digitalOutputs = Channels(daqmx, device, DaqmxChannelList.DigitalOutputLines);
        foreach (string line in digitalInputs.Concat(digitalOutputs).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Input membership is tested case-insensitively, matching the Distinct above, so
            // "Line0" and "line0" count as the same line.
            var measurement = digitalInputs.Contains(line, StringComparer.OrdinalIgnoreCase)
                ? DaqmxMeasurement.DigitalInput
                : DaqmxMeasurement.DigitalOutput;
            channels.Add(DaqmxChannelAddress.Offered(device, line, measurement));
        }

        channels.AddRange(Channels(daqmx, device, DaqmxChannelList.AnalogOutputs)
            .Select(channel => DaqmxChannelAddress.Offered(device, channel, DaqmxMeasurement.VoltageOutput)));
        channels.AddRange(Channels(daqmx, device, DaqmxChannelList.CounterInputs)
            .Select(channel => DaqmxChannelAddress.Offered(device, channel, DaqmxMeasurement.EdgeCount)));

        Dictionary<string, Property> properties = new(StringComparer.Ordinal);
        foreach (var point in channels)
            properties.TryAdd(point.Channel, PropertyOf(point));

        ThingDescription description = new()
        {
            Context =
            [
                "https://www.w3.org/2022/wot/td/v1.1"
            ],

            Id = $"urn:{assetName}",

            SecurityDefinitions = new SecurityDefinitions
            {
                NosecSc = new NosecSc
                {
                    Scheme = "nosec"
                }
            },
            Security = [ "nosec_sc" ],

            Type = [ "Thing" ],
            Name = assetName,
            Base = endpoint,
            Title = assetName,
            Properties = properties,
            Actions = []
        };

        return (description, productType);
    }

    /// <summary>
    /// The channel names of one kind that the named device reports, relative to
    /// the device, with channel ranges expanded to their members.
    /// </summary>
    private static List<string> Channels(IDaqmxLibrary daqmx, string device, DaqmxChannelList list)
    {
        var status = daqmx.GetDeviceChannels(device, list, out var names);
        if (status < 0)
        {
            AppLog.For(LogSource.Connector).Information(
                "NI-DAQmx did not list the {List} of {Device} (error {Status})", list, device, status);
            // A listing failure for one channel kind only drops that kind; the device still gets
            // its other channels.
            return [];
        }

        return Split(names)
            .SelectMany(static entry => Expand(entry))
            .Select(channel => DaqmxMeasurements.RelativeChannel(device, channel, out var reason)
                is var relative && reason is null ? relative : string.Empty)
            .Where(static channel => channel.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The measurement offered for an analog input channel: voltage before
    /// current before thermocouple, or <see langword="null"/> when the channel
    /// supports none of these.
    /// </summary>
    /// <remarks>
    /// When <paramref name="millivoltsOnly"/> is set, a thermocouple input is
    /// preferred over the others. A channel whose measurement types cannot be
    /// read is offered as a voltage input.
    /// </remarks>
    private static DaqmxMeasurement? AnalogMeasurementOf(
        IDaqmxLibrary daqmx,
        string device,
        string channel,
        bool millivoltsOnly)
    {
        // A failed read or an empty type list still offers the channel, as a voltage input, so it
        // stays browsable.
        if (daqmx.GetAnalogInputMeasurementTypes($"{device}/{channel}", out var types) < 0
            || types.Length is 0)
            return DaqmxMeasurement.VoltageInput;

        // The thermocouple check must run before the voltage check, or a millivolt device that
        // supports both would always be offered as voltage.
        if (millivoltsOnly && Array.IndexOf(types, ThermocoupleMeasurementType) >= 0)
            return DaqmxMeasurement.Thermocouple;

        if (Array.IndexOf(types, VoltageMeasurementType) >= 0)
            return DaqmxMeasurement.VoltageInput;

        if (Array.IndexOf(types, CurrentMeasurementType) >= 0)
            return DaqmxMeasurement.CurrentInput;

        return Array.IndexOf(types, ThermocoupleMeasurementType) >= 0
            ? DaqmxMeasurement.Thermocouple
            : null;
    }

    /// <summary>
    /// The span of a device's analog input voltage ranges, as a
    /// <c>(Minimum, Maximum)</c> pair in volts clamped to ±10 V — or <see
    /// langword="null"/> when the device reports no range or the clamped span
    /// is empty.
    /// </summary>
    private static (double Minimum, double Maximum)? VoltageRangeOf(IDaqmxLibrary daqmx, string device)
    {
        // At least one minimum/maximum pair is needed. A shorter array would leave Min or Max with
        // no elements.
        if (daqmx.GetAnalogInputVoltageRanges(device, out var ranges) < 0 || ranges.Length < 2)
            return null;

        // The range array carries one minimum and one maximum per range the
        // device offers, interleaved — even offsets the minimums, odd the
        // maximums — so the span runs from the lowest minimum to the highest
        // maximum.
        var minimum = ranges.Where(static (_, index) => index % 2 is 0).Min();
        var maximum = ranges.Where(static (_, index) => index % 2 is 1).Max();

        var low = Math.Max(MinimumVoltage, minimum);
        var high = Math.Min(MaximumVoltage, maximum);

        // The span is null when clamping leaves nothing, such as a range lying wholly above 10 V.
        return low < high ? (low, high) : null;
    }

    private static Property PropertyOf(DaqmxChannelAddress point)
    {
        var type = DaqmxMeasurements.DefaultTypeOf(point.Measurement);
        var access = DaqmxMeasurements.DefaultAccessOf(point.Measurement);

        return new Property
        {
            Type = WotTypeMap.WotType(type) switch
            {
                "boolean" => TypeEnum.Boolean,
                "integer" => TypeEnum.Integer,
                _ => TypeEnum.Number
            },
            ReadOnly = access is TagAccessType.ReadOnly,
            Observable = access is not TagAccessType.WriteOnly,
            Forms =
            [
                JObject.FromObject(
                    new { href = point.ToString(), type = WotTypeMap.XsdType(type), dataType = type.ToString() })
            ]
        };
    }

    /// <summary>
    /// Splits an NI-DAQmx name list at its commas, trimming each entry and
    /// dropping empty ones; a missing list yields nothing.
    /// </summary>
    private static IEnumerable<string> Split(string list) => (list ?? string.Empty).Split(
        ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Expands one <c>prefix firstN:lastN</c> channel range to its members; any
    /// other entry is yielded as it is.
    /// </summary>
    private static IEnumerable<string> Expand(string entry)
    {
        var range = ChannelRange.Match(entry);
        // An entry that is not a range, or whose numbers overflow int, is passed through unchanged
        // rather than dropped.
        if (!range.Success
            || !int.TryParse(range.Groups["first"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var first)
            || !int.TryParse(range.Groups["last"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var last))
        {
            yield return entry;

            yield break;
        }

        var step = first <= last ? 1 : -1;
        // Stepping until one past last in the direction of travel covers both ends and descending
        // ranges alike: "ai3:1" yields ai3, ai2, ai1. A single-member range such as "ai2:2" yields
        // just ai2.
        for (var number = first; number != last + step; number += step)
            yield return $"{range.Groups["prefix"].Value}{number.ToString(CultureInfo.InvariantCulture)}";
    }

    private static readonly Regex ChannelRange = new(
        @"^(?<prefix>.*?)(?<first>[0-9]+):(?<last>[0-9]+)$",
        RegexOptions.CultureInvariant);
}
