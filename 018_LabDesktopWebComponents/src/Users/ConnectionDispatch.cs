using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     Refusals of a write, read from the mutation boundary's block reason or the gate's device
///     refusal, reported to the operator or thrown.
/// </summary>
public static class ConnectionDispatch
{
    /// <summary>Reports why the connection refuses a write and returns true, or returns false when it
    ///     does not.</summary>
    public static bool RefusesWrite(this IStationMutationBoundary connection, IActionFeed feed)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(feed);
        // A null reason means the write is allowed and nothing is reported.
        if (connection.MutationBlockReason is not { } why)
        {
            return false;
        }

        // Reported as an error, so the refusal stays in view for the longer error lifetime.
        feed.Report(why, isError: true);
        return true;
    }

    /// <summary>Throws with the connection's block reason when it refuses a write.</summary>
    public static void ThrowIfWriteRefused(this IStationMutationBoundary connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Throws with the same reason RefusesWrite would report, so both paths speak identically.
        if (connection.MutationBlockReason is { } why)
        {
            throw new StationReadOnlyException(why);
        }
    }

    /// <summary>Reports THIS device's own refusal when the device forbids applying and returns true;
    ///     returns false when it does not.</summary>
    public static bool RefusesOnDevice(this WebCommandGate gate, IActionFeed feed)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(feed);
        // Reads only the gate's device refusal, not the station boundary, so it reports this
        // device's own phrase.
        if (gate.DeviceRefusal is not { } why)
        {
            return false;
        }

        feed.Report(why, isError: true);
        return true;
    }
}
