/*
 * Turns a DashboardRefusal into localized text using the resource key "Refusal_" plus the reason,
 * formatted with the refusal's arguments. Component-kind arguments are first replaced by their own
 * localized names. Of pulls the refusal out of an exception.
 */
using System;
using System.Linq;
using Lab.Desktop.Application.Services.Dashboard;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard;

public static class DashboardRefusalText
{
    public static string For(DashboardRefusal refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);

        // For example, a kind with Key "Gauge" becomes the value of "Kind_Gauge", or stays "Gauge"
        // when that resource is missing. All other arguments pass through unchanged.
        var arguments = refusal.Arguments.Select(argument => argument is DashboardComponentKind kind
            ? TranslatedKind(kind, text)
            : argument).ToArray();

        return text[$"Refusal_{refusal.Reason}", arguments];
    }

    public static string? Of(Exception exception, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The exception itself is checked first, then its innermost base exception. The result is
        // null when neither is a DashboardConfigurationException.
        var authored = exception as DashboardConfigurationException
                       ?? exception.GetBaseException() as DashboardConfigurationException;
        return authored is null ? null : For(authored.Refusal, text);
    }

    private static object TranslatedKind(DashboardComponentKind kind, IStringLocalizer text)
    {
        var translated = text[$"Kind_{kind.Key}"];
        return translated.ResourceNotFound ? kind.Key : translated.Value;
    }
}
