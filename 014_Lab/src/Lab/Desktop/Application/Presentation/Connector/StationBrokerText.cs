using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>The station broker's wording.</summary>
public static class StationBrokerText
{
    public static string Name(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Node_Name"];
    }

    public static string Status(StationBrokerStatus status, int port, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only the three statuses tied to a socket carry the port; any status not named reads as
        // off.
        return status switch
        {
            StationBrokerStatus.Listening => text["Status_Listening", port],
            StationBrokerStatus.PortInUse => text["Status_PortInUse", port],
            StationBrokerStatus.Failed => text["Status_Failed", port],
            StationBrokerStatus.RuntimeStopped => text["Status_RuntimeStopped"],
            _ => text["Status_Off"],
        };
    }

    public static string Clients(int count, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Separate texts for zero and one let each language word them itself; only the many form
        // takes the count.
        return count switch
        {
            0 => text["Clients_None"],
            1 => text["Clients_One"],
            _ => text["Clients_Many", count],
        };
    }

    /// <summary>
    /// The words for why a change was refused, looked up by the refusal's reason and filled with
    /// its arguments.
    /// </summary>
    public static string Refusal(StationBrokerRefusal refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);
        // The arguments fill the placeholders of the text looked up by the reason, so each
        // reason's text must expect that many.
        var arguments = refusal.Arguments.ToArray();
        return text[$"Refusal_{refusal.Reason}", arguments];
    }

    /// <summary>
    /// The refusal's words when the exception, or its base exception, is a
    /// <see cref="StationBrokerRefusalException"/>; otherwise null.
    /// </summary>
    public static string? Of(Exception exception, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Checked directly and then as the base exception, so a refusal wrapped by async plumbing
        // is still worded.
        var refused = exception as StationBrokerRefusalException
                      ?? exception.GetBaseException() as StationBrokerRefusalException;
        return refused is null ? null : Refusal(refused.Refusal, text);
    }
}
