using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Station Protocol's own node under the in-tree "Servers" folder: whether the station is
/// switched on and listening, and whether its port is already taken.
/// </summary>
public sealed class StationBrokerNode
{
    private readonly StationBrokerWorkspace _workspace;

    /// <summary>
    /// Internal so the only node is the one the workspace builds for itself.
    /// </summary>
    internal StationBrokerNode(StationBrokerWorkspace workspace)
    {
        _workspace = workspace;
    }

    public string Glyph => NodeGlyphs.StationBroker;

    public static string Name(IStringLocalizer text) => StationBrokerText.Name(text);

    public StationBrokerStatus Status => _workspace.Status;

    public int Port => _workspace.Port;

    public bool Enabled => _workspace.Enabled;

    /// <summary>A taken port or a failure reads as offline, a switched-off station as disabled.</summary>
    public ConnectionHealth Health => Status switch
    {
        StationBrokerStatus.Listening => ConnectionHealth.Online,
        StationBrokerStatus.PortInUse or StationBrokerStatus.Failed => ConnectionHealth.Offline,
        StationBrokerStatus.Off => ConnectionHealth.Disabled,
        _ => ConnectionHealth.Unknown,
    };

    public ConnectorTreeFilter Filter => FilterOf(Status);

    /// <summary>
    /// Static so a status can be filtered without a node; RuntimeStopped counts as Ok here, not as
    /// an issue.
    /// </summary>
    public static ConnectorTreeFilter FilterOf(StationBrokerStatus status) => status switch
    {
        StationBrokerStatus.Off => ConnectorTreeFilter.Off,
        StationBrokerStatus.PortInUse or StationBrokerStatus.Failed => ConnectorTreeFilter.Issues,
        _ => ConnectorTreeFilter.Ok,
    };

    public string StatusText(IStringLocalizer text) =>
        StationBrokerText.Status(Status, Port, text);

    public string Summary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The client count is shown only while listening, since otherwise no clients can be
        // connected.
        return Status is StationBrokerStatus.Listening
            ? text["Node_StateAndClients", StatusText(text),
                   StationBrokerText.Clients(_workspace.Clients.Count, text)]
            : StatusText(text);
    }
}
