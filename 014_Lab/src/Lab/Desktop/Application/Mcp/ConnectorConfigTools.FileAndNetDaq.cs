/*
 * Builds the File and FlukeNetDaq parts of the connector configuration tools' answers. It turns
 * File devices and tags into anonymous objects of strings, numbers and flags, and turns a File tag
 * fault into an Error pair of message and hint. It also describes what a NetDaq input can do, and
 * applies NetDaq device and tag fields. The summary and apply methods check the owning device's
 * DriverKind first and return null for a device of another driver. The apply methods change the
 * Device or Tag they are given in place, and return null on success or an Error object that says
 * what to pass instead.
 */
using System;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>The settings of a File device as primitives, with its runtime status
    /// when there is one. Null for every device but File.</summary>
    private static object? FileSummary(Device device, FileDeviceStatus? status)
    {
        // A device of another driver gets null rather than an object of empty fields.
        if (device.DriverKind != DriverKind.File)
            return null;
        // Each local becomes a property of the same name in the result below, so renaming a local
        // renames that field.
        string? folder = device.FileFolder;
        string? name = device.FileName;
        string? mode = device.FileDeviceMode.ToString();
        string? format = device.FileFormat.ToString();
        string? encoding = device.FileEncoding.ToString();
        // Delimited-only settings are null for any other format: a Json file device, for example,
        // reports neither separator nor headerRow.
        string? separator = device.FileFormat == FileContentFormat.Delimited ? device.FileSeparator.ToString() : null;
        string? decimalSeparator = device.FileDecimal.ToString();
        int? headerRow = device.FileFormat == FileContentFormat.Delimited ? device.FileHeaderRow : null;
        // writes is always present as true or false, while the two write settings below are null
        // whenever it is false.
        bool? writes = device.FileWrites;
        string? headerText = device.FileWrites ? device.FileHeaderText : null;
        string? lineEnd = device.FileWrites ? device.FileLineEnd.ToString() : null;
        // runtime is null when no status is passed. When a status is given, inboxWaiting is filled
        // only for an Inbox device and is null in any other mode, whatever the status holds.
        object? runtime = status is null ? null : new
        {
            fileInUse = status.FileInUse,
            exists = (bool?)status.Exists,
            nameWrittenAtRunTime = (bool?)status.NameWrittenAtRunTime,
            encoding = status.Encoding,
            separator = status.Separator?.ToString(),
            decimalSeparator = status.Decimal?.ToString(),
            lineEnd = status.LineEnd?.ToString(),
            inboxWaiting = device.FileDeviceMode == FileDeviceMode.Inbox ? status.InboxWaiting : null as int?,
        };
        // The verbatim @name still yields a property called name. Unused settings stay as null
        // members rather than being dropped from the object.
        return new
        {
            folder,
            @name = name,
            mode,
            format,
            encoding,
            separator,
            decimalSeparator,
            headerRow,
            writes,
            headerText,
            lineEnd,
            runtime,
        };
    }

    /// <summary>Everything a File tag holds as primitives, plus the href that opens it.
    /// Unused parts are absent: those of another source, row or format.</summary>
    private static object? FileTagSummary(Device device, Tag tag)
    {
        // Tags of a non-File device get null, as in FileSummary.
        if (device.DriverKind != DriverKind.File)
            return null;
        // A tag with no FileSource or FileRow is read as the enum's default (zero) member, so the
        // checks below never meet a null.
        FileTagSource source = tag.FileSource ?? default;
        FileRowSelector row = tag.FileRow ?? default;
        // Only a Value tag uses the row selection and extraction settings; tags of other sources
        // report them as null.
        bool generic = source == FileTagSource.Value;
        // Extraction fields apply only to a Value tag on a Text file. For example, a Value tag on
        // a Delimited file reports its row but no valueExtraction.
        bool freeText = generic && device.FileFormat == FileContentFormat.Text;
        // Write fields are shown for any tag that is not ReadOnly, except an Exists tag, which is
        // never written. A ReadWrite Exists tag therefore reports no fileWriteMode or
        // fileLineTemplate.
        bool writes = tag.AccessType != TagAccessType.ReadOnly && source != FileTagSource.Exists;
        // The `is A or B` pattern binds tighter than &&, so row needs both a Value tag and a
        // Delimited or Text file. The row number and the key and match fields follow the selector
        // alone.
        return new
        {
            source = source.ToString(),
            row = generic && device.FileFormat is FileContentFormat.Delimited or FileContentFormat.Text ? row.ToString() : null,
            fileRowNumber = row == FileRowSelector.Number ? tag.FileRowNumber : null,
            fileKeyColumn = row == FileRowSelector.Matching ? tag.FileKeyColumn : null,
            fileMatchText = row == FileRowSelector.Matching ? tag.FileMatchText : null,
            valueExtraction = freeText ? (tag.GenericExtraction ?? default).ToString() : null,
            valueStart = freeText ? tag.GenericStart : null,
            valueLength = freeText ? tag.GenericLength : null,
            valueSeparator = freeText ? tag.GenericSeparator : null,
            valueField = freeText ? tag.GenericField : null,
            valuePattern = freeText ? tag.GenericPattern : null,
            fileWriteMode = writes ? (tag.FileWriteMode ?? default).ToString() : null,
            fileLineTemplate = writes ? tag.FileLineTemplate : null,
            href = FileTagAddress.BuildHref(device, tag),
        };
    }

    /// <summary>Says why a File tag is wrong, and how to put it right.</summary>
    private static object FileTagFaultError(Device owner, Tag tag, FileTagFault fault)
    {
        // Each fault maps to Error(message, hint), and several hints read the owner's settings.
        // ColumnRequired suggests a column name only when FileHeaderRow is above 0,
        // MatchTextRequired words its hint by Delimited or not, and WritesNotAllowed tells an
        // Inbox from a device with writing off. The discard arm gives the single-capture-group
        // message to every fault not named above.
        return fault switch
        {
            FileTagFault.ColumnRequired => Error(
                "A value of a CSV file needs its column.",
                owner.FileHeaderRow > 0
                    ? "Pass address as the column's name in the header row, e.g. Force, or its number counted from 1."
                    : "Pass address as the column's number counted from 1: the device's file has no header row (fileHeaderRow 0)."),
            FileTagFault.ColumnNumberOutOfRange => Error($"Column '{tag.Address}' is not a column number.", "Columns count from 1."),
            FileTagFault.ColumnNameNeedsHeader => Error($"Column '{tag.Address}' is a name, and the device's file has no header row (fileHeaderRow 0).",
                "Pass the column's number counted from 1, or set fileHeaderRow on the device to the line holding the names."),
            FileTagFault.RowNumberOutOfRange => Error(
                "fileRow is Number and fileRowNumber is missing or below 1.",
                "Pass fileRowNumber counted from 1: data rows after the header (CSV), or lines (free text)."),
            FileTagFault.KeyColumnRequired => Error(
                "fileRow is Matching and no fileKeyColumn names the column a row is picked by.",
                "Pass fileKeyColumn by name or number, with fileMatchText, e.g. fileKeyColumn=Sample fileMatchText=0412."),
            FileTagFault.MatchTextRequired => Error(
                "fileRow is Matching and fileMatchText is empty.",
                owner.FileFormat == FileContentFormat.Delimited ? "Pass fileMatchText, the value the key column holds in the row to read." : "Pass fileMatchText, a text the line to read contains."),
            FileTagFault.PathRequired => Error(
                $"A value of a {owner.FileFormat} file needs its path.",
                owner.FileFormat == FileContentFormat.Json
                    ? "Pass address as a JSON path, e.g. result.force or items[0].value. For the whole file, pass fileSource=WholeFile."
                    : "Pass address as an XML path from the root, e.g. Result/Force or Result/@unit. For the whole file, pass fileSource=WholeFile."),
            FileTagFault.JsonPathInvalid => Error($"'{tag.Address}' is not a JSON path.", "Members separated by dots and positions in brackets from 0, e.g. result.items[0].value; ['flow.rate'] for a name holding a dot."),
            FileTagFault.XmlPathInvalid => Error($"'{tag.Address}' is not an XML path.", "Elements from the root separated by '/', a position [n] from 1 where an element repeats, and an attribute last, e.g. Result/Items/Item[2]/@unit."),
            FileTagFault.TypeNotForSource => Error($"A {tag.FileSource.GetValueOrDefault()} tag cannot be read as {tag.OpcUaType}.",
                $"Pass opcUaType as one of: {string.Join(", ", TypeNames(tag.FileSource.GetValueOrDefault()))}, or omit it."),
            FileTagFault.WritesNotAllowed => Error(
                owner.FileDeviceMode == FileDeviceMode.Inbox ? $"'{owner.Name}' is an inbox, which is only read." : $"'{owner.Name}' does not allow writing.",
                owner.FileDeviceMode == FileDeviceMode.Inbox ? "Pass accessType=ReadOnly." : "Pass accessType=ReadOnly, or turn writing on with device_upsert fileWrites=true first."),
            FileTagFault.SourceNotWritable => Error($"A {tag.FileSource} tag reads a fact of the file, which nothing writes.",
                "Pass accessType=ReadOnly; to write, use fileSource Value (appended lines, the whole file) or Name (another file)."),
            FileTagFault.TemplateInvalid => Error($"fileLineTemplate '{tag.FileLineTemplate}' has a part that is not {{value}}, {{value:FORMAT}}, {{datetime}} or {{datetime:FORMAT}}, or a brace not closed.",
                "e.g. '{datetime};{value}' or '{datetime:dd/MM/yyyy HH:mm};{value:0.00}'; '{{' and '}}' are braces of the line."),
            FileTagFault.TemplateNeedsValue => Error($"fileLineTemplate '{tag.FileLineTemplate}' does not hold {{value}}, so the value written would never reach the file.",
                "Add {value} where it goes, or make the tag Boolean: written true, a template without {value} appends its line."),
            FileTagFault.TemplateHasLineBreak => Error("fileLineTemplate holds a line break; a write appends exactly one line.",
                "Pass one line, e.g. '{datetime};{value}'."),
            FileTagFault.StartOutOfRange => Error(
                "valueExtraction is FixedPosition and valueStart is missing or below 1.", "Pass valueStart, the first character of the value counted from 1."),
            FileTagFault.LengthOutOfRange => Error(
                "valueExtraction is FixedPosition and valueLength is missing or below 1.", "Pass valueLength, how many characters the value takes."),
            FileTagFault.SeparatorRequired => Error(
                "valueExtraction is Separator and no valueSeparator is given.", "Pass valueSeparator, the text between fields of the line, e.g. ';' or '\\t' for a tab."),
            FileTagFault.SeparatorUnreadable => Error(
                $"valueSeparator '{tag.GenericSeparator}' is not text a line holds.", "Pass printable characters, with \\t for a tab and \\xNN for any other single byte."),
            FileTagFault.FieldOutOfRange => Error(
                "valueExtraction is Separator and valueField is missing or below 1.", "Pass valueField, which field of the line is the value, counted from 1."),
            FileTagFault.PatternRequired => Error(
                "valueExtraction is RegularExpression and no valuePattern is given.", "Pass valuePattern, a .NET regular expression with exactly one capture group around the value, e.g. 'Force: ([-0-9.,]+)'."),
            FileTagFault.PatternInvalid => Error($"valuePattern '{tag.GenericPattern}' is not a .NET regular expression.", "Correct it; it is run with a 250 ms timeout."),
            _ => Error($"valuePattern '{tag.GenericPattern}' does not have exactly one capture group.",
                "Put one pair of parentheses around the value and make every other group non-capturing with (?:...)."),
        };
    }

    /// <summary>Everything a FlukeNetDaq input is, as data: the functions and ranges a
    /// tag's address may name, the scan rates, and what the measurement RPC can and
    /// cannot do.</summary>
    private static object FlukeNetDaqCapabilities() => new
    {
        hardware = "NetDAQ 2640A and 2645A (analog channels 1-20, digital lines 0-7, totalizer) and the 2680 Series, 2680A and 2686A (analog channels numbered by module, 101-620; the DIO module in slot 6 holds digital lines 0-19, relays 0-7 and the totalizer). The model is read from the instrument at each connection.",
        readingThroughDotNet = "Read through Fluke's own DLL Toolbox (NTOOL32.dll, shipped beside the driver), which is 32-bit: the station serves this driver from its 32-bit helper process. NTOOL32.dll needs the 32-bit Microsoft Visual C++ 2005 runtime, which the product cannot ship: whether this computer has it, and how to install it, is in prerequisite.",
        deviceFields = new[] { "host", "netDaqBaseChannel", "netDaqScanSpeed" },
        host = "The instrument's IPv4 address (or a name that resolves to one). Fluke's library reaches every instrument on TCP port 4369, in its General network mode.",
        netDaqBaseChannel = $"The base channel number (BCN) set on the instrument's front panel, {1}-{99}. Two devices of a station never share one.",
        netDaqScanSpeed = NetDaqEndpoint.ScanSpeeds.Select(speed => speed.ToString()).ToArray(),
        netDaqScanSpeedNote = "The station configures the instrument from the device's tags every time it connects, replacing the configuration the instrument held: every analog tag configures its channel, every other channel is off, and the instrument scans at the shortest poll interval among the device's tags. Alarms, computed channels and the 2686A's PC Card are not configured: use Logic and the station's history instead.",
        tagAddress = "The address is the whole point, one of: ch=<channel>&fn=<function>[&range=…][&tc=…&otc=on|off][&wires=2|4][&r0=…][&shunt=…][&a=…&b=…&c=…]; dio=<line>; relay=<relay>; totalizer. A part the function does not read is refused.",
        tagAddressExamples = new[]
        {
            "ch=3&fn=tc&tc=T&otc=on (a type T thermocouple on channel 3, in °C)",
            "ch=5&fn=vdc&range=3v (a DC voltage on the 3 V range)",
            "ch=1&fn=rtd&r0=100&wires=4 (a four-wire Pt100; its sense pair is channel 11)",
            "ch=9&fn=current&range=4-20ma&shunt=250 (a 4 to 20 mA loop across a 250 ohm shunt, read as 0-100 %)",
            "ch=102&fn=vdc&range=auto (channel 2 of module 1 of a 2680 Series)",
            "dio=0, relay=2, totalizer",
        },
        functions = NetDaqTagAddress.Functions
            .Select(function => new
            {
                address = NetDaqTagAddress.FunctionToken(function),
                @function = function.ToString(),
                ranges = NetDaqTagAddress.RangesOf(function).Select(NetDaqTagAddress.RangeToken).ToArray(),
                defaultRange = NetDaqTagAddress.HasRange(function) ? NetDaqTagAddress.RangeToken(NetDaqTagAddress.DefaultRangeOf(function)) : null,
                defaultWiring = NetDaqTagAddress.HasWiring(function)
                    ? (NetDaqTagAddress.DefaultWiringOf(function) == NetDaqWiring.FourWire ? "4 by default" : "2 by default")
                    : null,
            })
            .ToArray(),
        functionNote = "vdc and vac in V, ohms in ohms, freq in Hz, rtd, tc and thermistor in °C, current in mA (range 100ma) or in % of 4 to 20 mA (range 4-20ma). An overload reads as infinity and an open thermocouple as NaN.",
        thermocouples = NetDaqTagAddress.Thermocouples.Select(tc => tc.ToString()).ToArray(),
        checkedAgainstInstrument = "50v is the fast front end's (2645A, FAI module), 300v (150 V, 300 V on channels 1 and 11) the precision one's (2640A, PAI module); the fast front end measures rtd, and ohms on 300ohm and 3kohm, over four wires only; thermistor and thermocouples L and U are 2680 Series only. A four-wire channel n (1-10 on its instrument or module) takes channel n + 10 for its sense pair. The driver refuses a tag the connected instrument cannot read, with the reason, and configures the rest.",
        pointKinds = NetDaqTagAddress.PointKinds.Select(kind => new
        {
            address = kind.ToString(),
            opcUaTypes = NetDaqTagAddress.ValueTypesOf(kind).Select(type => type.ToString()).ToArray(),
            access = NetDaqTagAddress.AccessTypesOf(kind).Select(access => access.ToString()).ToArray(),
            defaultAccess = NetDaqTagAddress.DefaultAccessOf(kind).ToString(),
        }).ToArray(),
        outputs = "A digital line or a relay takes true or false (1 and 0 too); the totalizer takes 0 only, which sets it back to zero. An analog channel is only read.",
        discovery = "None: Fluke's library reaches only the instruments a device names.",
    };

    /// <summary>Applies the device fields of a FlukeNetDaq device; an error when one is
    /// bad, or when they are given for another driver.</summary>
    private static object? ApplyNetDaqDeviceFields(Device target, int? netDaqBaseChannel, string? netDaqScanSpeed)
    {
        // For another driver, passing neither field is a no-op returning null, while passing
        // either one is an error.
        if (target.DriverKind != DriverKind.FlukeNetDaq)
        {
            return netDaqBaseChannel is null && netDaqScanSpeed is null
                ? null
                : Error("netDaqBaseChannel and netDaqScanSpeed apply only to FlukeNetDaq devices.", "Remove them or pass driver 'FlukeNetDaq'.");
        }

        // A null argument leaves the stored base channel as it is; only a given number changes it.
        if (netDaqBaseChannel is not null)
        {
            int value = netDaqBaseChannel.Value;
            // Zero stands for clearing: it goes on as null. Any other number, such as 150, goes to
            // Check unchanged, and the error text quotes the caller's value.
            int? channel = value == 0 ? null : value;
            // When Check reports a fault, the method returns before assigning, so the device keeps
            // its previous base channel.
            if (NetDaqEndpoint.Check(channel) != NetDaqDeviceFault.None)
                return Error(
                    $"netDaqBaseChannel {value} is outside {1}-{99}.",
                    "Pass the base channel number (BCN) the instrument's front panel shows, or 0 to clear it.");
            // The channel is stored before the scan speed is parsed. A valid channel with a bad
            // speed therefore returns an error while the channel is already set on the target.
            target.NetDaqBaseChannel = channel;
        }

        if (netDaqScanSpeed is not null)
        {
            // Trimming and ignoreCase accept a member name in any case with spaces around it.
            // Enum.TryParse also accepts numeric text such as "99" or comma-joined names;
            // IsDefined refuses any result that is not a single declared member.
            if (!Enum.TryParse(netDaqScanSpeed.Trim(), ignoreCase: true, out NetDaqScanSpeed speed) || !Enum.IsDefined(speed))
                return Error($"'{netDaqScanSpeed}' is not a scan speed.", $"Pass one of: {string.Join(", ", NetDaqEndpoint.ScanSpeeds)}.");
            target.NetDaqScanSpeed = speed;
        }

        // Null means every given field was applied.
        return null;
    }

    /// <summary>What is left to do for a FlukeNetDaq tag: the address is defaulted and
    /// checked, and the type and the access follow it where the caller did not give
    /// them.</summary>
    private static object? ApplyNetDaqTagFields(Device owner, Tag target, bool created, bool typeGiven, bool accessGiven)
    {
        // Non-NetDaq tags have nothing to do here, and null tells the caller there is no error.
        if (owner.DriverKind != DriverKind.FlukeNetDaq)
            return null;

        // Only a newly created tag with a blank address gets the default. An existing tag's blank
        // address is kept and is judged by TryParse below.
        if (created && string.IsNullOrWhiteSpace(target.Address))
            target.Address = NetDaqTagAddress.Default.ToString();

        // Any parse fault is refused with a null address, since nothing was parsed to pass on.
        NetDaqTagFault fault = NetDaqTagAddress.TryParse(target.Address, out NetDaqTagAddress address);
        if (fault != NetDaqTagFault.None)
            return NetDaqTagRefusal(target, fault, null);
        // The address is stored as the parsed value writes itself back, so the tag holds that form
        // rather than the caller's own text.
        target.Address = address.ToString();

        // The address decides the type and the access the caller did not give.
        if (!typeGiven && (created || !NetDaqTagAddress.ValueTypesOf(address.Kind).Contains(target.OpcUaType)))
            target.OpcUaType = NetDaqTagAddress.DefaultTypeOf(address.Kind);
        // On an update, an access the caller did not give is kept while the point kind allows it,
        // and replaced by the kind's default only when it is not in AccessTypesOf. A new tag
        // always takes the default.
        if (!accessGiven && (created || !NetDaqTagAddress.AccessTypesOf(address.Kind).Contains(target.AccessType)))
            target.AccessType = NetDaqTagAddress.DefaultAccessOf(address.Kind);

        // Types and accesses the caller gave on purpose are not replaced above, so a pairing the
        // address kind cannot take is caught only here.
        NetDaqTagFault pairing = address.Check(target.OpcUaType, target.AccessType);
        // The refusal carries the parsed address so its message can refer to the point. A null
        // result means the tag is ready as it stands.
        return pairing == NetDaqTagFault.None ? null : NetDaqTagRefusal(target, pairing, address);
    }
}
