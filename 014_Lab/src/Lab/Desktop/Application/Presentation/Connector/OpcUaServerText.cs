using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The built-in server's vocabulary in the interface's language — its name, its status words,
/// its saved refusals, and its client count.
/// </summary>
public static class OpcUaServerText
{
    /// <summary>The node's own name — the application's, fixed, shown as the tree's head.</summary>
    public static string Name(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return (string)text["Node_Name"];
    }

    /// <summary>
    /// The server's status as the interface words it — the port folded into the listening
    /// text.
    /// </summary>
    public static string Status(OpcUaServerStatus status, int port, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // RuntimeStopped gets its own words; any status not listed reads as Off.
        return (string)(status switch
        {
            OpcUaServerStatus.Listening => text["Status_Listening", port],
            OpcUaServerStatus.Starting => text["Status_Starting"],
            OpcUaServerStatus.Failed => text["Status_Failed"],
            OpcUaServerStatus.RuntimeStopped => text["Status_RuntimeStopped"],
            _ => text["Status_Off"],
        });
    }

    /// <summary>The connected-client count as its pluralised words.</summary>
    public static string Clients(int count, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A count of zero or one has its own word; any other count, negative included, goes
        // through Clients_Many with the number.
        return (string)(count switch
        {
            0 => text["Clients_None"],
            1 => text["Clients_One"],
            _ => text["Clients_Many", count],
        });
    }

    /// <summary>
    /// Turns a saved refusal into interface words, keyed by the reason the definition returned.
    /// </summary>
    public static string Refusal(OpcUaServedRefusal refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);

        // No switch to forget when a reason is added: the word is named after the reason.
        var arguments = refusal.Arguments.ToArray();
        // The resource key is built from the reason, so each new reason needs a matching Refusal_
        // entry in the resources.
        return (string)text[$"Refusal_{refusal.Reason}", arguments];
    }

    /// <summary>
    /// The interface words an exception from the project surface is best shown as, or
    /// <c>null</c> when there is nothing more useful to say.
    /// </summary>
    public static string? Of(Exception exception, IStringLocalizer text)
    {
        // text is not checked here; it is checked only when a refusal is found.
        ArgumentNullException.ThrowIfNull(exception);

        // Directly or as the base exception.
        if ((exception as OpcUaServedRefusalException
             ?? exception.GetBaseException() as OpcUaServedRefusalException) is { } refused)
            return Refusal(refused.Refusal, text);

        // Any exception that is not a refusal, directly or as its base exception, returns null.
        return null;
    }
}
