using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ChannelNode
{
    /// <summary>Brings a type the address cannot carry into line with it; false when it already fits.</summary>
    private bool SettleOmronTypeToAddress()
    {
        // perDevice must hold at least one type, since the fallback below indexes its first entry.
        var perDevice = Domain.Components.Communication.Configuration.OmronTagAddress.ValueTypesAt(OmronProtocol, Address);
        // A type the address already carries is kept, so a user's deliberate choice is never
        // overwritten.
        if (perDevice.Contains(OpcUaType))
        {
            return false;
        }

        // When the address is not a parseable FINS address (or the dialect is not FINS), the type
        // falls back to Byte if the address allows it, else the first type listed for the address;
        // a parsed FINS address dictates its own natural type.
        OpcUaType = !IsOmronFins || !OmronFinsAddress.TryParse(Address, out var parsed)
            ? perDevice.Contains(OpcUaDataType.Byte) ? OpcUaDataType.Byte : perDevice[0]
            : parsed.NaturalType;
        return true;
    }

    private string OmronAddressLabel(Microsoft.Extensions.Localization.IStringLocalizer text) =>
        text[IsOmronNjNx ? "AddressLabel_VariableName" : "AddressLabel_MemoryAddress"];

    /// <summary>The address format the dialect expects.</summary>
    private string OmronAddressHint(Microsoft.Extensions.Localization.IStringLocalizer text) =>
        text[$"OmronAddressHint_{OmronProtocol}"];

    /// <summary>The tag's address requirement.</summary>
    private string OmronAddressRequirement(Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        if (IsOmronNjNx)
        {
            return text["Tag_AddressShapeOmronNjNx"];
        }

        // Only FINS memory addresses reach this check; a fault with no dedicated wording,
        // including none, falls back to the general shape hint.
        return OmronFinsAddress.Check(Address, out _) switch
        {
            OmronFinsAddressFault.WordOutOfRange => text["Tag_OmronFinsWordRange"],
            OmronFinsAddressFault.BitOutOfRange => text["Tag_OmronFinsBitRange", 15],
            OmronFinsAddressFault.BankOutOfRange => text["Tag_OmronFinsBankRange"],
            _ => text["Tag_AddressShapeOmronFins"]
        };
    }

    /// <summary>The tag's type requirement, with the resolved memory area when there is one.</summary>
    private string OmronTypeRequirement(Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        if (IsOmronNjNx)
        {
            // NJ/NX tags are addressed by variable name, so the requirement lists the whole NJ/NX
            // type set rather than one resolved area.
            return text["Tag_OmronNjNxType", string.Join(", ",
                Lab.Desktop.Domain.Components.Communication.Configuration.OmronTagAddress.NjNxValueTypes)];

        }

        // A parsed address shows its canonical spelling and only the types its area allows; an
        // unparsed one echoes the raw text against every FINS type, so the hint still reads while
        // typing.
        return OmronFinsAddress.TryParse(Address, out var parsed)
            ? text["Tag_DataFileType", parsed.Canonical, string.Join(", ", parsed.ValueTypes)]
            : text["Tag_DataFileType", Address ?? string.Empty,
                string.Join(", ", Domain.Components.Communication.Configuration.OmronFinsAddress.AllValueTypes)];

    }

    /// <summary>Loads the part of a device's connection the address tab declares.</summary>
    private void LoadOmron(Domain.Components.Communication.Entities.Device device)
    {
        // Both values are remembered as loaded so the tab can later tell them apart from what the
        // editor has typed.
        _loadedOmronProtocol = device.OmronProtocol;
        _loadedFinsTransport = device.FinsTransport;
    }

    /// <summary>SCPI family.</summary>
    public bool IsScpi => _driver.Kind == DriverKind.Scpi;

    /// <summary>SCPI field when the process_value reply is a block or a list.</summary>
    public int? ScpiField { get; set; }

    /// <summary>SCPI companion command written on writable variables.</summary>
    public string ScpiWriteCommand { get; set; }

    /// <summary>The field selector shows wherever the variable can be read.</summary>
    public bool ShowScpiField => IsScpi && AccessType != TagAccessType.WriteOnly;

    /// <summary>The companion command shows only where the variable can be written.</summary>
    public bool ShowScpiWriteCommand => IsScpi && AccessType != TagAccessType.ReadOnly;

    /// <summary>The disqualification the field and command entries show; none while the report is good.</summary>
    private ScpiTagFault ScpiFault
    {
        get
        {
            // Off the SCPI family the entries show nothing, whatever the address holds.
            if (!IsScpi)
            {
                return ScpiTagFault.None;
            }

            // The check weighs type, access, address, field and companion command together, so a
            // change to any of them can change the fault.
            return Domain.Components.Communication.Configuration.ScpiTagAddress.Check(
                OpcUaType, AccessType, Address, ScpiField, ScpiWriteCommand);
        }
    }

    /// <summary>Wording for a disqualification; empty while the report is good.</summary>
    private string ScpiFaultText(Microsoft.Extensions.Localization.IStringLocalizer text) =>
        ScpiFault switch
        {
            ScpiTagFault.None => string.Empty,
            ScpiTagFault.QueryInvalid =>
                text["ScpiTagFault_QueryInvalid", 512],
            ScpiTagFault.FieldOutOfRange =>
                text["ScpiTagFault_FieldOutOfRange", 1000],
            _ => text[$"ScpiTagFault_{ScpiFault}"]
        };

    /// <summary>Copies an imported point's SCPI declaration back into the node's scratch fields.</summary>
    private void LoadScpi(Domain.Components.Communication.Entities.Tag tag)
    {
        ScpiField = tag.ScpiField;
        ScpiWriteCommand = tag.ScpiWriteCommand;
    }

    /// <summary>Folds the SCPI declaration back into the saved point.</summary>
    private Domain.Components.Communication.Entities.Tag
        WithScpiFields(Domain.Components.Communication.Entities.Tag tag)
    {
        // Only SCPI tags get these fields written; other families keep whatever the tag already
        // carries.
        if (IsScpi)
        {
            tag.ScpiField = ScpiField;
            // A blank or whitespace-only command is saved as null, and any other one is trimmed,
            // so stray spaces never reach the device.
            tag.ScpiWriteCommand =
                string.IsNullOrWhiteSpace(ScpiWriteCommand)
                    ? null : ScpiWriteCommand.Trim();
        }

        return tag;
    }

    /// <summary>The editor's supplier of the variable kind typed.</summary>
    public Func<S7Access> S7AccessContext { get; set; }

    /// <summary>Siemens variable kind — What the editor has typed, else what the connection recorded.</summary>
    public S7Access S7Access => S7AccessContext?.Invoke() ?? _loadedS7Access;

    /// <summary>By-name reading of a Siemens link.</summary>
    public bool IsS7ByName => IsS7 && S7Access == S7Access.ByName;

    /// <summary>By-address reading of a Siemens link.</summary>
    public bool IsS7ByAddress => IsS7 && S7Access == S7Access.ByAddress;

    /// <summary>Whether the current address alone would pass the address check as a read.</summary>
    private bool HasReadableS7Variable => S7VariableName.IsAccepted(Address);

    /// <summary>The address writability is judged by; for by-name reads the point key.</summary>
    private string WritabilityAddress => IsS7ByName
        ? S7VariableName.PointKey(AssetNameOfKey(TagKey), Address) : SourcePreview;

    /// <summary>Prefix of a point key before its separator — the asset's configured name.</summary>
    private static string AssetNameOfKey(string tagKey)
    {
        // Ordinal search for the first colon; a key with no colon is taken whole as the asset
        // name, e.g. "Press1:Temp" gives "Press1" and "Press1" gives "Press1".
        var separator = tagKey.IndexOf(':', StringComparison.Ordinal);
        return separator < 0 ? tagKey : tagKey[..separator];
    }

    /// <summary>Loads the part of a device's connection the address tab declares.</summary>
    private void LoadSiemens(Domain.Components.Communication.Entities.Device device)
    {
        // Kept as the fallback S7Access uses while the editor supplies no kind of its own.
        _loadedS7Access = device.S7Access;
    }

    /// <summary>SNMP family.</summary>
    public bool IsSnmp => _driver.Kind == DriverKind.Snmp;

    /// <summary>The parsed address, when it is a real one.</summary>
    public SnmpOid SnmpAddress => IsSnmp && SnmpOid.TryParse(Address, out var oid) ? oid : null;

    /// <summary>Numeric form of the address — the only spelling the wire carries.</summary>
    public string SnmpNumeric => SnmpAddress?.Numeric ?? string.Empty;

    /// <summary>Object name the address resolved to, when the name resolved.</summary>
    public string SnmpName => SnmpAddress?.Name;

    /// <summary>The object the address resolved to, with its declared syntax and access.</summary>
    public SnmpObjectDefinition SnmpObject => SnmpAddress?.Object;

    /// <summary>One line of declared facts for the resolved object, empty when nothing resolved.</summary>
    public string SnmpObjectFacts(Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        // Throws before resolving, even when no object resolves and the result would be empty.
        System.ArgumentNullException.ThrowIfNull(text);
        var resolved = SnmpObject;
        return resolved is null
            ? string.Empty
            : text[resolved.Writable ? "Tag_SnmpObjectFactsWritable" : "Tag_SnmpObjectFactsReadOnly",
                resolved.Mib, resolved.Syntax?.ToString() ?? string.Empty];
    }

    /// <summary>The current address's disqualification; none off the family.</summary>
    private SnmpOidFault SnmpFault => IsSnmp ? SnmpOid.Check(Address) : SnmpOidFault.None;

    /// <summary>
    ///     The types that fit the address's object, plus the current one so a tag whose type no longer fits is shown as
    ///     such rather than swapped silently.
    /// </summary>
    private IReadOnlyList<OpcUaDataType> SnmpOpcUaTypes
    {
        get
        {
            // Enum order is kept, and the current type is added even when the address no longer
            // offers it, so the mismatch stays visible.
            var offered = SnmpValueTypes.At(Address);
            return
            [
                .. Enum.GetValues<OpcUaDataType>().Where(type => offered.Contains(type) || type == OpcUaType)
            ];
        }
    }

    /// <summary>Whether the type shown fits the address; always true off the family.</summary>
    private bool SnmpTypeFitsAddress => !IsSnmp || SnmpValueTypes.Fits(Address, OpcUaType);

    /// <summary>Brings a disagreeing type into line with the address; false when it already fits.</summary>
    private bool SettleSnmpTypeToAddress()
    {
        // A fitting type is left alone; only a disagreeing one is replaced by the address's
        // natural type.
        if (SnmpValueTypes.Fits(Address, OpcUaType))
        {
            return false;
        }

        // Unlike the Omron path there is no Byte preference here; the address alone decides.
        OpcUaType = SnmpValueTypes.NaturalAt(Address);
        return true;
    }

    /// <summary>What the address still needs, for the space next to it.</summary>
    private string SnmpAddressRequirement(Microsoft.Extensions.Localization.IStringLocalizer text) => SnmpFault switch
    {
        SnmpOidFault.UnknownName => text["Tag_SnmpUnknownName"],
        SnmpOidFault.ColumnNeedsIndex => text["Tag_SnmpColumnNeedsIndex"],
        SnmpOidFault.ScalarInstance => text["Tag_SnmpScalarInstance"],
        SnmpOidFault.BranchNamesNoValue => text["Tag_SnmpBranchNamesNoValue"],
        SnmpOidFault.TooLong or SnmpOidFault.ArcOutOfRange =>
            text["Tag_SnmpOidRange", 128],
        _ => text["Tag_AddressShapeSnmp"]
    };

    /// <summary>What the declared types are, against what the address resolved to.</summary>
    private string SnmpTypeRequirement(Microsoft.Extensions.Localization.IStringLocalizer text) => text["Tag_SnmpType",
        SnmpAddress?.Display ?? Address ?? string.Empty,
        string.Join(", ", SnmpValueTypes.At(Address))];

    /// <summary>The byte, else the first type the driver allows.</summary>
    private OpcUaDataType DefaultOpcUaType() =>
        _driverTypes.Contains(OpcUaDataType.Byte) ? OpcUaDataType.Byte : _driverTypes[0];

    /// <summary>Converts typed bytes between two spellings; the typed text when it does not convert,
    /// null when the conversion yields nothing.</summary>
    private static string ConvertGenericBytes(
        string typed, ref ByteConversionRange c)
    {

        // Three outcomes: an unconvertible input comes back unchanged, a conversion to an empty
        // result becomes null, and any other result replaces the input.
        return !Lab.Desktop.Domain.Components.Communication.Configuration.GenericBytes.TryConvert(
                typed, c.from, c.to, out var result)
            ? typed
            : !string.IsNullOrEmpty(result) ? result : null;
    }

    /// <summary>The readouts, grouped under the one snapshot and one pass that produced them.</summary>
    private sealed partial record ReadoutPass(
        ChannelReadingSnapshot Reading,
        PipelineConfiguration Configuration,
        ReadoutStyle? Style,
        ChannelReadouts Readouts);

    /// <summary>What one reading makes of each stage and of the device's own clocks, as the displays print them.</summary>
    private readonly record struct ChannelReadouts(
        string Raw,
        string Scaled,
        string Calibrated,
        string Checked,
        string Limited,
        string Rounded,
        string Engineering,
        string Delivered,
        bool Fault,
        ValueSubstitution Substitution,
        bool Silent,
        DateTimeOffset? SourceTimestamp,
        DateTimeOffset? ApplicationTimestamp,
        bool SourceStampIsAttempt);
}
