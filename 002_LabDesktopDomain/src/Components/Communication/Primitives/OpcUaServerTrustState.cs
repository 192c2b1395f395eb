namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What a user certificate on the server's list has been decided.</summary>
public enum OpcUaServerTrustState
{
    /// <summary>
    /// Pending is the default, so an undecided certificate is neither trusted nor blocked.
    /// </summary>
    Pending,
    Trusted,
    Blocked
}
