using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>One serial line's live health, as the Devices view renders it.</summary>
/// <param name="Id">The serial line's identity.</param>
/// <param name="Health">Whether the line carries its devices.</param>
/// <param name="State">Why, when it does not.</param>
/// <param name="Diagnostic">The driver's diagnostic for a failed port; null otherwise.</param>
public sealed record SerialLineHealth(Guid Id, ConnectionHealth Health, SerialLineState State, string? Diagnostic);

/// <summary>A communication service that can say whether a device is reachable and when it was last seen.</summary>
public interface IDeviceHealth
{
    bool IsReachable(Device device);

    DateTimeOffset? GetLastSeen(Device device);
}

/// <summary>A communication service that can say whether a device's link is up, apart from whether it delivers values.</summary>
public interface ILinkStateReader
{
    bool? GetLinkState(Device device);
}
