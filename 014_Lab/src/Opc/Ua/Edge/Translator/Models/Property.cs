using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Opc.Ua.Edge.Translator.Models;

/// <summary>A property affordance of a Thing Description: one value of the device, with the forms that say where it is read.</summary>
public class Property
{
    [JsonProperty(PropertyName = "type")]
    public TypeEnum Type { get; set; }

    [JsonProperty(PropertyName = "title", NullValueHandling = NullValueHandling.Ignore)]
    public string? Title { get; set; }

    [JsonProperty(PropertyName = "opcua:nodeId", NullValueHandling = NullValueHandling.Ignore)]
    public string? OpcUaNodeId { get; set; }

    [JsonProperty(PropertyName = "opcua:type", NullValueHandling = NullValueHandling.Ignore)]
    public string? OpcUaType { get; set; }

    [JsonProperty(PropertyName = "readOnly")]
    public bool ReadOnly { get; set; }

    [JsonProperty(PropertyName = "observable")]
    public bool Observable { get; set; }

    [JsonProperty(PropertyName = "forms")]
    public object[]? Forms { get; set; }
}

/// <summary>The WoT data type of a property or argument, serialised as its schema name.</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum TypeEnum
{
    [EnumMember(Value = "array")]
    Array,

    [EnumMember(Value = "bool")]
    Bool,

    [EnumMember(Value = "boolean")]
    Boolean,

    [EnumMember(Value = "bytes")]
    Bytes,

    [EnumMember(Value = "float")]
    Float,

    [EnumMember(Value = "int")]
    Int,

    [EnumMember(Value = "integer")]
    Integer,

    [EnumMember(Value = "null")]
    Null,

    [EnumMember(Value = "number")]
    Number,

    [EnumMember(Value = "object")]
    Object,

    [EnumMember(Value = "signedInt")]
    SignedInt,

    [EnumMember(Value = "string")]
    String,

    [EnumMember(Value = "void")]
    Void,
}

/// <summary>The xsd type a form reads its value as, serialised as "xsd:name".</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum TypeString
{
    [EnumMember(Value = "xsd:boolean")]
    Boolean,

    [EnumMember(Value = "xsd:byte")]
    Byte,

    [EnumMember(Value = "xsd:double")]
    Double,

    [EnumMember(Value = "xsd:float")]
    Float,

    [EnumMember(Value = "xsd:int")]
    Int,

    [EnumMember(Value = "xsd:short")]
    Short,

    [EnumMember(Value = "xsd:string")]
    String,

    [EnumMember(Value = "xsd:integer")]
    Integer,

    [EnumMember(Value = "xsd:long")]
    Long,

    [EnumMember(Value = "xsd:unsignedLong")]
    UnsignedLong,

    [EnumMember(Value = "xsd:dateTime")]
    DateTime,
}

/// <summary>A WoT operation a form serves.</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum Op
{
    [EnumMember(Value = "readproperty")]
    Readproperty,

    [EnumMember(Value = "writeproperty")]
    Writeproperty,

    [EnumMember(Value = "observeproperty")]
    Observeproperty,

    [EnumMember(Value = "invokeaction")]
    Invokeaction,
}
