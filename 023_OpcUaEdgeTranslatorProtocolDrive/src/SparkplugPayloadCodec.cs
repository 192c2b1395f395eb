/*
 * Reads and writes the Sparkplug protobuf payload by hand with Google.Protobuf's CodedInputStream
 * and CodedOutputStream, using the field-number constants below instead of generated message
 * classes. Decode walks the top-level tags and hands each metric's bytes to DecodeMetric, which
 * hands a property set to DecodePropertySet, which hands each value to DecodePropertyValue. Encode
 * mirrors that chain: EncodeMetric, EncodePropertySet and EncodePropertyValue each build their
 * nested message in a separate MemoryStream, and the caller embeds the finished bytes as one
 * length-delimited field. A tag whose number or wire type is not expected is skipped, so unknown
 * fields do not stop decoding. Every member is static, and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Google.Protobuf;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    internal static class SparkplugPayloadCodec
    {
        /// <summary>
        /// Field numbers of the top-level payload message. Decode and Encode both depend on them,
        /// so a changed number breaks exchange with any peer that uses the Sparkplug schema.
        /// </summary>
        private const int PayloadTimestamp = 1;
        private const int PayloadMetrics = 2;
        private const int PayloadSequence = 3;

        /// <summary>
        /// Field numbers inside a metric message. Numbers not listed, such as 6 and 8, go to the
        /// default branch on decode and are never written.
        /// </summary>
        private const int MetricName = 1;
        private const int MetricAlias = 2;
        private const int MetricTimestamp = 3;
        private const int MetricDataType = 4;
        private const int MetricIsHistorical = 5;
        private const int MetricIsNull = 7;
        private const int MetricProperties = 9;
        private const int MetricIntValue = 10;
        private const int MetricLongValue = 11;
        private const int MetricFloatValue = 12;
        private const int MetricDoubleValue = 13;
        private const int MetricBooleanValue = 14;
        private const int MetricStringValue = 15;
        private const int MetricBytesValue = 16;

        /// <summary>
        /// A property set holds two repeated fields, one key string and one value message per
        /// entry, which are matched up by position.
        /// </summary>
        private const int PropertySetKeys = 1;
        private const int PropertySetValues = 2;

        /// <summary>
        /// Field numbers inside a property value message. PropertyIsNull is only written; on decode
        /// a null property still comes back with a null value, because no value field follows it.
        /// </summary>
        private const int PropertyType = 1;
        private const int PropertyIsNull = 2;
        private const int PropertyIntValue = 3;
        private const int PropertyLongValue = 4;
        private const int PropertyFloatValue = 5;
        private const int PropertyDoubleValue = 6;
        private const int PropertyBooleanValue = 7;
        private const int PropertyStringValue = 8;

        /// <summary>
        /// An empty array ends the loop at once and yields a payload with null timestamp and
        /// sequence and no metrics. A field that appears more than once keeps its last value.
        /// Metrics keep their wire order.
        /// </summary>
        public static SparkplugPayload Decode(byte[] bytes)
        {
            ArgumentNullException.ThrowIfNull(bytes);

            var input = new CodedInputStream(bytes);

            ulong? timestamp = null;
            ulong? sequence = null;
            var metrics = new List<SparkplugMetric>();

            uint tag;
            // ReadTag returns 0 at the end of input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                var field = WireFormat.GetTagFieldNumber(tag);
                var wireType = WireFormat.GetTagWireType(tag);

                switch (field)
                {
                    // The `when` guard sends a known field number with an unexpected wire type to
                    // the default branch, where it is skipped rather than read as the wrong type.
                    case PayloadTimestamp when wireType == WireFormat.WireType.Varint:
                        timestamp = input.ReadUInt64();
                        break;
                    case PayloadSequence when wireType == WireFormat.WireType.Varint:
                        sequence = input.ReadUInt64();
                        break;
                    case PayloadMetrics when wireType == WireFormat.WireType.LengthDelimited:
                        // ReadBytes consumes the length prefix and returns just the nested metric
                        // message, so DecodeMetric parses it with a reader of its own.
                        metrics.Add(DecodeMetric(input.ReadBytes()));
                        break;
                    default:
                        // SkipLastField uses the wire type of the tag just read to step over the
                        // value, keeping the stream aligned on the next tag.
                        input.SkipLastField();
                        break;
                }
            }

            return new SparkplugPayload(timestamp, sequence, metrics);
        }

        /// <summary>
        /// The timestamp is always written, even when it is 0. Metrics follow in enumeration order,
        /// and the sequence comes last, only when one is given. The metrics sequence is enumerated
        /// once.
        /// </summary>
        public static byte[] Encode(ulong timestampMs, IEnumerable<SparkplugMetric> metrics, ulong? sequence = null)
        {
            ArgumentNullException.ThrowIfNull(metrics);

            using var stream = new MemoryStream();
            // Disposing the CodedOutputStream flushes its buffer into the stream. For that reason
            // ToArray runs after this block, and leaveOpen keeps the MemoryStream usable for it.
            using (var output = new CodedOutputStream(stream, leaveOpen: true))
            {
                output.WriteTag(PayloadTimestamp, WireFormat.WireType.Varint);
                output.WriteUInt64(timestampMs);

                foreach (var metric in metrics)
                {
                    output.WriteTag(PayloadMetrics, WireFormat.WireType.LengthDelimited);
                    // Each metric is encoded to its own array first, because WriteBytes needs the
                    // complete length to write the prefix.
                    output.WriteBytes(ByteString.CopyFrom(EncodeMetric(metric)));
                }

                if (sequence.HasValue)
                {
                    output.WriteTag(PayloadSequence, WireFormat.WireType.Varint);
                    output.WriteUInt64(sequence.GetValueOrDefault());
                }
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Fields that are absent keep these defaults: null name, alias, timestamp, value and
        /// properties, Unknown type, and false flags.
        /// </summary>
        private static SparkplugMetric DecodeMetric(ByteString bytes)
        {
            var input = bytes.CreateCodedInput();

            string? name = null;
            ulong? alias = null;
            ulong? timestamp = null;
            var type = SparkplugDataType.Unknown;
            var isHistorical = false;
            var isNull = false;
            object? value = null;
            IReadOnlyList<SparkplugProperty>? properties = null;

            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                var field = WireFormat.GetTagFieldNumber(tag);
                var wireType = WireFormat.GetTagWireType(tag);

                switch (field)
                {
                    // MetricProperties: a property set describing this metric.
                    case MetricProperties when wireType == WireFormat.WireType.LengthDelimited:
                        properties = DecodePropertySet(input.ReadBytes());
                        break;

                    case MetricName when wireType == WireFormat.WireType.LengthDelimited:
                        name = input.ReadString();
                        break;
                    case MetricAlias when wireType == WireFormat.WireType.Varint:
                        alias = input.ReadUInt64();
                        break;
                    case MetricTimestamp when wireType == WireFormat.WireType.Varint:
                        timestamp = input.ReadUInt64();
                        break;
                    case MetricDataType when wireType == WireFormat.WireType.Varint:
                        // The cast is unchecked, so any number read here becomes a
                        // SparkplugDataType value, whether or not it names a declared member.
                        type = (SparkplugDataType)input.ReadUInt32();
                        break;
                    case MetricIsHistorical when wireType == WireFormat.WireType.Varint:
                        isHistorical = input.ReadBool();
                        break;
                    case MetricIsNull when wireType == WireFormat.WireType.Varint:
                        isNull = input.ReadBool();
                        break;
                    // The CLR type of value follows the wire field, not the DataType: field 10
                    // always yields uint and field 11 always yields ulong, so callers must
                    // interpret it through the type. If several value fields appear, the last one
                    // wins.
                    case MetricIntValue when wireType == WireFormat.WireType.Varint:
                        value = input.ReadUInt32();
                        break;
                    case MetricLongValue when wireType == WireFormat.WireType.Varint:
                        value = input.ReadUInt64();
                        break;
                    case MetricFloatValue when wireType == WireFormat.WireType.Fixed32:
                        value = input.ReadFloat();
                        break;
                    case MetricDoubleValue when wireType == WireFormat.WireType.Fixed64:
                        value = input.ReadDouble();
                        break;
                    case MetricBooleanValue when wireType == WireFormat.WireType.Varint:
                        value = input.ReadBool();
                        break;
                    case MetricStringValue when wireType == WireFormat.WireType.LengthDelimited:
                        value = input.ReadString();
                        break;
                    case MetricBytesValue when wireType == WireFormat.WireType.LengthDelimited:
                        // ToByteArray copies the bytes out, so the returned array does not share
                        // memory with the ByteString.
                        value = input.ReadBytes().ToByteArray();
                        break;
                    default:
                        input.SkipLastField();
                        break;
                }
            }

            // isNull and value are independent: a metric can decode with isNull true and also
            // carry a value, if both fields were present.
            return new SparkplugMetric(name, alias, timestamp, type, isNull, isHistorical, value, properties);
        }

        /// <summary>
        /// A Sparkplug PropertySet is two parallel arrays (keys and values) that
        /// must be zipped back together in order; trunking them into a single
        /// dictionary would turn "iolink.1.vendorid=42, iolink.2.vendorid=17"
        /// into one ambiguous entry, losing exactly the multiple derived
        /// metrics this set exists to describe.
        /// </summary>
        private static IReadOnlyList<SparkplugProperty> DecodePropertySet(ByteString bytes)
        {
            // Keys and values may arrive interleaved in any order; each list only keeps its own
            // relative order.
            var input = bytes.CreateCodedInput();

            var keys = new List<string>();
            var values = new List<(SparkplugDataType Type, object? Value)>();

            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                var field = WireFormat.GetTagFieldNumber(tag);
                var wireType = WireFormat.GetTagWireType(tag);

                switch (field)
                {
                    case PropertySetKeys when wireType == WireFormat.WireType.LengthDelimited:
                        keys.Add(input.ReadString());
                        break;
                    case PropertySetValues when wireType == WireFormat.WireType.LengthDelimited:
                        values.Add(DecodePropertyValue(input.ReadBytes()));
                        break;
                    default:
                        input.SkipLastField();
                        break;
                }
            }

            // Pairs are formed by position, and anything without a partner is dropped. For
            // example, 3 keys and 2 values yield 2 properties, and the third key is lost.
            var count = Math.Min(keys.Count, values.Count);
            var properties = new List<SparkplugProperty>(count);
            for (var i = 0; i < count; i++)
            {
                properties.Add(new SparkplugProperty(keys[i], values[i].Type, values[i].Value));
            }

            return properties;
        }

        /// <summary>
        /// An empty message returns (Unknown, null). A value field with the wrong wire type is
        /// skipped, leaving value null.
        /// </summary>
        private static (SparkplugDataType Type, object? Value) DecodePropertyValue(ByteString bytes)
        {
            var input = bytes.CreateCodedInput();

            var type = SparkplugDataType.Unknown;
            object? value = null;

            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                var field = WireFormat.GetTagFieldNumber(tag);
                var wireType = WireFormat.GetTagWireType(tag);

                switch (field)
                {
                    case PropertyType when wireType == WireFormat.WireType.Varint:
                        type = (SparkplugDataType)input.ReadUInt32();
                        break;
                    case PropertyIntValue when wireType == WireFormat.WireType.Varint:
                        value = input.ReadUInt32();
                        break;
                    case PropertyLongValue when wireType == WireFormat.WireType.Varint:
                        value = input.ReadUInt64();
                        break;
                    case PropertyFloatValue when wireType == WireFormat.WireType.Fixed32:
                        value = input.ReadFloat();
                        break;
                    case PropertyDoubleValue when wireType == WireFormat.WireType.Fixed64:
                        value = input.ReadDouble();
                        break;
                    case PropertyBooleanValue when wireType == WireFormat.WireType.Varint:
                        value = input.ReadBool();
                        break;
                    case PropertyStringValue when wireType == WireFormat.WireType.LengthDelimited:
                        value = input.ReadString();
                        break;
                    default:
                        input.SkipLastField();
                        break;
                }
            }

            return (type, value);
        }

        /// <summary>
        /// Fields are written in a fixed order that differs from field-number order. Protobuf
        /// allows any order, and DecodeMetric reads tags in a loop, so the order has no effect on
        /// decoding.
        /// </summary>
        private static byte[] EncodeMetric(SparkplugMetric metric)
        {
            using var stream = new MemoryStream();
            using (var output = new CodedOutputStream(stream, leaveOpen: true))
            {
                var name = metric.Name;
                if (name is not null)
                {
                    output.WriteTag(MetricName, WireFormat.WireType.LengthDelimited);
                    output.WriteString(name);
                }
                var alias = metric.Alias;
                if (alias.HasValue)
                {
                    output.WriteTag(MetricAlias, WireFormat.WireType.Varint);
                    output.WriteUInt64(alias.GetValueOrDefault());
                }
                var timestampMs = metric.TimestampMs;
                if (timestampMs.HasValue)
                {
                    output.WriteTag(MetricTimestamp, WireFormat.WireType.Varint);
                    output.WriteUInt64(timestampMs.GetValueOrDefault());
                }
                // A DataType whose numeric value is 0 is left out, so decoding gives that metric
                // the Unknown default.
                if ((uint)metric.DataType != 0)
                {
                    output.WriteTag(MetricDataType, WireFormat.WireType.Varint);
                    output.WriteUInt32((uint)metric.DataType);
                }
                // False flags are not written. DecodeMetric defaults both flags to false, so the
                // value round-trips unchanged.
                if (metric.IsHistorical)
                {
                    output.WriteTag(MetricIsHistorical, WireFormat.WireType.Varint);
                    output.WriteBool(true);
                }
                if (metric.IsNull)
                {
                    output.WriteTag(MetricIsNull, WireFormat.WireType.Varint);
                    output.WriteBool(true);
                }
                var properties = metric.Properties;
                // A null or empty property list writes no field, so decoding gives null properties
                // rather than an empty list.
                if (properties is not null && properties.Count > 0)
                {
                    output.WriteTag(MetricProperties, WireFormat.WireType.LengthDelimited);
                    output.WriteBytes(ByteString.CopyFrom(EncodePropertySet(properties)));
                }
                // The value field is chosen by the runtime type of the boxed value. Types with no
                // case, such as int or long, reach the default and write no value at all. For
                // example, a boxed int 5 produces a metric with no value field.
                switch (metric.Value)
                {
                    case null:
                        break;
                    case uint u:
                        output.WriteTag(MetricIntValue, WireFormat.WireType.Varint);
                        output.WriteUInt32(u);
                        break;
                    case ulong ul:
                        output.WriteTag(MetricLongValue, WireFormat.WireType.Varint);
                        output.WriteUInt64(ul);
                        break;
                    case float f:
                        output.WriteTag(MetricFloatValue, WireFormat.WireType.Fixed32);
                        output.WriteFloat(f);
                        break;
                    case double d:
                        output.WriteTag(MetricDoubleValue, WireFormat.WireType.Fixed64);
                        output.WriteDouble(d);
                        break;
                    case bool b:
                        output.WriteTag(MetricBooleanValue, WireFormat.WireType.Varint);
                        output.WriteBool(b);
                        break;
                    case string s:
                        output.WriteTag(MetricStringValue, WireFormat.WireType.LengthDelimited);
                        output.WriteString(s);
                        break;
                    case byte[] bytes:
                        output.WriteTag(MetricBytesValue, WireFormat.WireType.LengthDelimited);
                        // CopyFrom copies the array, so later changes to the caller's array do not
                        // affect the encoded bytes.
                        output.WriteBytes(ByteString.CopyFrom(bytes));
                        break;
                    default:
                        break;
                }
            }

            return stream.ToArray();
        }

        /// <summary>
        /// All keys are written first, then all values, each pass in list order. DecodePropertySet
        /// pairs them by index, so both passes must walk the same list in the same order.
        /// </summary>
        private static byte[] EncodePropertySet(IReadOnlyList<SparkplugProperty> properties)
        {
            using var stream = new MemoryStream();
            using (var output = new CodedOutputStream(stream, leaveOpen: true))
            {
                foreach (var property in properties)
                {
                    output.WriteTag(PropertySetKeys, WireFormat.WireType.LengthDelimited);
                    output.WriteString(property.Key);
                }
                foreach (var property in properties)
                {
                    output.WriteTag(PropertySetValues, WireFormat.WireType.LengthDelimited);
                    output.WriteBytes(ByteString.CopyFrom(EncodePropertyValue(property)));
                }
            }

            return stream.ToArray();
        }

        private static byte[] EncodePropertyValue(SparkplugProperty property)
        {
            using var stream = new MemoryStream();
            using (var output = new CodedOutputStream(stream, leaveOpen: true))
            {
                // Unlike a metric's DataType, the property type is always written, even when it is
                // 0.
                output.WriteTag(PropertyType, WireFormat.WireType.Varint);
                output.WriteUInt32((uint)property.Type);

                switch (property.Value)
                {
                    // A null value is marked with the IsNull flag, since no value field can carry
                    // it.
                    case null:
                        output.WriteTag(PropertyIsNull, WireFormat.WireType.Varint);
                        output.WriteBool(true);
                        break;
                    case uint u:
                        output.WriteTag(PropertyIntValue, WireFormat.WireType.Varint);
                        output.WriteUInt32(u);
                        break;
                    case ulong ul:
                        output.WriteTag(PropertyLongValue, WireFormat.WireType.Varint);
                        output.WriteUInt64(ul);
                        break;
                    case float f:
                        output.WriteTag(PropertyFloatValue, WireFormat.WireType.Fixed32);
                        output.WriteFloat(f);
                        break;
                    case double d:
                        output.WriteTag(PropertyDoubleValue, WireFormat.WireType.Fixed64);
                        output.WriteDouble(d);
                        break;
                    case bool b:
                        output.WriteTag(PropertyBooleanValue, WireFormat.WireType.Varint);
                        output.WriteBool(b);
                        break;
                    case string s:
                        output.WriteTag(PropertyStringValue, WireFormat.WireType.LengthDelimited);
                        output.WriteString(s);
                        break;
                    // A value type with no case here, byte[] included, writes only the type. It
                    // then decodes with a null value.
                    default:
                        break;
                }
            }

            return stream.ToArray();
        }
    }
}
