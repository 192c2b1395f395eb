namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Why a host wanted in a device's host box cannot be kept, or <c>None</c> when it can.</summary>
public enum DeviceHostRefusal
{
    /// <summary>
    /// None is the default, so an unset refusal lets the host be kept.
    /// </summary>
    None,
    ForeignScheme,
    PathNotKept,
    PortNotKept,
    /// <summary>
    /// An IPv6 address written without brackets, which a port suffix could not be told apart from.
    /// </summary>
    UnbracketedIpv6,
    NotAName
}
