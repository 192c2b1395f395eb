/*
 * Holds a refusal of one row of an MQTT publication list as a reason plus ordered values, and
 * builds English text only when ToString is called. ToString copies the values into an object
 * array, looks up the template for the reason and formats it with string.Format under the
 * invariant culture. None of the templates here carries a placeholder, so the text depends only on
 * Reason, whatever values For received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// Why a list of MQTT publications refuses a row, decided without drawing a word.
/// </summary>
/// <param name="Reason">The reason.</param>
/// <param name="Arguments">The values the message is filled with, in order.</param>
public sealed record MqttPublishRefusal(
    MqttPublishRefusalReason Reason,
    IReadOnlyList<object?> Arguments)
{
    /// <summary>A refusal over the given values, front to back.</summary>
    public static MqttPublishRefusal For(
        MqttPublishRefusalReason reason,
        params object?[] arguments) => new(reason, arguments);

    /// <inheritdoc />
    public override string ToString()
    {
        // The copy gives string.Format the object array it takes. Because the templates have no
        // placeholders, the values are carried along without reaching the text.
        var values = Arguments.Select(argument => argument as object).ToArray();

        // Formatting still parses the template, so a literal brace added to a sentence would need
        // doubling as {{ or }} to avoid a FormatException.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            Sentence(Reason), values);
    }

    /// <summary>
    /// An unlisted reason throws ArgumentOutOfRangeException, which surfaces from ToString. For
    /// example, TopicWildcard yields the same sentence about + and # whatever arguments were given.
    /// </summary>
    private static string Sentence(MqttPublishRefusalReason reason) => reason switch
    {
        MqttPublishRefusalReason.BrokerMissing =>
            "This MQTT broker no longer exists. Reload and retry.",

        MqttPublishRefusalReason.DuplicateSource =>
            "This source is already published to this broker: edit the row that publishes it.",

        MqttPublishRefusalReason.DuplicateTopic =>
            "Another row of this broker already publishes on this topic: "
            + "give this row a topic of its own.",

        MqttPublishRefusalReason.TopicRequired =>
            "A row that publishes a source needs the topic it publishes on.",

        MqttPublishRefusalReason.TopicWildcard =>
            "Nothing can be published on a filter: the topic cannot hold + or #.",

        MqttPublishRefusalReason.TopicReserved =>
            "A topic that starts with $ belongs to the broker: write another.",

        MqttPublishRefusalReason.TopicMalformed =>
            "This topic cannot travel: it holds a character no topic may hold, "
            + "or it is too long.",

        MqttPublishRefusalReason.RowGone =>
            "This row of the list no longer exists. Reload and retry.",

        MqttPublishRefusalReason.SourceRequiredForWrites =>
            "A row that takes writes needs the tag or the variable they go to.",

        MqttPublishRefusalReason.SourceNotWritable =>
            "The source cannot be written: pick a tag with write access or a memory "
            + "variable, or keep the row read only.",

        MqttPublishRefusalReason.TopicIsWriteTopic =>
            "This topic and another row's topic on this broker differ only by /set, where a row "
            + "takes writes: give this row another topic.",

        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
    };
}
