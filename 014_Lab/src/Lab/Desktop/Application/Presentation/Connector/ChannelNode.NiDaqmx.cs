/*
 * Part of the channel editor that handles NI DAQmx tags, generic serial/TCP fields and the Omron
 * protocol context. The editable DAQmx properties are filled from a stored tag by LoadNiDaqmx and
 * written back by ApplyNiDaqmxTo. The Show flags decide both which inputs the editor offers and
 * which fields are saved; fields that do not apply are stored as null. Changing the measurement or
 * the channel resets the range and pulls the value type and access type back to choices the
 * measurement offers. The device name, the Omron protocol and the FINS transport are read from
 * live context delegates first, then from the values captured at load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ChannelNode
{
    private void ApplyGenericTo(Tag tag)
    {
        // For other drivers the tag's generic fields are left exactly as they were.
        if (!IsGenericSerialTcp)
        {
            return;
        }

        tag.GenericMode = GenericMode;
        // Empty text is stored as null rather than an empty string, so a blank field and an unset
        // field are saved the same way.
        tag.GenericRequest = string.IsNullOrEmpty(GenericRequest) ? null : GenericRequest;
        tag.GenericFilter = GenericFilter;
        tag.GenericFilterText = string.IsNullOrEmpty(GenericFilterText) ? null : GenericFilterText;
        tag.GenericExtraction = GenericExtraction;
        tag.GenericStart = GenericStart;
        tag.GenericLength = GenericLength;
        tag.GenericSeparator = string.IsNullOrEmpty(GenericSeparator) ? null : GenericSeparator;
        tag.GenericField = GenericField;
        tag.GenericPattern = string.IsNullOrEmpty(GenericPattern) ? null : GenericPattern;
        // Only true is stored; false becomes null, so the tag carries the flag only when it is
        // set.
        tag.GenericDecimalComma = GenericDecimalComma ? true : null;
        tag.GenericWriteTemplate = string.IsNullOrEmpty(GenericWriteTemplate) ? null : GenericWriteTemplate;
        tag.GenericAcknowledgement = string.IsNullOrEmpty(GenericAcknowledgement) ? null : GenericAcknowledgement;
    }

    // --- NI DAQmx ----------------------------------------------------------

    public bool IsNiDaqmx => _driver.Kind == DriverKind.NiDaqmx;

    public DaqmxMeasurement DaqmxMeasurement { get; set; }

    public double DaqmxMinimum { get; set; }
    public double DaqmxMaximum { get; set; }
    public DaqmxTerminalConfiguration DaqmxTerminal { get; set; }
    public DaqmxThermocoupleType DaqmxThermocouple { get; set; } = DaqmxThermocoupleType.K;
    public DaqmxCjcSource DaqmxCjcSource { get; set; }
    public double DaqmxCjcTemperature { get; set; } = 25;
    public DaqmxShuntLocation DaqmxShunt { get; set; }
    public double DaqmxShuntOhms { get; set; } = 249;
    public DaqmxEdge DaqmxEdge { get; set; }
    public DaqmxCountDirection DaqmxCountDirection { get; set; }
    public long DaqmxInitialCount { get; set; }

    public string DaqmxCounterTerminal { get; set; } = string.Empty;

    public static IReadOnlyList<DaqmxMeasurement> DaqmxMeasurementChoices =>
        Domain.Components.Communication.Configuration.DaqmxMeasurements.All;

    public static IReadOnlyList<DaqmxTerminalConfiguration> DaqmxTerminalChoices =>
        Domain.Components.Communication.Configuration.DaqmxMeasurements.TerminalConfigurations;

    public static IReadOnlyList<DaqmxThermocoupleType> DaqmxThermocoupleChoices =>
        Domain.Components.Communication.Configuration.DaqmxMeasurements.ThermocoupleTypes;

    public static IReadOnlyList<DaqmxCjcSource> DaqmxCjcChoices =>
        Domain.Components.Communication.Configuration.DaqmxMeasurements.CjcSources;

    public static IReadOnlyList<DaqmxShuntLocation> DaqmxShuntChoices =>
        Domain.Components.Communication.Configuration.DaqmxMeasurements.ShuntLocations;

    public static IReadOnlyList<DaqmxEdge> DaqmxEdgeChoices =>
        Domain.Components.Communication.Configuration.DaqmxMeasurements.Edges;

    public static IReadOnlyList<DaqmxCountDirection> DaqmxDirectionChoices =>
        Domain.Components.Communication.Configuration.DaqmxMeasurements.CountDirections;

    /// <summary>
    /// Each Show flag also gates what ApplyNiDaqmxTo writes, so hiding an input also drops its
    /// value from the saved tag.
    /// </summary>
    public bool ShowDaqmxRange =>
        IsNiDaqmx && Domain.Components.Communication.Configuration.DaqmxMeasurements.HasRange(DaqmxMeasurement);

    public bool ShowDaqmxTerminal =>
        IsNiDaqmx &&
        Domain.Components.Communication.Configuration.DaqmxMeasurements
            .HasTerminalConfiguration(DaqmxMeasurement);

    public bool ShowDaqmxThermocouple => IsNiDaqmx && DaqmxMeasurement == DaqmxMeasurement.Thermocouple;

    /// <summary>
    /// Builds on ShowDaqmxThermocouple, so it already implies a DAQmx driver and a thermocouple
    /// measurement.
    /// </summary>
    public bool ShowDaqmxCjcTemperature =>
        ShowDaqmxThermocouple && DaqmxCjcSource == DaqmxCjcSource.ConstantValue;

    public bool ShowDaqmxShunt => IsNiDaqmx && DaqmxMeasurement == DaqmxMeasurement.CurrentInput;

    public bool ShowDaqmxShuntOhms =>
        ShowDaqmxShunt && DaqmxShunt == DaqmxShuntLocation.External;

    public bool ShowDaqmxCounter => IsNiDaqmx && DaqmxMeasurement == DaqmxMeasurement.EdgeCount;

    /// <summary>
    /// True when the device-relative counter channel is a chassis counter channel.
    /// </summary>
    public bool IsDaqmxChassisCounter =>
        ShowDaqmxCounter &&
        Domain.Components.Communication.Configuration.DaqmxMeasurements.IsChassisCounter(
            Domain.Components.Communication.Configuration.DaqmxMeasurements
                .RelativeChannel(DaqmxDeviceName, Address));

    /// <summary>
    /// Prefers the device name from the live DeviceContext delegate. It falls back to the name
    /// captured in LoadNiDaqmx when the delegate is unset, returns null, or has no name.
    /// </summary>
    private string? DaqmxDeviceName => DeviceContext?.Invoke()?.DaqmxDeviceName ?? _loadedDaqmxDevice;

    public string DaqmxRangeLabel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Current input gives the milliampere label and thermocouple gives the Celsius label;
        // every other measurement gets the volts label.
        return text[DaqmxMeasurement == DaqmxMeasurement.CurrentInput
            ? "Daqmx_RangeMilliamperes"
            : DaqmxMeasurement == DaqmxMeasurement.Thermocouple
                ? "Daqmx_RangeCelsius"
                : "Daqmx_RangeVolts"];
    }

    public string DaqmxRangeNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[DaqmxMeasurement == DaqmxMeasurement.VoltageOutput
            ? "Daqmx_OutputRangeNote"
            : "Daqmx_InputRangeNote"];
    }

    public string DaqmxMeasurementNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The resource key is built from the enum member's name, e.g. Thermocouple gives
        // "Daqmx_MeasurementNote_Thermocouple". Renaming a member therefore needs a matching
        // resource key.
        return text[$"Daqmx_MeasurementNote_{DaqmxMeasurement}"];
    }

    private IReadOnlyList<OpcUaDataType> DaqmxOpcUaTypes
    {
        get
        {
            var offered = Domain.Components.Communication.Configuration.DaqmxMeasurements
                .ValueTypesOf(DaqmxMeasurement);
            // Lists every enum value in declaration order, keeping those the measurement offers
            // plus the current OpcUaType. The current selection stays in the list even when the
            // measurement does not offer it.
            return [.. System.Enum.GetValues<OpcUaDataType>().Where(type =>
                offered.Contains(type) || type == OpcUaType)];
        }
    }

    private IReadOnlyList<TagAccessType> DaqmxAccessTypes
    {
        get
        {
            var offered = Domain.Components.Communication.Configuration.DaqmxMeasurements
                .AccessTypesOf(DaqmxMeasurement);
            // Same filter as the value types: offered access types plus the current AccessType.
            return [.. System.Enum.GetValues<TagAccessType>().Where(access =>
                offered.Contains(access) || access == AccessType)];
        }
    }

    /// <summary>
    /// Non-DAQmx drivers get None without calling Check.
    /// </summary>
    private DaqmxTagFault DaqmxFault =>
        IsNiDaqmx
            ? Domain.Components.Communication.Configuration.DaqmxMeasurements.Check(
                DaqmxDeviceName, DaqmxMeasurement, Address, OpcUaType, AccessType,
                DaqmxMinimum, DaqmxMaximum, DaqmxCjcSource, DaqmxCjcTemperature,
                DaqmxShunt, DaqmxShuntOhms, DaqmxInitialCount, DaqmxCounterTerminal)
            : DaqmxTagFault.None;

    private string DaqmxFaultText(IStringLocalizer text)
    {
        var fault = DaqmxFault;
        switch (fault)
        {
            case DaqmxTagFault.None:
                return string.Empty;
            case DaqmxTagFault.ChannelOfAnotherDevice:
                // The returned channel is discarded; only the out value, the device named in the
                // address, is used in the message.
                Domain.Components.Communication.Configuration.DaqmxMeasurements
                    .RelativeChannel(DaqmxDeviceName, Address, out var other);
                return text["DaqmxTagFault_ChannelOfAnotherDevice",
                    other ?? string.Empty,
                    Domain.Components.Communication.Configuration.DaqmxEndpoint.Name(DaqmxDeviceName)];
            case DaqmxTagFault.TypeNotOfMeasurement:
                return text["DaqmxTagFault_TypeNotOfMeasurement",
                    string.Join(", ", Domain.Components.Communication.Configuration.DaqmxMeasurements
                        .ValueTypesOf(DaqmxMeasurement))];
            case DaqmxTagFault.AccessNotOfMeasurement:
                return text["DaqmxTagFault_AccessNotOfMeasurement",
                    string.Join(", ", Domain.Components.Communication.Configuration.DaqmxMeasurements
                        .AccessTypesOf(DaqmxMeasurement).Select(access =>
                            ConnectorOptionNames.For(access, text)))];
            case DaqmxTagFault.InitialCountOutOfRange:
                // The literal is passed as the message's format argument; it is not read from the
                // check.
                return text["DaqmxTagFault_InitialCountOutOfRange", 4294967295L];
            default:
                // Any other fault maps to a key built from its enum name, so a new fault needs a
                // resource named "DaqmxTagFault_" plus that name.
                return text[$"DaqmxTagFault_{fault}"];
        }
    }

    /// <summary>
    /// Digital input and output share one hint; any measurement not listed falls to the analog
    /// input hint.
    /// </summary>
    private string DaqmxAddressHint(IStringLocalizer text) => DaqmxMeasurement switch
    {
        DaqmxMeasurement.DigitalInput or DaqmxMeasurement.DigitalOutput =>
            text["DaqmxChannelHint_DigitalLine"],
        DaqmxMeasurement.VoltageOutput => text["DaqmxChannelHint_AnalogOutput"],
        DaqmxMeasurement.EdgeCount => text["DaqmxChannelHint_Counter"],
        _ => text["DaqmxChannelHint_AnalogInput"],
    };

    /// <summary>
    /// Runs after the user picks a measurement. The minimum and maximum are always replaced by the
    /// measurement's defaults, even if the user had edited them.
    /// </summary>
    public void OnDaqmxMeasurementChanged()
    {
        if (!IsNiDaqmx)
        {
            return;
        }

        (DaqmxMinimum, DaqmxMaximum) = Domain.Components.Communication.Configuration.DaqmxMeasurements
            .DefaultRangeOf(DaqmxMeasurement);
        // The type and access are changed only when the current choice is not offered. The
        // matching change handler then runs so state that depends on them is updated too.
        if (!Domain.Components.Communication.Configuration.DaqmxMeasurements
            .ValueTypesOf(DaqmxMeasurement).Contains(OpcUaType))
        {
            OpcUaType = Domain.Components.Communication.Configuration.DaqmxMeasurements
                .DefaultTypeOf(DaqmxMeasurement);
            OnOpcUaTypeChanged();
        }
        if (!Domain.Components.Communication.Configuration.DaqmxMeasurements
            .AccessTypesOf(DaqmxMeasurement).Contains(AccessType))
        {
            AccessType = Domain.Components.Communication.Configuration.DaqmxMeasurements
                .DefaultAccessOf(DaqmxMeasurement);
            OnAccessTypeChanged();
        }
    }

    /// <summary>
    /// Resynchronizes the editor to the channel just entered: rewrites a full channel
    /// to the device-relative form, switches to the measurement the channel names when
    /// the current one does not fit it, and reports whether the OPC UA type changed.
    /// </summary>
    private bool SettleDaqmxToChannel()
    {
        // When no fault is reported, the typed address is replaced by the returned channel.
        // Otherwise the address stays as typed, but the returned channel is still used for the fit
        // test.
        var channel = Domain.Components.Communication.Configuration.DaqmxMeasurements
            .RelativeChannel(DaqmxDeviceName, Address, out var fault);
        if (fault is null)
        {
            Address = channel;
        }
        // The measurement is switched only when the current one does not fit the channel and a
        // natural measurement exists; otherwise nothing changes and false is returned.
        if (!Domain.Components.Communication.Configuration.DaqmxMeasurements
                .ChannelFits(DaqmxMeasurement, channel)
            && Domain.Components.Communication.Configuration.DaqmxMeasurements
                .NaturalMeasurementOf(channel) is { } natural)
        {
            // Captured before OnDaqmxMeasurementChanged, which may reassign OpcUaType, so the
            // comparison shows whether it did.
            var type = OpcUaType;
            DaqmxMeasurement = natural;
            OnDaqmxMeasurementChanged();

            return type != OpcUaType;
        }

        return false;
    }

    private void LoadNiDaqmx(Device device, Tag tag)
    {
        // Set first so DaqmxDeviceName can fall back to it when no device context is available.
        _loadedDaqmxDevice = device.DaqmxDeviceName;
        // The measurement must be loaded before the range, because the default range depends on
        // it.
        DaqmxMeasurement = tag.DaqmxMeasurement.GetValueOrDefault();
        (double minimum, double maximum) = Domain.Components.Communication.Configuration.DaqmxMeasurements
            .DefaultRangeOf(DaqmxMeasurement);
        // Each bound falls back on its own. A tag with a stored minimum but no maximum keeps its
        // minimum and takes the measurement's default maximum.
        DaqmxMinimum = tag.DaqmxMinimum ?? minimum;
        DaqmxMaximum = tag.DaqmxMaximum ?? maximum;
        DaqmxTerminal = tag.DaqmxTerminal.GetValueOrDefault();
        // These fallbacks match the property initializers (type K, 25 and 249), so a
        // loaded tag without these fields looks the same as a fresh editor.
        DaqmxThermocouple = tag.DaqmxThermocouple ?? DaqmxThermocoupleType.K;
        DaqmxCjcSource = tag.DaqmxCjcSource.GetValueOrDefault();
        DaqmxCjcTemperature = tag.DaqmxCjcTemperature ?? 25;
        DaqmxShunt = tag.DaqmxShunt.GetValueOrDefault();
        DaqmxShuntOhms = tag.DaqmxShuntOhms ?? 249;
        DaqmxEdge = tag.DaqmxEdge.GetValueOrDefault();
        DaqmxCountDirection = tag.DaqmxCountDirection.GetValueOrDefault();
        DaqmxInitialCount = tag.DaqmxInitialCount ?? 0;
        DaqmxCounterTerminal = tag.DaqmxCounterTerminal;
    }

    /// <summary>
    /// Mutates the given tag and returns the same instance, so the update can be used inside an
    /// expression.
    /// </summary>
    private Tag WithNiDaqmxFields(Tag tag)
    {
        ApplyNiDaqmxTo(tag);
        return tag;
    }

    private void ApplyNiDaqmxTo(Tag tag)
    {
        if (!IsNiDaqmx)
        {
            return;
        }

        // The address is saved through the two-argument RelativeChannel rather than copied as
        // typed.
        tag.Address = Domain.Components.Communication.Configuration.DaqmxMeasurements
            .RelativeChannel(DaqmxDeviceName, Address);
        tag.DaqmxMeasurement = DaqmxMeasurement;

        // Equivalent to ShowDaqmxRange here, because IsNiDaqmx has already been checked.
        bool hasRange = Domain.Components.Communication.Configuration.DaqmxMeasurements.HasRange(
            DaqmxMeasurement);
        // Settings that do not apply are written as null. A tag switched from thermocouple to
        // voltage therefore loses its old thermocouple and CJC values when saved.
        tag.DaqmxMinimum = hasRange ? DaqmxMinimum : null;
        tag.DaqmxMaximum = hasRange ? DaqmxMaximum : null;
        tag.DaqmxTerminal = ShowDaqmxTerminal ? DaqmxTerminal : null;
        tag.DaqmxShunt = ShowDaqmxShunt ? DaqmxShunt : null;
        tag.DaqmxShuntOhms = ShowDaqmxShuntOhms ? DaqmxShuntOhms : null;
        tag.DaqmxThermocouple = ShowDaqmxThermocouple ? DaqmxThermocouple : null;
        // The CJC source is kept for any thermocouple, but the CJC temperature only when the
        // source is a constant value.
        tag.DaqmxCjcSource = ShowDaqmxThermocouple ? DaqmxCjcSource : null;
        tag.DaqmxCjcTemperature = ShowDaqmxCjcTemperature ? DaqmxCjcTemperature : null;
        tag.DaqmxEdge = ShowDaqmxCounter ? DaqmxEdge : null;
        tag.DaqmxCountDirection = ShowDaqmxCounter ? DaqmxCountDirection : null;
        tag.DaqmxInitialCount = ShowDaqmxCounter ? DaqmxInitialCount : null;
        // The counter terminal is trimmed; a blank or whitespace-only value is saved as null.
        tag.DaqmxCounterTerminal =
            ShowDaqmxCounter && !string.IsNullOrWhiteSpace(DaqmxCounterTerminal)
                ? DaqmxCounterTerminal.Trim()
                : null;
    }

    /// <summary>
    /// The protocol comes from the live context delegate when it is set, otherwise from the value
    /// captured at load.
    /// </summary>
    public System.Func<OmronProtocol>? OmronProtocolContext { get; set; }
    public OmronProtocol OmronProtocol => OmronProtocolContext?.Invoke() ?? _loadedOmronProtocol;

    public System.Func<FinsTransport>? FinsTransportContext { get; set; }
    public FinsTransport FinsTransport => FinsTransportContext?.Invoke() ?? _loadedFinsTransport;

    public bool IsOmron => _driver.Kind == DriverKind.Omron;
    public bool IsOmronFins => IsOmron && OmronProtocol == OmronProtocol.Fins;
    public bool IsOmronNjNx => IsOmron && OmronProtocol == OmronProtocol.NjNx;
    /// <summary>
    /// The string length input applies only to FINS tags of String type.
    /// </summary>
    public bool ShowOmronStringLength => IsOmronFins && OpcUaType == OpcUaDataType.String;

    private IReadOnlyList<OpcUaDataType> OmronOpcUaTypes
    {
        get
        {
            var offered = Domain.Components.Communication.Configuration.OmronTagAddress.ValueTypesAt(
                OmronProtocol, Address);

            // Same filter as the DAQmx value types, except the offered set depends on both the
            // protocol and the address.
            return [.. System.Enum.GetValues<OpcUaDataType>().Where(type =>
                offered.Contains(type) || type == OpcUaType)];
        }
    }

    /// <summary>
    /// Always true for non-Omron drivers, so the check never blocks other drivers.
    /// </summary>
    private bool OmronTypeFitsAddress =>
        !IsOmron || Domain.Components.Communication.Configuration.OmronTagAddress
            .ValueTypesAt(OmronProtocol, Address).Contains(OpcUaType);

    /// <summary>
    /// Unlike OmronTypeFitsAddress, this has no IsOmron guard; it delegates straight to IsAccepted
    /// with the current protocol.
    /// </summary>
    private bool HasReadableOmronAddress =>
        Domain.Components.Communication.Configuration.OmronTagAddress.IsAccepted(OmronProtocol, Address);
}
