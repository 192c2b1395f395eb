namespace Lab.Desktop.Application.Shell;

/// <summary>
/// How the shell names the Remote Access screen on the address line.
/// </summary>
/// <remarks>
/// The screen was once reached as a panel of the Connector page, selected with a server
/// query; that old address is still recognised so it keeps opening the screen.
/// </remarks>
public static class RemoteAccessNavigation
{
    /// <summary>
    /// This is also the route of the RemoteAccess tour stop.
    /// </summary>
    public const string Route = "/remote-access";

    /// <summary>The server query value the panel used to be chosen with on Connector.</summary>
    public const string LegacyServerValue = "remote-access";

    /// <summary>
    /// The comparison ignores case, and a null query is simply not a match.
    /// </summary>
    public static bool IsLegacyConnectorAddress(string serverQuery) =>
        string.Equals(serverQuery, LegacyServerValue, StringComparison.OrdinalIgnoreCase);
}
