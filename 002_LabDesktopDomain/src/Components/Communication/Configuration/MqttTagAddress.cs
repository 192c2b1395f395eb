using System;
using System.Collections.Generic;
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// How an MQTT tag is addressed: the subject, an optional value path, an optional
/// command topic and an optional payload template.
///
/// <para>The saved form is the escaped subject, followed — when there is anything more
/// to say — by <c>?</c> and keyed records joined by <c>&amp;</c>, each part escaped on
/// its own, so a value path or a payload may contain any character.</para>
/// </summary>
public sealed class MqttTagAddress
{
    /// <summary>The record key that introduces the <see cref="MqttValuePath"/>.</summary>
    private const string PathKey = "path";

    /// <summary>The record key that introduces the <see cref="CommandTopic"/>.</summary>
    private const string CommandKey = "command";

    /// <summary>The record key that introduces the <see cref="PayloadTemplate"/>.</summary>
    private const string PayloadKey = "payload";

    /// <summary>The subject exactly as saved.</summary>
    public string Subject { get; }

    /// <summary>The value the device carries. Empty when the payload is already direct.</summary>
    public MqttValuePath ValuePath { get; }

    /// <summary>The topic a write is published to, or <c>null</c> when none is given.</summary>
    public string? CommandTopic { get; }

    /// <summary>The payload written, or <c>null</c> when the value is published bare.</summary>
    public string? PayloadTemplate { get; }

    private MqttTagAddress(string subject, MqttValuePath valuePath, string? commandTopic, string? payloadTemplate)
    {
        Subject         = subject;
        ValuePath       = valuePath;
        CommandTopic    = commandTopic;
        PayloadTemplate = payloadTemplate;
    }

    /// <summary>
    /// The text a tag's address is saved as. The subject comes first, so an address
    /// with nothing more to say is just the escaped subject; keyed records follow only
    /// when there is something to say. A Sparkplug address is the metric name alone.
    /// </summary>
    public static string BuildHref(Tag tag, MqttDeviceMode mode)
    {
        ArgumentNullException.ThrowIfNull(tag);

        string subject = tag.Address?.Trim() ?? string.Empty;
        // A Sparkplug address keeps only the metric name; any value path, command or payload on
        // the tag is dropped from the saved form.
        if (mode == MqttDeviceMode.SparkplugB) return Escape(subject);

        // One record per part, each escaped on its own.
        var records = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(tag.MqttValuePath))
        {
            // A path that fails to read is stored trimmed.
            string path = MqttValuePath.TryParse(tag.MqttValuePath, out MqttValuePath parsed)
                ? parsed.ToString()
                : tag.MqttValuePath.Trim();
            if (path.Length > 0) records.Add(PathKey + "=" + Escape(path));
        }
        if (!string.IsNullOrWhiteSpace(tag.MqttCommandTopic))
        {
            // A template is only ever written alongside a topic to write it to.
            records.Add(CommandKey + "=" + Escape(tag.MqttCommandTopic.Trim()));
            // A payload template without a command topic is dropped when saved.
            if (!string.IsNullOrWhiteSpace(tag.MqttPayloadTemplate))
                records.Add(PayloadKey + "=" + Escape(tag.MqttPayloadTemplate.Trim()));
        }

        // An address with no records is just the escaped subject, so the saved form of a simple
        // topic stays readable.
        return records.Count == 0 ? Escape(subject) : Escape(subject) + "?" + string.Join('&', records);
    }

    /// <summary>
    /// Reads the address back out of a saved one. Every record is recognised by its
    /// <b>key</b>, so no record's meaning depends on which ones surround it.
    /// </summary>
    public static MqttTagAddress Parse(string? href)
    {
        string input = href ?? string.Empty;
        int question = input.IndexOf('?');

        // Subject before '?' exactly.
        string subject = Uri.UnescapeDataString(question < 0 ? input : input[..question]);
        string? path = null, command = null, payload = null;

        if (question >= 0)
        {
            foreach (string record in input[(question + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = record.IndexOf('=');
                if (equals <= 0) throw new FormatException($"'{record}' is not a part of an MQTT tag address.");
                string value = Uri.UnescapeDataString(record[(equals + 1)..]);
                // Keys are matched case-sensitively, and a repeated key keeps its last value.
                switch (record[..equals])
                {
                    case PathKey:    path    = value; break;
                    case CommandKey: command = value; break;
                    case PayloadKey: payload = value; break;
                    default: throw new FormatException($"'{record[..equals]}' is not a part of an MQTT tag address.");
                }
            }
        }

        // A missing path (null) has to parse as the empty path, which is the direct-payload case.
        if (!MqttValuePath.TryParse(path, out MqttValuePath valuePath))
            throw new FormatException($"'{path}' is not a value path.");

        return new MqttTagAddress(subject,
            valuePath, string.IsNullOrWhiteSpace(command) ? null : command,
            string.IsNullOrWhiteSpace(payload) ? null : payload);
    }

    /// <summary>
    /// The one tag fault the MQTT parts contribute to, in the order a reader meets
    /// them — the address before the value path before the command before the payload.
    /// A Sparkplug address is the metric's name and is required;
    /// <see cref="MqttTagFault.MetricRequired"/> names it where
    /// <see cref="MqttTagFault.TopicRequired"/> would say "topic".
    /// </summary>
    public static MqttTagFault Check(
        MqttDeviceMode mode, string? address, string? valuePath, string? commandTopic,
        string? payloadTemplate, TagAccessType access)
    {
        string subject = address?.Trim() ?? string.Empty;
        if (mode == MqttDeviceMode.SparkplugB)
            return subject.Length == 0 ? MqttTagFault.MetricRequired : MqttTagFault.None;
        if (subject.Length == 0) return MqttTagFault.TopicRequired;
        if (!MqttTopic.IsWellFormed(subject)) return MqttTagFault.TopicInvalid;
        if (MqttTopic.HasWildcard(subject)) return MqttTagFault.TopicHasWildcard;
        if (!MqttValuePath.IsValid(valuePath)) return MqttTagFault.ValuePathMalformed;

        string command = commandTopic?.Trim() ?? string.Empty;
        if (command.Length > 0)
        {
            if (!MqttTopic.IsWellFormed(command)) return MqttTagFault.CommandTopicInvalid;
            if (MqttTopic.HasWildcard(command)) return MqttTagFault.CommandTopicHasWildcard;
        }
        else if (access != TagAccessType.ReadOnly)
            return MqttTagFault.CommandTopicRequired;

        return MqttWritePayload.Check(payloadTemplate);
    }

    /// <summary>As <see cref="Check(MqttDeviceMode,string?,string?,string?,string?,TagAccessType)"/>, naming the tag's fields.</summary>
    public static MqttTagFault Check(MqttDeviceMode mode, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        return Check(mode, tag.Address, tag.MqttValuePath, tag.MqttCommandTopic, tag.MqttPayloadTemplate, tag.AccessType);
    }

    /// <summary>
    /// One part percent-escaped: the record delimiters, '%', '#', '+', spaces and control
    /// characters, so the part reads back as written.
    /// </summary>
    private static string Escape(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (char ch in value)
        {
            // '=' and '&' are escaped to protect the record structure, '%' so unescaping is exact,
            // and '#' and '+' because they are wildcards in MQTT; for example "a b" becomes
            // "a%20b".
            if (ch is '#' or '%' or '&' or '+' or '=' or '?' || ch <= ' ' || ch == 127)
                builder.Append('%').Append(((int)ch).ToString("X2", CultureInfo.InvariantCulture));
            else builder.Append(ch);
        }
        return builder.ToString();
    }

}
