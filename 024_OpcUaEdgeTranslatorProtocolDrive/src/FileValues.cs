using System;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System.Text.Json;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The value a file point stands for, taken out of the text it lies in — by its type, or the path
    /// into the document that holds it.
    /// </summary>
    internal static class FileValues
    {
        public static bool TryTypeOf(string? token, out OpcUaDataType type)
        {
            type = token switch
            {
                "xsd:boolean" or "Boolean" => OpcUaDataType.Boolean,
                "xsd:integer" or "Int32" => OpcUaDataType.Int32,
                "Int64" or "xsd:long" => OpcUaDataType.Int64,
                "Float" or "xsd:float" => OpcUaDataType.Float,
                "xsd:double" or "Double" => OpcUaDataType.Double,
                "xsd:string" or "String" => OpcUaDataType.String,
                "DateTime" or "xsd:dateTime" => OpcUaDataType.DateTime,
                _ => (OpcUaDataType)(-1)
            };
            // Unknown tokens map to -1, which is not a defined member, so this returns false for
            // them and for null.
            return Enum.IsDefined(type);
        }

        /// <summary>The value a text stands for, read as the point's type says.</summary>
        public static bool TryFromText(string text, OpcUaDataType type, bool decimalComma, out object? value, out string? reason)
        {
            ArgumentNullException.ThrowIfNull(text);
            // A date is refused here even if the text holds one.
            if (type == OpcUaDataType.DateTime)
            {
                value = null;
                reason = "A value inside a file is read as a number, a text or true and false; only the time of the file's last change is a date.";
                return false;
            }
            return GenericValueText.TryRead(text, type, decimalComma, out value, out reason);
        }

        /// <summary>A value at a path into a JSON document, taken as the type of the point expects.</summary>
        public static bool TryFromJson(JsonElement element, OpcUaDataType type, bool decimalComma, out object? value, out string? reason)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return TryFromText(element.GetString() ?? string.Empty, type, decimalComma, out value, out reason);
                case JsonValueKind.Number:
                    // JSON numbers always use a decimal point, so the decimal-comma setting is
                    // ignored for them.
                    return TryFromText(element.GetRawText(), type, false, out value, out reason);
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return TryFromText(element.ValueKind == JsonValueKind.True ? "true" : "false", type, false, out value, out reason);
                case JsonValueKind.Null:
                    value = null;
                    reason = "The value at the path is null.";
                    return false;
                default:
                    if (type == OpcUaDataType.String)
                    {
                        // A structure under a path holding a String value keeps its own text.
                        value = element.GetRawText();
                        reason = null;
                        return true;
                    }
                    value = null;
                    reason = element.ValueKind == JsonValueKind.Array
                        ? "The path reaches a list, not a value; name one of its elements, e.g. items[0]."
                        : "The path reaches an object, not a value; name one of its members.";
                    return false;
            }
        }

        /// <summary>The value at a path into a JSON document, or <c>false</c> when the path points at none.</summary>
        public static bool TryFollow(JsonElement root, MqttValuePath path, out JsonElement found)
        {
            found = root;
            foreach (MqttValuePathStep step in path.Steps)
            {
                if (step.IsIndex)
                {
                    // A negative index also fails only if GetArrayLength says so; a step past the
                    // end, e.g. index 3 of a three-item list, points at no value.
                    if (found.ValueKind != JsonValueKind.Array || step.Index >= found.GetArrayLength())
                    {
                        return false;
                    }
                    found = found[step.Index];
                }
                else
                {
                    if (found.ValueKind != JsonValueKind.Object || !found.TryGetProperty(step.Member, out found))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>The element text at a path into an XML document, or <c>false</c> when the path points at none.</summary>
        public static bool TryFollow(System.Xml.Linq.XDocument document, XmlValuePath path, out string text)
        {
            text = string.Empty;
            System.Xml.Linq.XElement? current = document.Root;
            // The first path step must name the root element at position 1; any other position
            // fails because a document has one root.
            if (current is null || path.Elements.Count == 0 || current.Name.LocalName != path.Elements[0].Name || path.Elements[0].Position != 1)
            {
                return false;
            }
            for (int index = 1; index < path.Elements.Count; index++)
            {
                XmlValuePathStep step = path.Elements[index];
                // Positions count from 1 among same-named children, compared by local name so
                // namespaces are ignored; position 2 skips the first match.
                System.Xml.Linq.XElement? next = current.Elements().Where(element => element.Name.LocalName == step.Name).Skip(step.Position - 1).FirstOrDefault();
                if (next is null)
                {
                    return false;
                }
                current = next;
            }
            if (path.Attribute is not null)
            {
                // Attributes are matched by local name and the first match wins; their value is
                // not trimmed, unlike element text.
                System.Xml.Linq.XAttribute? attribute = current.Attributes().FirstOrDefault(candidate => candidate.Name.LocalName == path.Attribute);
                if (attribute is null)
                {
                    return false;
                }
                text = attribute.Value;
                return true;
            }
            // Value joins the text of all descendant elements, so a path ending at a parent
            // returns its children's text together.
            text = current.Value.Trim();
            return true;
        }

        /// <summary>How much of a value's text a quality note is allowed to carry, and the note that stands in.</summary>
        public static string Shown(string text, int maxCharacters = 80)
        {
            // Longer texts are cut to the first maxCharacters characters plus an ellipsis, e.g.
            // 100 characters become 80 and "…".
            return text.Length <= maxCharacters ? text : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{text[..maxCharacters]}…");
        }
    }
}
