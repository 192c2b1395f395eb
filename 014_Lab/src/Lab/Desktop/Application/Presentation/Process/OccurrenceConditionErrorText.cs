using Lab.Desktop.Application.Services.Process;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Authoring-time occurrence condition diagnostics, rendered in the operator's tongue.</summary>
public static class OccurrenceConditionErrorText
{
    /// <summary>Resource key `Condition_{reason}` with the typed <c>{0}</c>. A missing translation
    /// degrades to the key, never to a crash.</summary>
    public static string For(OccurrenceConditionError error, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(text);
        // A null detail is passed as an empty string so the {0} slot formats to nothing instead of
        // leaking null.
        return text[KeyOf(error.Reason), error.Detail ?? string.Empty];
    }

    /// <summary>
    /// Explicit keys keep resource names fixed even if enum members are renamed; the fallback keeps
    /// unlisted values readable.
    /// </summary>
    internal static string KeyOf(OccurrenceConditionErrorReason reason) => reason switch
    {
        OccurrenceConditionErrorReason.Required                => "Condition_Required",
        OccurrenceConditionErrorReason.SyntaxError             => "Condition_SyntaxError",
        OccurrenceConditionErrorReason.NotSingleExpression     => "Condition_NotSingleExpression",
        OccurrenceConditionErrorReason.ComputedChannelReference => "Condition_ComputedChannelReference",
        OccurrenceConditionErrorReason.ChannelPropertyMissing  => "Condition_ChannelPropertyMissing",
        OccurrenceConditionErrorReason.ChannelsNamespaceMisused=> "Condition_ChannelsNamespaceMisused",
        OccurrenceConditionErrorReason.DynamicGlobalScope      => "Condition_DynamicGlobalScope",
        OccurrenceConditionErrorReason.ChannelIdentifierRepeated => "Condition_ChannelIdentifierRepeated",
        OccurrenceConditionErrorReason.UnknownChannel          => "Condition_UnknownChannel",
        OccurrenceConditionErrorReason.NotPrepared             => "Condition_NotPrepared",
        OccurrenceConditionErrorReason.NotBoolean              => "Condition_NotBoolean",
        OccurrenceConditionErrorReason.EvaluationFailed        => "Condition_EvaluationFailed",
        // The enum can still hold a value not listed here: name it instead of throwing.
        _                                                      => $"Condition_{reason}",
    };
}
