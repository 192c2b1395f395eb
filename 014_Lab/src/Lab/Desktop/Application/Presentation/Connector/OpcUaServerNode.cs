using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The built-in engine as the browser's navigation tree sees it — one fixed node rooted
/// under the connector list: a name, the glyph, and the status LED; the status line and
/// the client count read the engine directly.
/// </summary>
public sealed class OpcUaServerNode
{
    private readonly OpcUaServerWorkspace _workspace;

    internal OpcUaServerNode(OpcUaServerWorkspace workspace) => _workspace = workspace;

    /// <summary>The glyph the engine's node shows.</summary>
    public string Glyph => NodeGlyphs.OpcUaServer;

    /// <summary>The node's name — the application's own, fixed.</summary>
    public static string Name(IStringLocalizer text) => OpcUaServerText.Name(text);

    /// <summary>The engine's current status.</summary>
    public OpcUaServerStatus Status => _workspace.Status;

    /// <summary>The TCP port the engine listens on.</summary>
    public int Port => _workspace.Port;

    /// <summary>Whether the engine starts with the application.</summary>
    public bool Enabled => _workspace.Enabled;

    /// <summary>The engine's status as one of the LED colours.</summary>
    public ConnectionHealth Health => Status switch
    {
        OpcUaServerStatus.Listening => ConnectionHealth.Online,
        OpcUaServerStatus.Starting => ConnectionHealth.Partial,
        OpcUaServerStatus.Failed => ConnectionHealth.Offline,
        OpcUaServerStatus.Off => ConnectionHealth.Disabled,
        _ => ConnectionHealth.Unknown,
    };

    /// <summary>The node's place in the tree's non-OK groups — Issues when the engine failed.</summary>
    public ConnectorTreeFilter Filter => FilterOf(Status);

    /// <summary>The group a status belongs to.</summary>
    public static ConnectorTreeFilter FilterOf(OpcUaServerStatus status) => status switch
    {
        OpcUaServerStatus.Off => ConnectorTreeFilter.Off,
        OpcUaServerStatus.Failed => ConnectorTreeFilter.Issues,
        _ => ConnectorTreeFilter.Ok
    };

    /// <summary>The status line beside the name — <see cref="OpcUaServerText.Status(OpcUaServerStatus, int, IStringLocalizer)"/>.</summary>
    public string StatusText(IStringLocalizer text) => OpcUaServerText.Status(Status, Port, text);

    /// <summary>
    /// The one line a node row carries: the status alone while the engine is not listening,
    /// and the status with the client count once it is, through <c>Node_StateAndClients</c>.
    /// </summary>
    public string Summary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The client count is shown only while listening; any other status shows the status line
        // alone.
        return Status != OpcUaServerStatus.Listening
            ? StatusText(text)
            : (string)text["Node_StateAndClients", StatusText(text), OpcUaServerText.Clients(_workspace.SessionCount, text)];
    }
}
