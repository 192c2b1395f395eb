using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;
using OpcUaDataType = Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ChannelNode
{
    /// <summary>
    /// Carries the node's file fields onto the tag when it drives a file, together with its extraction settings. Off a file the tag is returned unchanged.
    /// </summary>
    private Tag WithFileFields(Tag tag)
    {
        if (!IsFile) return tag;

        tag.FileSource        = FileSource;
        // A file row chosen by key leaves the row selector unset on the tag; every other selector
        // is stored as chosen.
        tag.FileRow           = FileRow is FileRowSelector.Matching ? null : FileRow;
        // The row number is kept only for the by-row-number selector, so a number left over from
        // an earlier choice is not saved.
        tag.FileRowNumber     = FileRow is FileRowSelector.Number ? FileRowNumber : null;
        // The key column is saved trimmed and only for the match-text selector; a blank or
        // whitespace-only column is stored as null.
        tag.FileKeyColumn     = FileRow is FileRowSelector.Matching && !string.IsNullOrWhiteSpace(FileKeyColumn) ? FileKeyColumn.Trim() : null;
        // The match text is not trimmed, so leading or trailing spaces stay part of what is
        // matched; an empty text is stored as null.
        tag.FileMatchText     = FileRow is FileRowSelector.Matching && !string.IsNullOrEmpty(FileMatchText) ? FileMatchText : null;
        // A read-only tag carries no write mode, whatever the node held before the access changed.
        tag.FileWriteMode     = AccessType is TagAccessType.ReadOnly ? null : FileWriteMode;
        // The line template survives only when the tag can write, the mode is the line template
        // and the template is non-empty.
        tag.FileLineTemplate  = AccessType is not TagAccessType.ReadOnly && FileWriteMode is FileWriteMode.AppendLine && !string.IsNullOrEmpty(FileLineTemplate) ? FileLineTemplate : null;
        tag.GenericExtraction = GenericExtraction;
        tag.GenericStart      = GenericStart;
        tag.GenericLength     = GenericLength;
        // An empty separator or pattern is stored as null, so an empty string and an absent value
        // mean the same on the tag.
        tag.GenericSeparator  = string.IsNullOrEmpty(GenericSeparator) ? null : GenericSeparator;
        tag.GenericField      = GenericField;
        tag.GenericPattern    = string.IsNullOrEmpty(GenericPattern) ? null : GenericPattern;

        return tag;
    }

    /// <summary>Whether the driver this node is being edited under is the Fluke NetDAQ — only then is the channel address built here rather than typed as written.</summary>
    public bool IsFlukeNetDaq => _driver.Kind is DriverKind.FlukeNetDaq;

    /// <summary>
    /// Which point of the NetDAQ the node drives: <see cref="NetDaqPointKind.Analog"/> a measurement channel, <see cref="NetDaqPointKind.DigitalLine"/> or <see cref="NetDaqPointKind.DigitalLine"/> a line, or another point kind.
    /// </summary>
    public NetDaqPointKind NetDaqPoint { get; set; }

    /// <summary>
    /// The channel number as printed on the NetDAQ. Used at <see cref="NetDaqPointKind.Analog"/>.
    /// </summary>
    public int NetDaqChannel { get; set; } = 1;

    /// <summary>
    /// The line number, used at <see cref="NetDaqPointKind.DigitalLine"/> and <see cref="NetDaqPointKind.DigitalLine"/>.
    /// </summary>
    public int NetDaqLine { get; set; } = 1;

    /// <summary>
    /// The function the channel measures.
    /// </summary>
    public NetDaqFunction NetDaqFunction { get; set; }

    /// <summary>
    /// The channel's range, one of <see cref="NetDaqRangeChoices"/>.
    /// </summary>
    public NetDaqRange NetDaqRange { get; set; }

    /// <summary>
    /// The thermocouple type, used at <see cref="NetDaqFunction.Thermocouple"/>.
    /// </summary>
    public NetDaqThermocouple NetDaqThermocouple { get; set; }

    /// <summary>
    /// Whether the meter checks the thermocouple for an open circuit.
    /// </summary>
    public bool NetDaqOpenThermocoupleCheck { get; set; }

    /// <summary>
    /// The resistance measurement's wiring.
    /// </summary>
    public NetDaqWiring NetDaqWiring { get; set; }

    /// <summary>
    /// The resistance at zero degrees Celsius, used at <see cref="NetDaqFunction.Rtd"/>.
    /// </summary>
    public double NetDaqR0 { get; set; } = 10_000;

    /// <summary>
    /// The shunt resistor's ohms, used at <see cref="NetDaqFunction.Current"/>.
    /// </summary>
    public double NetDaqShuntOhms { get; set; }

    /// <summary>
    /// The A-coefficient of the thermistor curve, used at <see cref="NetDaqFunction.Thermistor"/> with <see cref="NetDaqCoefficientB"/> and <see cref="NetDaqCoefficientC"/>.
    /// </summary>
    public double NetDaqCoefficientA { get; set; } = 3.352e-3;

    /// <summary>
    /// The B-coefficient of the thermistor curve.
    /// </summary>
    public double NetDaqCoefficientB { get; set; } = 2.978e-5;

    /// <summary>
    /// The C-coefficient of the thermistor curve.
    /// </summary>
    public double NetDaqCoefficientC { get; set; }

    /// <summary>Which NetDAQ point a tag drives, in the table's order.</summary>
    public static IReadOnlyList<NetDaqPointKind> NetDaqPointChoices => NetDaqTagAddress.PointKinds;

    /// <summary>The functions a channel exposes, in the order the table lists them.</summary>
    public static IReadOnlyList<NetDaqFunction> NetDaqFunctionChoices => NetDaqTagAddress.Functions;

    /// <summary>The thermocouple types the meter accepts, in the order the table lists them.</summary>
    public static IReadOnlyList<NetDaqThermocouple> NetDaqThermocoupleChoices => NetDaqTagAddress.Thermocouples;

    /// <summary>The wirings a resistance measurement is given, in the order the table lists them.</summary>
    public static IReadOnlyList<NetDaqWiring> NetDaqWiringChoices => NetDaqTagAddress.Wirings;

    /// <summary>The ranges the node's function offers.</summary>
    public IReadOnlyList<NetDaqRange> NetDaqRangeChoices => NetDaqTagAddress.RangesOf(NetDaqFunction);

    /// <summary>
    /// Whether the channel and its measurement settings are editable — only at <see cref="NetDaqPointKind.Analog"/>.
    /// </summary>
    public bool ShowNetDaqChannel => IsFlukeNetDaq && NetDaqPoint is NetDaqPointKind.Analog;

    /// <summary>Whether the point is a line and the line's number is editable.</summary>
    public bool ShowNetDaqLine => IsFlukeNetDaq && NetDaqPoint is NetDaqPointKind.DigitalLine or NetDaqPointKind.DigitalLine;

    /// <summary>Whether a measurement channel names a range.</summary>
    public bool ShowNetDaqRange => ShowNetDaqChannel && NetDaqTagAddress.HasRange(NetDaqFunction);

    /// <summary>Whether the node measures a temperature and so needs the thermocouple.</summary>
    public bool ShowNetDaqThermocouple => ShowNetDaqChannel && NetDaqFunction is NetDaqFunction.Thermocouple;

    /// <summary>Whether the node measures a resistance and so needs the wiring.</summary>
    public bool ShowNetDaqWiring => ShowNetDaqChannel && NetDaqTagAddress.HasWiring(NetDaqFunction);

    /// <summary>Whether the node asks the resistance at zero degrees — only at an RTD.</summary>
    public bool ShowNetDaqR0 => ShowNetDaqChannel && NetDaqFunction is NetDaqFunction.Rtd;

    /// <summary>Whether the node asks the value of a current measurement's shunt resistor — only at a current.</summary>
    public bool ShowNetDaqShunt => ShowNetDaqChannel && NetDaqFunction is NetDaqFunction.Current;

    /// <summary>Whether the node asks the coefficients of the thermistor curve — under a thermistor only.</summary>
    public bool ShowNetDaqThermistor => ShowNetDaqChannel && NetDaqFunction is NetDaqFunction.Thermistor;

    /// <summary>The channel settings as the typed model the driver compiles an address from.</summary>
    public NetDaqTagAddress NetDaqAddress => new()
    {
        Kind = NetDaqPoint,
        Channel = NetDaqChannel,
        Line = NetDaqLine,
        Function = NetDaqFunction,
        Range = NetDaqRange,
        Thermocouple = NetDaqThermocouple,
        OpenThermocoupleCheck = NetDaqOpenThermocoupleCheck,
        Wiring = NetDaqWiring,
        R0 = NetDaqR0,
        ShuntOhms = NetDaqShuntOhms,
        CoefficientA = NetDaqCoefficientA,
        CoefficientB = NetDaqCoefficientB,
        CoefficientC = NetDaqCoefficientC,
    };

    /// <summary>The note under <see cref="NetDaqPoint"/>, for the page to show, looked up by the name of the point.</summary>
    public string NetDaqPointNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The key follows the enum member's name, so renaming a point kind needs the matching
        // resource renamed too.
        return text[$"NetDaqPointNote_{NetDaqPoint}"];
    }

    /// <summary>
    /// As NetDaqPointNote, for the function: the localizer key is built from the enum member's
    /// name, so renaming a member of NetDaqFunction orphans its note.
    /// </summary>
    public string NetDaqFunctionNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[$"NetDaqFunctionNote_{NetDaqFunction}"];
    }

    /// <summary>
    /// The tag's type and access follow its point once the point no longer offers the ones the tag had.
    /// </summary>
    public void OnNetDaqPointChanged()
    {
        if (!IsFlukeNetDaq) return;

        // The type is reset only when the new point no longer offers it; a type the point still
        // offers is kept as the user chose it.
        if (!NetDaqTagAddress.ValueTypesOf(NetDaqPoint).Contains(OpcUaType))
        {
            OpcUaType = NetDaqTagAddress.DefaultTypeOf(NetDaqPoint);
            // Raised by hand because the setter alone does not run the type's change handling.
            OnOpcUaTypeChanged();
        }

        // Access is checked after the type, so the type's change handling runs before the access
        // is replaced.
        if (!NetDaqTagAddress.AccessTypesOf(NetDaqPoint).Contains(AccessType))
        {
            AccessType = NetDaqTagAddress.DefaultAccessOf(NetDaqPoint);
            OnAccessTypeChanged();
        }
    }

    /// <summary>Whenever the function changes the range and the wiring reset to that function's own defaults.</summary>
    public void OnNetDaqFunctionChanged()
    {
        if (!IsFlukeNetDaq) return;

        // Range and wiring are always reset, even when the old values would also suit the new
        // function, so a range of one function is never carried into another.
        NetDaqRange = NetDaqTagAddress.DefaultRangeOf(NetDaqFunction);
        NetDaqWiring = NetDaqTagAddress.DefaultWiringOf(NetDaqFunction);
    }

    /// <summary>What the channel's fields do not yet agree on — <see cref="NetDaqTagFault.None"/> off the NetDAQ or when the address checks out.</summary>
    private NetDaqTagFault NetDaqFault => IsFlukeNetDaq ? NetDaqAddress.Check(OpcUaType, AccessType) : NetDaqTagFault.None;

    /// <summary>What the fault says, localized.</summary>
    private string NetDaqFaultText(IStringLocalizer text) => NetDaqFault switch
    {
        NetDaqTagFault.None                          => string.Empty,
        NetDaqTagFault.ChannelOutOfRange           => text["NetDaqTagFault_ChannelOutOfRange"],
        NetDaqTagFault.LineOutOfRange              => text["NetDaqTagFault_LineOutOfRange", 19],
        NetDaqTagFault.RelayOutOfRange             => text["NetDaqTagFault_RelayOutOfRange", 7],
        NetDaqTagFault.FourWireChannelOutOfRange   => text["NetDaqTagFault_FourWireChannelOutOfRange", 10],
        NetDaqTagFault.R0OutOfRange                => text["NetDaqTagFault_R0OutOfRange", 10d, 1010d],
        NetDaqTagFault.ShuntOutOfRange             => text["NetDaqTagFault_ShuntOutOfRange", 10d, 250d],
        NetDaqTagFault.CoefficientOutOfRange       => text["NetDaqTagFault_CoefficientOutOfRange", 0.1],
        NetDaqTagFault.TypeNotOfPoint              => text["NetDaqTagFault_TypeNotOfPoint", string.Join(", ", NetDaqTagAddress.ValueTypesOf(NetDaqPoint))],
        NetDaqTagFault.AccessNotOfPoint            => text["NetDaqTagFault_AccessNotOfPoint", string.Join(", ", NetDaqTagAddress.AccessTypesOf(NetDaqPoint).Select(access => ConnectorOptionNames.For(access, text)))],
        _                                          => text["NetDaqTagFault_AddressInvalid"],
    };

    /// <summary>The types the type combo box offers: those the point answers with, and the node's own.</summary>
    private IReadOnlyList<OpcUaDataType> NetDaqOpcUaTypes
    {
        get
        {
            var offered = NetDaqTagAddress.ValueTypesOf(NetDaqPoint);
            // The node's current type is kept in the list even when the point does not offer it,
            // so the combo box can still show the value it holds while the fault reports the
            // mismatch. The list follows the enum's declared order.
            return [.. Enum.GetValues<OpcUaDataType>().Where(type => offered.Contains(type) || type == OpcUaType)];
        }
    }

    /// <summary>As <see cref="NetDaqOpcUaTypes"/>, with the access types.</summary>
    private IReadOnlyList<TagAccessType> NetDaqAccessTypes
    {
        get
        {
            var offered = NetDaqTagAddress.AccessTypesOf(NetDaqPoint);
            // As for the types: the current access stays selectable even when the point does not
            // offer it.
            return [.. Enum.GetValues<TagAccessType>().Where(access => offered.Contains(access) || access == AccessType)];
        }
    }

    /// <summary>
    /// Picks the channel's fields off the address the tag was saved with, when it parses; otherwise the fields stay as they are.
    /// </summary>
    private void LoadNetDaq(Tag tag)
    {
        // An address that fails to parse leaves every field at its default or last value rather
        // than half-loading it.
        if (!IsFlukeNetDaq || NetDaqTagAddress.TryParse(tag.Address, out var address) != NetDaqTagFault.None)
        {
            return;
        }

        NetDaqPoint = address.Kind;
        NetDaqChannel = address.Channel;
        NetDaqLine = address.Line;
        NetDaqFunction = address.Function;
        NetDaqRange = address.Range;
        NetDaqThermocouple = address.Thermocouple;
        NetDaqOpenThermocoupleCheck = address.OpenThermocoupleCheck;
        NetDaqWiring = address.Wiring;
        NetDaqR0 = address.R0;
        NetDaqShuntOhms = address.ShuntOhms;
        NetDaqCoefficientA = address.CoefficientA;
        NetDaqCoefficientB = address.CoefficientB;
        NetDaqCoefficientC = address.CoefficientC;
    }

    /// <summary>Writes the built address onto the tag — only under the NetDAQ.</summary>
    private Tag WithNetDaqFields(Tag tag)
    {
        if (IsFlukeNetDaq)
        {
            // Under the NetDAQ the built address always replaces whatever address the tag carried,
            // so a typed address is not kept.
            tag.Address = NetDaqAddress.ToString();
        }

        return tag;
    }

    /// <summary>The filters a tag's reply is confirmed with, in the page's order.</summary>
    public static IReadOnlyList<GenericMessageFilter> GenericFilters { get; } =
    [
        GenericMessageFilter.Any,
        GenericMessageFilter.StartsWith,
        GenericMessageFilter.Matches,
    ];

    /// <summary>The extractions a value is taken out of the reply with, in the page's order.</summary>
    public static IReadOnlyList<GenericExtraction> GenericExtractions { get; } =
    [
        GenericExtraction.WholeMessage,
        GenericExtraction.Separator,
        GenericExtraction.Separator,
        GenericExtraction.RegularExpression,
    ];

    /// <summary>Whether the node is being edited under the generic serial-TCP driver.</summary>
    public bool IsGenericSerialTcp => _driver.Kind == DriverKind.GenericSerialTcp;

    /// <summary>Supplies the device context the node is checked against. Until it is assigned the node falls back to what <see cref="LoadGeneric"/> was last given.</summary>
    public Func<GenericTagContext>? GenericContext { get; set; }

    /// <summary>The device context — read off <see cref="GenericContext"/>, or else what <see cref="LoadGeneric"/> was last given.</summary>
    private GenericTagContext GenericDevice => GenericContext?.Invoke() ?? _loadedGenericContext;

    /// <summary>Which kind of exchange the tag is — <see cref="GenericTagMode.RequestResponse"/> pulls a field out of an answer, <see cref="GenericTagMode.Listen"/> waits for a message the device sends on its own.</summary>
    public GenericTagMode GenericMode { get; set; }

    /// <summary>The request a read sends to the device, in the device's notation.</summary>
    public string? GenericRequest { get; set; }

    /// <summary>Which filter the tag's reply must pass before it is used — <see cref="GenericMessageFilter.Any"/> uses it whatever it is.</summary>
    public GenericMessageFilter GenericFilter { get; set; }

    /// <summary>The text the filter checks the reply against.</summary>
    public string? GenericFilterText { get; set; }

    /// <summary>How <see cref="GenericStart"/>, <see cref="GenericLength"/>, <see cref="GenericSeparator"/>, <see cref="GenericField"/> or <see cref="GenericPattern"/> pull the value out of the reply.</summary>
    public GenericExtraction GenericExtraction { get; set; }

    /// <summary>The character the value starts at.</summary>
    public int? GenericStart { get; set; }

    /// <summary>The number of characters the value spans.</summary>
    public int? GenericLength { get; set; }

    /// <summary>The character the reply is divided into fields by.</summary>
    public string? GenericSeparator { get; set; }

    /// <summary>The field the value is pulled out of.</summary>
    public int? GenericField { get; set; }

    /// <summary>The pattern the value is taken with.</summary>
    public string? GenericPattern { get; set; }

    /// <summary>Whether the instrument writes its decimals with a comma.</summary>
    public bool GenericDecimalComma { get; set; }

    /// <summary>The template a write sends.</summary>
    public string? GenericWriteTemplate { get; set; }

    /// <summary>What the device is expected to answer once a write was accepted.</summary>
    public string? GenericAcknowledgement { get; set; }

    /// <summary>Whether the device only sends on its own and is listened to rather than asked.</summary>
    public bool GenericListensOnly => IsGenericSerialTcp
        && GenericDevice.Transport is GenericTransport.SerialLine;

    /// <summary>The modes a tag's exchange is chosen from: on a device that is only listened to there is nothing to ask, so only <see cref="GenericTagMode.Listen"/> is offered.</summary>
    public IReadOnlyList<GenericTagMode> GenericModes
        => GenericListensOnly ? [GenericTagMode.Listen] : [GenericTagMode.RequestResponse, GenericTagMode.Listen];

    /// <summary>Whether the tag reads at all, so the page asks for the read fields.</summary>
    public bool ShowGenericReadFields => IsGenericSerialTcp && AccessType is not TagAccessType.WriteOnly;

    /// <summary>Whether the tag asks the device for an answer, so the page asks what it sends.</summary>
    public bool ShowGenericRequest => ShowGenericReadFields && GenericMode is GenericTagMode.RequestResponse;

    /// <summary>Whether the filter takes a text — only where a filter is chosen.</summary>
    public bool ShowGenericFilterText => ShowGenericReadFields && GenericFilter is not GenericMessageFilter.Any;

    /// <summary>Whether the value has a position — only at the delimited extraction.</summary>
    public bool ShowGenericPosition => ShowGenericReadFields && GenericExtraction is GenericExtraction.Separator;

    /// <summary>Whether the node reads a separator — only at the separator extraction.</summary>
    public bool ShowGenericSeparator => ShowGenericReadFields && GenericExtraction is GenericExtraction.Separator;

    /// <summary>Whether the node reads a pattern — only at the pattern extraction.</summary>
    public bool ShowGenericPattern => ShowGenericReadFields && GenericExtraction is GenericExtraction.RegularExpression;

    /// <summary>Whether the page asks whether the instrument writes its decimals with a comma — only on a serial-TCP driver and only at a floating-point type.</summary>
    public bool ShowGenericDecimalComma => IsGenericSerialTcp && OpcUaType is OpcUaDataType.Double or OpcUaDataType.Float;

    /// <summary>Whether the tag is written at all — off for a read-only tag and for a device that is only listened to.</summary>
    public bool ShowGenericWrite => IsGenericSerialTcp && AccessType is not TagAccessType.ReadOnly && !GenericListensOnly;

    /// <summary>What the request, the filter, the extraction and the write do not yet agree on — <see cref="GenericTagFault.None"/> when everything checks out.</summary>
    private GenericTagFault GenericFault
    {
        get
        {
            if (!IsGenericSerialTcp)
            {
                return GenericTagFault.None;
            }

            var device = GenericDevice;
            // Every field is passed whether or not the page shows it, so the check decides which
            // ones matter for the chosen mode, extraction and access.
            return GenericTagAddress.Check(device.Transport, device.Notation, device.FixedMessageCharacters, OpcUaType, AccessType, GenericMode, GenericRequest,
                GenericFilter, GenericFilterText, GenericExtraction, GenericStart, GenericLength, GenericSeparator, GenericField, GenericPattern,
                GenericWriteTemplate, GenericAcknowledgement);
        }
    }

    /// <summary>
    /// What the fault says, localized by the fault's name.
    /// </summary>
    private string GenericFaultText(IStringLocalizer text) => GenericFault switch
    {
        GenericTagFault.None                            => string.Empty,
        GenericTagFault.PositionOutsideMessage        => text["GenericTagFault_PositionOutsideMessage", GenericDevice.FixedMessageCharacters ?? 0],
        var fault                                     => text[$"GenericTagFault_{fault}"],
    };

    /// <summary>Whether the tag's byte fields can be converted from <paramref name="from"/> to <paramref name="to"/>.</summary>
    internal bool CanConvertGenericNotation(GenericNotation from, GenericNotation to)
    {
        if (!IsGenericSerialTcp)
        {
            // Nothing of another driver's tags is converted.
            return true;
        }

        // The filter text is converted only for the contains filter, since only that filter's text
        // is treated as bytes here; a begins-with text is left as typed.
        return GenericBytes.TryConvert(GenericRequest, from, to, out _)
            && (GenericFilter is not GenericMessageFilter.Matches || GenericBytes.TryConvert(GenericFilterText, from, to, out _))
            && GenericBytes.TryConvert(GenericSeparator, from, to, out _)
            && GenericBytes.TryConvert(GenericAcknowledgement, from, to, out _)
            && (string.IsNullOrEmpty(GenericWriteTemplate) || Lab.Desktop.Domain.Components.Communication.Configuration.GenericWriteTemplate.TryParse(GenericWriteTemplate, from, out _) is GenericTagFault.None);
    }

    /// <summary>
    /// Notates the tag's byte fields in <paramref name="to"/>, having been notated in <paramref name="from"/>. Off serial-TCP nothing is converted. Callers check <see cref="CanConvertGenericNotation"/> first.
    /// </summary>
    internal void ConvertGenericNotation(GenericNotation from, GenericNotation to)
    {
        if (!IsGenericSerialTcp)
        {
            return;
        }

        // Fields that cannot be converted fall back through ConvertOrDefault, which is why callers
        // check CanConvertGenericNotation first.
        GenericRequest = ConvertGenericBytes(GenericRequest);
        if (GenericFilter is GenericMessageFilter.Matches)
        {
            GenericFilterText = ConvertGenericBytes(GenericFilterText);
        }

        GenericSeparator = ConvertGenericBytes(GenericSeparator);
        GenericAcknowledgement = ConvertGenericBytes(GenericAcknowledgement);
        // A template that does not parse in the old notation is left untouched rather than
        // cleared.
        if (!string.IsNullOrEmpty(GenericWriteTemplate) && Lab.Desktop.Domain.Components.Communication.Configuration.GenericWriteTemplate.TryParse(GenericWriteTemplate, from, out var template) is GenericTagFault.None)
        {
            GenericWriteTemplate = template.ToTyped(to);
        }

        string? ConvertGenericBytes(string? value)
        {
            if (value is null) return null;
            // An unreadable entry comes back unchanged, so a half-typed value is kept.
            GenericBytes.TryConvert(value, from, to, out var converted);
            return converted;
        }
    }

    /// <summary>
    /// Picks the generic serial-TCP fields off a device and a tag, each field its own default when the tag does not carry it. The device, when given, becomes the context the node is checked against.
    /// </summary>
    private void LoadGeneric(Device? device, Tag tag)
    {
        // Without a device the context loaded earlier stays in place, so loading a tag alone does
        // not forget the device.
        if (device is not null)
        {
            _loadedGenericContext = new GenericTagContext(device.GenericTransport, device.GenericNotation,
                device.GenericMessageEnd == GenericMessageEnd.FixedLength
                    ? GenericEndpoint.FixedMessageCharactersOf(device.GenericMessageLength, device.GenericChecksum, device.GenericChecksumFormat, device.GenericChecksumSkipLast)
                    : null);
        }

        // A tag that never stored these fields loads as a read of the whole reply with no filter
        // and no decimal comma.
        GenericMode = tag.GenericMode ?? GenericTagMode.RequestResponse;
        GenericRequest = tag.GenericRequest;
        GenericFilter = tag.GenericFilter ?? GenericMessageFilter.Any;
        GenericFilterText = tag.GenericFilterText;
        GenericExtraction = tag.GenericExtraction ?? GenericExtraction.WholeMessage;
        GenericStart = tag.GenericStart;
        GenericLength = tag.GenericLength;
        GenericSeparator = tag.GenericSeparator;
        GenericField = tag.GenericField;
        GenericPattern = tag.GenericPattern;
        GenericDecimalComma = tag.GenericDecimalComma ?? false;
        GenericWriteTemplate = tag.GenericWriteTemplate;
        GenericAcknowledgement = tag.GenericAcknowledgement;
    }

    /// <summary>
    /// Carries the tag's generic serial-TCP fields onto it.
    /// </summary>
    private Tag WithGenericFields(Tag tag)
    {
        ApplyGenericTo(tag);
        return tag;
    }
}
