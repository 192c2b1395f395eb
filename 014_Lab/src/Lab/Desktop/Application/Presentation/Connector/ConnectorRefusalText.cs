using System.Globalization;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// A connector refusal in the user's language: the text resource <c>Refusal_&lt;Reason&gt;</c>
/// formatted with the refusal's values, or the refusal's own English sentence where the
/// resources hold none.
/// </summary>
public static class ConnectorRefusalText
{
    public static string For(ConnectorRefusal refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);
        var arguments = (refusal.Arguments ?? []).ToArray();
        var localized = text["Refusal_" + refusal.Reason.ToString(), arguments];
        return localized.ResourceNotFound ? refusal.ToString() : localized.Value;
    }

    /// <summary>
    /// The sentence for a failure: a refusal's text when the failure carries one, otherwise the
    /// failure's own message.
    /// </summary>
    public static string Of(Exception failure, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure switch
        {
            IConnectorRefusal carrier => For(carrier.Refusal, text),
            ConnectorInputRefusalException input => For(input.Refusal, text),
            _ => failure.Message,
        };
    }
}
