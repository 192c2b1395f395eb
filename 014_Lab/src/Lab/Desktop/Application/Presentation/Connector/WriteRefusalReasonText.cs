using Lab.Desktop.Domain.Components.Communication.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>A device's coded write refusal, worded in the interface's language.</summary>
internal static class WriteRefusalReasonText
{
    /// <summary>
    /// The refusal's sentence under <c>WriteRefusal_{Reason}</c>, filled with its arguments; empty
    /// when the texts hold no sentence for the reason, so the caller shows its general text.
    /// </summary>
    public static string For(WriteRefusal refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);
        LocalizedString sentence = text[$"WriteRefusal_{refusal.Reason}", [.. refusal.Arguments]];
        return sentence.ResourceNotFound ? string.Empty : sentence.Value;
    }
}
