/*
 * Newtonsoft.Json model for an EtherNet/IP form and the controller metadata read alongside it. A
 * form names a target, its operations, a value type and a polling time, and can carry a structure
 * definition whose fields may each hold another definition, so the description nests to any depth.
 * The enum's JSON text comes from its EnumMember values, and the three internal holders carry no
 * JSON mapping.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Opc.Ua.Edge.Translator.Models
{
    public class EIPForm
    {
        [JsonProperty("href")]
        public string Href { get; set; }

        [JsonProperty("op")]
        public Op[] Op { get; set; }

        [JsonProperty("type")]
        public EIPTypeString Type { get; set; }

        /// <summary>
        /// A form without pollingTime deserializes with 0 here, the default of long.
        /// </summary>
        [JsonProperty("pollingTime")]
        public long PollingTime { get; set; }

        /// <summary>
        /// Only the exact key "eip:structureDefinition" binds here; the same key on
        /// EIPFieldDefinition is what lets fields nest.
        /// </summary>
        [JsonProperty("eip:structureDefinition")]
        public EIPStructureDefinition StructureDefinition { get; set; }
    }

    public class EIPStructureDefinition
    {
        [JsonProperty("typeName")]
        public string TypeName { get; set; }

        [JsonProperty("fields")]
        public EIPFieldDefinition[] Fields { get; set; }
    }

    public class EIPFieldDefinition
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Offset and Bit fall back to 0 when the JSON omits them, so an absent value reads the
        /// same as an explicit 0.
        /// </summary>
        [JsonProperty("offset")]
        public int Offset { get; set; }

        [JsonProperty("bit")]
        public int Bit { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("eip:structureDefinition")]
        public EIPStructureDefinition StructureDefinition { get; set; }
    }

    // Mirrors the library's own tag and UDT info layouts.
    internal class TagInfo
    {
        public uint Id { get; set; }
        public ushort Type { get; set; }
        public string Name { get; set; }
        public ushort Length { get; set; }
        public uint[] Dimensions { get; set; }
    }

    internal class UdtFieldInfo
    {
        public string Name { get; set; }
        public ushort Type { get; set; }
        public ushort Metadata { get; set; }
        public uint Offset { get; set; }
    }

    internal class UdtInfo
    {
        public uint Size { get; set; }
        public string Name { get; set; }
        public ushort Id { get; set; }
        public ushort NumFields { get; set; }
        public ushort Handle { get; set; }
        public UdtFieldInfo[] Fields { get; set; }
    }

    /// <summary>
    /// With StringEnumConverter the EnumMember text is what goes on the wire, so DINT reads and
    /// writes as "xsd:DINT", and a string matching no member fails deserialization.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EIPTypeString
    {
        [EnumMember(Value = "xsd:BOOL")]
        BOOL,

        [EnumMember(Value = "xsd:SINT")]
        SINT,

        [EnumMember(Value = "xsd:INT")]
        INT,

        [EnumMember(Value = "xsd:DINT")]
        DINT,

        [EnumMember(Value = "xsd:LINT")]
        LINT,

        [EnumMember(Value = "xsd:USINT")]
        USINT,

        [EnumMember(Value = "xsd:UINT")]
        UINT,

        [EnumMember(Value = "xsd:UDINT")]
        UDINT,

        [EnumMember(Value = "xsd:ULINT")]
        ULINT,

        [EnumMember(Value = "xsd:REAL")]
        REAL,

        [EnumMember(Value = "xsd:LREAL")]
        LREAL,

        [EnumMember(Value = "xsd:STRING")]
        STRING,
    }
}
