/*
 * Turns tag snapshots, logic variable snapshots and alarms into MQTT publish messages whose
 * payload is UTF-8 JSON and whose change key holds the content without the timestamp. Tag and
 * variable messages share one shape (value, quality, timestamp) built by the two Serialize
 * overloads, while alarms get their own object. Values go through SerializeToJson and WriteValue,
 * which map CLR types to JSON. ExtractValueText reads the serialized value back out of a key, so a
 * caller can keep it and pass it as heldValue to a later FromTagSnapshot call.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

using ValueConversion = Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion;

namespace App.Mqtt;

internal static class MessageBuilder
{
    public const string GoodQuality = "good";
    public const string BadQuality = "bad";
    public const string UncertainQuality = "uncertain";

    // The quality is derived from the substitution class plus `WentSilent` / `Communicating`.
    public static string DeriveQuality(TagSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Substitution outranks everything else: a substituted snapshot is uncertain even while
        // communicating. Without substitution, WentSilent is checked before Communicating, so a
        // silent snapshot with Communicating still true is uncertain, not good.
        return snapshot.Substitution is not ValueSubstitution.None
            ? UncertainQuality
            : snapshot.WentSilent ? UncertainQuality : snapshot.Communicating ? GoodQuality : BadQuality;
    }

    // `heldValue` is the caller's remembered, already serialized value; it is used when an
    // uncertain snapshot carries no value of its own.
    public static MqttPublishMessage FromTagSnapshot(TagSnapshot snapshot, DateTimeOffset fallbackTimestamp, string? heldValue = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var quality = DeriveQuality(snapshot);
        // Source time wins, then application time, then the caller's fallback.
        var timestamp = snapshot.SourceTimestamp ?? snapshot.ApplicationTimestamp ?? fallbackTimestamp;
        if (quality == BadQuality)
        {
            // A bad snapshot always publishes a JSON null value, even if it still carries one.
            return Serialize(value: null, BadQuality, timestamp);
        }

        // heldValue is a string, so this picks the string overload and inserts the text raw; the
        // object overload would quote it as a JSON string.
        return quality == UncertainQuality && snapshot.Value is null && !string.IsNullOrEmpty(heldValue)
            ? Serialize(heldValue, UncertainQuality, timestamp)
            : Serialize(snapshot.Value, quality, timestamp);
    }

    // Reads the serialized value back out of the change key ("quality|value");
    // a key without a separator yields null.
    public static string? ExtractValueText(MqttPublishMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var changeKey = message.ChangeKey;
        // The first separator is used because the quality constants contain no '|', so the value
        // part may. For example, "good|\"a|b\"" gives "\"a|b\"", and a bad message's key
        // "bad|null" gives the text "null", not a null result.
        var separator = changeKey.IndexOf('|', StringComparison.Ordinal);

        return separator < 0 ? null : changeKey[(separator + 1)..];
    }

    public static MqttPublishMessage BadMessage(DateTimeOffset applicationTimestamp) =>
        Serialize(value: null, "bad", applicationTimestamp);

    public static MqttPublishMessage FromVariableSnapshot(VariableSnapshot snapshot, DateTimeOffset referenceTime)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A good flag with a null value still ends up as bad, since quality follows the value
        // rather than the flag.
        var value = snapshot.Good ? snapshot.Value : null;
        return Serialize(value, value is null ? "bad" : "good", snapshot.ApplicationTimestamp ?? referenceTime);
    }

    // The change key leaves the timestamp out, so re-serving an unchanged alarm yields the same key.
    public static MqttPublishMessage FromAlarm(AlarmDefinition alarm, DateTimeOffset referenceTime)
    {
        ArgumentNullException.ThrowIfNull(alarm);

        var isActive = alarm.IsActive;
        var acked = alarm.IsAcked;
        var state = (int)alarm.CurrentState;
        var priority = alarm.Priority.ToString();
        var message = alarm.Message ?? string.Empty;
        var timestamp = alarm.LastTransitionAt() ?? referenceTime;

        var payload = new ArrayBufferWriter<byte>(128);

        using (var writer = new Utf8JsonWriter(payload, s_utf8NoEscape))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("active", isActive);
            writer.WriteBoolean("acked", acked);
            writer.WriteNumber("state", state);
            writer.WriteString("priority", priority);
            writer.WriteString("message", message);
            writer.WriteString("timestamp", FormatTimestamp(timestamp));
            writer.WriteEndObject();
        }

        // Booleans come out as "True"/"False" here; any change in these fields changes the key.
        var key = FormattableString.Invariant($"{isActive}|{acked}|{state}|{priority}|{message}");
        return new MqttPublishMessage(payload.WrittenSpan.ToArray(), key);
    }

    // UTC, millisecond resolution, culture-invariant.
    public static string FormatTimestamp(DateTimeOffset timestamp) =>
        timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static MqttPublishMessage Serialize(object? value, string quality, DateTimeOffset timestamp)
    {
        return Serialize(SerializeToJson(value), quality, timestamp);
    }

    /// <summary>
    /// serializedValue must already be valid JSON text and is inserted unescaped, as is quality, so
    /// only the quality constants belong here.
    /// </summary>
    private static MqttPublishMessage Serialize(string? serializedValue, string quality, DateTimeOffset timestamp)
    {
        var payload = FormattableString.Invariant($"{{\"value\":{serializedValue},\"quality\":\"{quality}\",\"timestamp\":\"{FormatTimestamp(timestamp)}\"}}");

        // The key is quality plus value, so a quality change alone, such as good to uncertain with
        // the same value, still produces a new key.
        return new MqttPublishMessage(Encoding.UTF8.GetBytes(payload), quality + "|" + serializedValue);
    }

    /// <summary>
    /// A null value yields the text "null", not a null string.
    /// </summary>
    public static string SerializeToJson(object? value)
    {
        var buffer = new ArrayBufferWriter<byte>(32);

        // The writer is disposed before the buffer is read, which flushes its output; reading
        // inside the using block could return an empty or partial result.
        using (var writer = new Utf8JsonWriter(buffer, s_utf8NoEscape))
        {
            WriteValue(writer, value);
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static readonly JsonWriterOptions s_utf8NoEscape = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                return;
            case bool boolValue:
                writer.WriteBooleanValue(boolValue);
                return;
            case sbyte sbyteValue:
                writer.WriteNumberValue(sbyteValue);
                return;
            case byte byteValue:
                writer.WriteNumberValue(byteValue);
                return;
            case short shortValue:
                writer.WriteNumberValue(shortValue);
                return;
            case ushort ushortValue:
                writer.WriteNumberValue(ushortValue);
                return;
            case int intValue:
                writer.WriteNumberValue(intValue);
                return;
            case uint uintValue:
                writer.WriteNumberValue(uintValue);
                return;
            case long longValue:
                writer.WriteNumberValue(longValue);
                return;
            case ulong ulongValue:
                writer.WriteNumberValue(ulongValue);
                return;
            case float floatValue:
                // JSON has no NaN or Infinity, and Utf8JsonWriter rejects them, so non-finite
                // values become null.
                if (float.IsFinite(floatValue))
                {
                    writer.WriteNumberValue(floatValue);
                    return;
                }
                writer.WriteNullValue();
                return;
            case double doubleValue:
                if (double.IsFinite(doubleValue))
                {
                    writer.WriteNumberValue(doubleValue);
                    return;
                }
                writer.WriteNullValue();
                return;
            case decimal decimalValue:
                writer.WriteNumberValue(decimalValue);
                return;
            case DateTimeOffset dateOffsetValue:
                writer.WriteStringValue(FormatTimestamp(dateOffsetValue));
                return;
            // A local DateTime is shifted by the machine's offset before FormatTimestamp converts
            // it to UTC.
            case DateTime dateTimeValue:
                // An unspecified kind is taken as UTC.
                writer.WriteStringValue(FormatTimestamp(
                    dateTimeValue.Kind == DateTimeKind.Unspecified
                        ? new DateTimeOffset(DateTime.SpecifyKind(dateTimeValue, DateTimeKind.Utc))
                        : new DateTimeOffset(dateTimeValue)));
                return;
            default:
                // Strings are tested before the fallback conversion so they are written as JSON
                // strings unchanged.
                if (value is string stringValue)
                {
                    writer.WriteStringValue(stringValue);
                    return;
                }

                // Any other type is written as its ValueConversion text, or as null when that
                // gives no text.
                var text = ValueConversion.ToText(value);
                if (text is not null)
                {
                    writer.WriteStringValue(text);
                    return;
                }

                writer.WriteNullValue();
                return;
        }
    }
} // MessageBuilder
