/*
 * Builds the user-facing message for an occurrence condition error by choosing a fixed template
 * for the reason and filling its single placeholder with the optional detail text. The record
 * carries only the reason and detail, so equal pairs compare equal.
 */
using System.Globalization;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>An error in an occurrence condition expression.</summary>
public sealed record OccurrenceConditionError(OccurrenceConditionErrorReason Reason,
  string? Detail = null)
{
    /// <summary>Human-readable message.</summary>
    public override string ToString()
    {
        // Templates without a {0} placeholder ignore Detail entirely; a reason value not listed
        // here falls back to its enum name, which contains no placeholder.
        string template = Reason switch
        {
            OccurrenceConditionErrorReason.Required => "A condition expression is required.",
            OccurrenceConditionErrorReason.SyntaxError => "Syntax error: {0}",
            OccurrenceConditionErrorReason.NotSingleExpression => "A condition must be a single JavaScript expression returning a Boolean.",
            OccurrenceConditionErrorReason.ComputedChannelReference => "Channel references must use dot notation, for example Channels.Temperature.",
            OccurrenceConditionErrorReason.ChannelPropertyMissing => "A channel property is required after 'Channels.'.",
            OccurrenceConditionErrorReason.ChannelsNamespaceMisused => "Use the Channels namespace only as Channels.<channel-name>.",
            OccurrenceConditionErrorReason.DynamicGlobalScope => "Occurrence conditions cannot access dynamic global scope; use direct Channels.<channel-name> references.",
            OccurrenceConditionErrorReason.ChannelIdentifierRepeated => "More than one channel maps to '{0}'.",
            OccurrenceConditionErrorReason.UnknownChannel => "Channel reference 'Channels.{0}' does not exist in this model.",
            OccurrenceConditionErrorReason.NotPrepared => "The condition could not be prepared.",
            OccurrenceConditionErrorReason.NotBoolean => "The condition must return a Boolean, but returned {0}.",
            OccurrenceConditionErrorReason.EvaluationFailed => "Evaluation error: {0}",
            _ => Reason.ToString()
        };
        // A null Detail becomes empty, so SyntaxError without detail yields "Syntax error: " with
        // a trailing space. For example, UnknownChannel with Detail "Temperature" gives "Channel
        // reference 'Channels.Temperature' does not exist in this model." Braces inside Detail are
        // not parsed, because only the template is treated as a format string.
        return string.Format(CultureInfo.InvariantCulture, template, Detail ?? string.Empty);
    }
}
