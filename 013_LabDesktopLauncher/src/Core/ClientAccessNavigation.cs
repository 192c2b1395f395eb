using Lab.Desktop.Application.Notifications;

namespace Lab.Desktop.Launcher.Core;

/// <summary>Route to the OPC UA server's client access, opened on the client whose certificate asks for trust.</summary>
internal static class ClientAccessNavigation
{
    /// <summary>Connectors' query parameter naming the client to review.</summary>
    public const string ClientParameter = "client";

    /// <summary>The server's page, with the client's fingerprint when one is named (trimmed and escaped).</summary>
    public static string Route(string? fingerprint) =>
        string.IsNullOrWhiteSpace(fingerprint)
            ? OpcUaServerStartNotice.ServerRoute
            : $"{OpcUaServerStartNotice.ServerRoute}&{ClientParameter}={Uri.EscapeDataString(fingerprint.Trim())}";
}
