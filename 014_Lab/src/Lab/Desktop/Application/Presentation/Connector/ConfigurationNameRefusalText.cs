using Lab.Desktop.Domain.Features.Configuration;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The wording of a configuration name refusal in the operator's vocabulary: the entry named after the refusal's
/// reason, filled with its subject and facts, or the domain's own sentence when the vocabulary has no entry for it.
/// Any other exception reads as its own message.
/// </summary>
public static class ConfigurationNameRefusalText
{
    public static string Of(Exception exception, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(vocabulary);
        if ((exception as ConfigurationNameException ?? exception.GetBaseException() as ConfigurationNameException) is not { } named)
        {
            return exception.Message;
        }
        var refusal = named.Refusal;
        var text = vocabulary[$"NameRefusal_{refusal.Reason}", [refusal.Subject, .. refusal.Arguments]];
        return text.ResourceNotFound ? refusal.ToString() : text.Value;
    }
}
