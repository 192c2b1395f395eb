using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The in-tree "Servers" folder grouping the three per-protocol server nodes. It gives the
/// servers a shared parent instead of scattering them as peers of the connector list.
/// </summary>
public sealed class ServersFolderNode
{
    public ServersFolderNode(
        OpcUaServerNode opcUa,
        ModbusServerNode modbus,
        StationBrokerNode stationBroker)
    {
        ArgumentNullException.ThrowIfNull(opcUa);
        ArgumentNullException.ThrowIfNull(modbus);
        ArgumentNullException.ThrowIfNull(stationBroker);
        OpcUaServer = opcUa;
        ModbusServer = modbus;
        StationBroker = stationBroker;
        // The order here is the order the three servers are listed under the folder.
        Servers = [opcUa, modbus, stationBroker];
    }

    /// <summary>
    /// Static so the folder can be named before any node is built.
    /// </summary>
    public static string Name(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Tree_Servers"];
    }

    public string Glyph => NodeGlyphs.ServerRoot;

    public OpcUaServerNode OpcUaServer { get; }

    public ModbusServerNode ModbusServer { get; }

    public StationBrokerNode StationBroker { get; }

    public IReadOnlyList<object> Servers { get; }
}
