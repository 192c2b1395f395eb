/*
 * Turns the properties a driver's browse reports into tags for one driver kind. BuildTag reads the
 * first form of a property as JSON and settles its OPC UA data type through ResolveOpcUaDataType,
 * which reads node ids with TryParseBuiltInTypeId. It refuses types the driver does not support.
 * It then decodes the form's reference according to the driver kind, using SplitTrailingNumber for
 * Rockwell and OCPP references, and fills in the tag's address fields, title, scaling and polling
 * interval. A reference that a driver's parser rejects drops the property without a refusal, so
 * the caller sees a null tag together with a null refusal.
 */
using System.Linq;
using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Models;
using Property = Opc.Ua.Edge.Translator.Models.Property;
using OpcUaBuiltInTypes = Lab.Desktop.Application.EdgeRuntime.NodeManager.OpcUaBuiltInTypes;

namespace Reporting;

internal sealed partial class DeviceDiscoveryService
{
  /// <summary>
  /// Maps one browsed property to a tag, or returns the reason the property was refused. A property
  /// whose reference the driver does not understand yields neither.
  /// </summary>
  private static Tag? BuildTag(
    DriverKind driverKind,
    string name,
    Property property,
    IStringLocalizer? text,
    IReadOnlySet<(int Endpoint, int Cluster)> repeatedMatterValues,
    out DiscoveryRefusal? refusal)
  {
    // Cleared first, so every early return that is not a type refusal leaves the caller with no
    // reason to count.
    refusal = null;

    JObject forms;
    // Only the first form is read. A missing, null or unconvertible form becomes an empty object,
    // so every lookup below yields null and the polling time falls back to 0.
    try
    {
      forms = property.Forms is { Length: > 0 } && property.Forms[0] is not null
        ? JObject.FromObject(property.Forms[0])
        : new JObject();
    }
    catch
    {
      forms = new JObject();
    }

    var dataType = forms.Value<string>("dataType");
    var typeDefinition = forms.Value<string>("type");
    var signalKind = forms.Value<string>("signalKind");
    var href = forms.Value<string>("href") ?? string.Empty;
    var pollingTime = forms.Value<long?>("pollingTime") ?? 0L;

    var opcUaDataType = ResolveOpcUaDataType(dataType, property.OpcUaType, typeDefinition, property.Type);
    if (opcUaDataType is null || !Driver.For(driverKind).SupportedOpcUaTypes.Contains(opcUaDataType.Value))
    {
      // A type that resolved but is not in the driver's supported set is reported with that type,
      // and one that did not resolve at all is reported as unknown. Each refusal counts as one
      // property.
      refusal = opcUaDataType is { } unsupported
        ? new DiscoveryRefusal(DiscoveryRefusalReason.UnsupportedType, unsupported, 1)
        : new DiscoveryRefusal(DiscoveryRefusalReason.UnknownType, null, 1);
      return null;
    }

    // An absent or unrecognised signal kind leaves the tag without one rather than failing the
    // property.
    SimulatedSignalKind? signalKindValue =
      Enum.TryParse<SimulatedSignalKind>(signalKind, ignoreCase: true, out var parsedKind) ? parsedKind : null;

    // Defaults to the raw reference, and only some driver kinds below replace it. A BACnet
    // reference that does not decode, or a Rockwell one with no trailing number, keeps this raw
    // value.
    var address = href;
    int? eipPath = null;
    int? ocppConnector = null;
    BacnetObjectKind? bacnetObjectType = null;
    uint? bacnetInstance = null;
    int? matterEndpoint = null;
    int? matterCluster = null;
    int? matterAttribute = null;
    double? scaleFactor = null;
    string? unit = null;
    string? mqttValuePath = null;
    DaqmxChannelAddress? daqmxChannel = null;
    FileTagAddress? fileAddress = null;
    DatabaseTagAddress? databaseAddress = null;
    // Database, file, MQTT, NI-DAQmx and Matter references must parse, or the property is dropped
    // with no refusal.
    if (driverKind is DriverKind.Database)
    {
      try
      {
        databaseAddress = DatabaseTagAddress.Parse(href);
      }
      catch (FormatException)
      {
        return null;
      }
    }
    else if (driverKind is DriverKind.File)
    {
      try
      {
        fileAddress = FileTagAddress.Parse(href);
      }
      catch (FormatException)
      {
        return null;
      }
    }
    else if (driverKind is DriverKind.Mqtt)
    {
      MqttTagAddress mqtt;
      try
      {
        mqtt = MqttTagAddress.Parse(href);
      }
      catch (FormatException)
      {
        return null;
      }
      // The subject becomes the address. A value path is kept only when it selects part of the
      // payload rather than the whole of it.
      address = mqtt.Subject;
      mqttValuePath = mqtt.ValuePath.IsWholePayload ? null : mqtt.ValuePath.ToString();
    }
    else if (driverKind is DriverKind.Rockwell && SplitTrailingNumber(href, '?') is { } eipReference)
    {
      address = eipReference.Value;
      eipPath = eipReference.Number;
    }
    else if (driverKind is DriverKind.Ocpp && SplitTrailingNumber(href, '?') is { } ocppReference)
    {
      // An OCPP tag is addressed by its property name, and the reference contributes only the
      // connector number after its last '?'.
      address = name;
      ocppConnector = ocppReference.Number;
    }
    else if (driverKind is DriverKind.BacNet)
    {
      // The reference must be a defined object-type number and an unsigned instance separated by
      // one comma, with spaces around either part trimmed. Any other shape keeps the raw reference
      // as the address and leaves both BACnet fields unset.
      var parts = href.Split(',', StringSplitOptions.TrimEntries);
      if (parts.Length == 2 &&
          int.TryParse(parts[0], out var objectType) &&
          Enum.IsDefined(typeof(BacnetObjectKind), objectType) &&
          uint.TryParse(parts[1], out var instance))
      {
        address = string.Empty;
        bacnetObjectType = (BacnetObjectKind)objectType;
        bacnetInstance = instance;
      }
    }
    else if (driverKind is DriverKind.NiDaqmx)
    {
      daqmxChannel = DaqmxChannelAddress.TryParse(href);
      if (daqmxChannel is null)
      {
        return null;
      }
      address = daqmxChannel.Channel;
    }
    else if (driverKind is DriverKind.Matter)
    {
      if (!MatterValueNames.TryParseAddress(href, out var parsedEndpoint, out var parsedCluster, out var parsedAttribute))
      {
        return null;
      }
      // A Matter tag is addressed by endpoint, cluster and attribute alone, so the text address is
      // emptied.
      address = string.Empty;
      matterEndpoint = parsedEndpoint;
      matterCluster = parsedCluster;
      matterAttribute = parsedAttribute;
      // A scale is taken only when it is finite and non-zero, and the unit is read only alongside
      // it. Otherwise the tag keeps factor 1 and no unit.
      if (forms.Value<double?>("matter:scale") is { } scale && double.IsFinite(scale) && scale != 0d)
      {
        scaleFactor = scale;
        unit = forms.Value<string>("matter:unit");
      }
    }
    else if (driverKind is DriverKind.Siemens)
    {
      unit = forms.Value<string>("s7:unit");
    }

    // A blank title falls back to the browsed name. Matter and file tags may then have it replaced
    // by a composed or localized label.
    var title = string.IsNullOrWhiteSpace(property.Title) ? name : property.Title;
    if (matterEndpoint is { } endpoint && matterCluster is { } cluster && matterAttribute is { } attribute)
    {
      // The repeated endpoint and cluster pairs, which BuildTags collected over the whole browse,
      // are passed in with the localizer.
      title = MatterValueNames.ComposeLabel(
        forms.Value<string>("matter:nameKey"),
        title,
        endpoint,
        cluster,
        attribute,
        repeatedMatterValues,
        text);
    }
    if (fileAddress is not null)
    {
      title = FileValueLocalizer.LocalizeNameKey(forms, title, text);
    }

    // The browsed name is kept as DiscoveredPath only when the title differs from it. The polling
    // time is clamped into int range, so a negative value becomes 0. Scaling is always enabled,
    // with factor 1 unless a Matter scale was read.
    var tag = new Tag
    {
      Id = Guid.NewGuid(),
      Name = title,
      DiscoveredPath = string.Equals(title, name, StringComparison.Ordinal) ? null : name,
      Address = address,
      OpcUaType = opcUaDataType.Value,
      AccessType = property.ReadOnly ? TagAccessType.ReadOnly : TagAccessType.ReadAndWrite,
      SignalKind = signalKindValue,
      PollingIntervalMs = (int)Math.Clamp(pollingTime, 0L, int.MaxValue),
      EipPath = eipPath,
      OcppConnector = ocppConnector,
      BacnetObjectType = bacnetObjectType,
      BacnetInstance = bacnetInstance,
      MatterEndpoint = matterEndpoint,
      MatterCluster = (uint?)matterCluster,
      MatterAttribute = matterAttribute,
      MqttValuePath = mqttValuePath,
      ScaleEnabled = true,
      ScaleFactor = scaleFactor ?? 1d,
      EngineeringUnit = string.IsNullOrWhiteSpace(unit) ? null : unit,
      Enabled = true,
    };
    // Each parsed address then writes its own fields onto the finished tag. At most one of them is
    // non-null, the one matching this driver kind.
    daqmxChannel?.ApplyTo(tag);
    fileAddress?.ApplyTo(tag);
    databaseAddress?.ApplyTo(tag);
    return tag;
  }

  /// <summary>
  /// Resolves the OPC UA data type a browsed property carries: an explicit form value first, then the
  /// built-in type node id annotated on the property, then the negotiated type and the PLC type name.
  /// </summary>
  private static OpcUaDataType? ResolveOpcUaDataType(string? dataType, string? opcUaType, string? typeDefinition, TypeEnum type)
  {
    // An explicit form data type wins, matched by name without regard to case. A null or unmatched
    // value falls through.
    if (Enum.TryParse<OpcUaDataType>(dataType, ignoreCase: true, out var explicitDataType))
    {
      return explicitDataType;
    }

    // A built-in node id is compared with each OpcUaDataType's identifier. A parsed id with no
    // matching type yields null, which the caller refuses as unknown, and the fallbacks below are
    // not tried.
    if (!string.IsNullOrWhiteSpace(opcUaType) && TryParseBuiltInTypeId(opcUaType, out var identifier))
    {
      foreach (var candidate in Enum.GetValues<OpcUaDataType>())
      {
        if (OpcUaBuiltInTypes.Identifier(candidate) == identifier)
        {
          return candidate;
        }
      }
      return null;
    }

    // Without either, the negotiated type decides Boolean and String directly. An Object type has
    // no scalar mapping.
    if (type == TypeEnum.Boolean)
    {
      return OpcUaDataType.Boolean;
    }
    if (type == TypeEnum.String)
    {
      return OpcUaDataType.String;
    }
    if (type == TypeEnum.Object)
    {
      return null;
    }

    // The type name after the last colon is matched in upper case, so "xs:dint" becomes "DINT" and
    // maps to Int32. A name not listed, or no name at all, gives Int32 for an integer type and
    // Float for anything else.
    var leaf = typeDefinition?.Split(':').LastOrDefault()?.Trim();
    if (!string.IsNullOrWhiteSpace(leaf))
    {
      return leaf.ToUpperInvariant() switch
      {
        "BOOL" or "BOOLEAN" => OpcUaDataType.Boolean,
        "SINT" => OpcUaDataType.SByte,
        "BYTE" or "USINT" => OpcUaDataType.Byte,
        "SHORT" or "INT" => OpcUaDataType.Int16,
        "UINT" => OpcUaDataType.UInt16,
        "DINT" or "INTEGER" => OpcUaDataType.Int32,
        "UDINT" => OpcUaDataType.UInt32,
        "LINT" or "LONG" => OpcUaDataType.Int64,
        "ULINT" or "UNSIGNEDLONG" => OpcUaDataType.UInt64,
        "REAL" or "FLOAT" => OpcUaDataType.Float,
        "LREAL" or "DOUBLE" => OpcUaDataType.Double,
        "STRING" => OpcUaDataType.String,
        "DATETIME" => OpcUaDataType.DateTime,
        _ => type == TypeEnum.Integer ? OpcUaDataType.Int32 : OpcUaDataType.Float,
      };
    }
    return type == TypeEnum.Integer ? OpcUaDataType.Int32 : OpcUaDataType.Float;
  }

  // The numeric identifier of a node id in the OPC UA namespace, in any of its spellings.
  private static bool TryParseBuiltInTypeId(string value, out uint identifier)
  {
    const string NamespaceUriPrefix = "nsu=http://opcfoundation.org/UA/;i=";
    const string NamespaceIndexPrefix = "ns=0;i=";
    const string IdentifierPrefix = "i=";
    // Accepts the namespace-URI form, the namespace-index-0 form and the bare identifier form,
    // after trimming. For example "ns=0;i=11" yields 11, while a node id in another namespace or a
    // non-numeric identifier returns false.
    var trimmed = value.Trim();
    var digits = trimmed.StartsWith(NamespaceUriPrefix, StringComparison.Ordinal)
      ? trimmed.Substring(NamespaceUriPrefix.Length)
      : trimmed.StartsWith(NamespaceIndexPrefix, StringComparison.Ordinal)
        ? trimmed.Substring(NamespaceIndexPrefix.Length)
        : trimmed.StartsWith(IdentifierPrefix, StringComparison.Ordinal)
          ? trimmed.Substring(IdentifierPrefix.Length)
          : string.Empty;
    // Zeroed first, so the out value is defined when the digits are empty and TryParse is never
    // reached.
    identifier = 0u;
    return digits.Length > 0 && uint.TryParse(digits, out identifier);
  }

  // Splits a reference at its last separator into the part before it and the number after it.
  private static (string Value, int Number)? SplitTrailingNumber(string value, char separator)
  {
    // Splits at the last separator, so "a?b?7" gives ("a?b", 7). A missing separator, one in first
    // position, or text after it that is not an int gives null.
    var index = value.LastIndexOf(separator);
    if (index <= 0 || !int.TryParse(value.Substring(index + 1), out var number))
    {
      return null;
    }
    return (value.Substring(0, index), number);
  }
}
