using System;
using System.Linq;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector
{
    /// <summary>
    /// The tree's Modbus server node. Its text comes through <see cref="ModbusServerText"/>.
    /// </summary>
    public sealed class ModbusServerNode
    {
        /// <summary>
        /// The node holds no state of its own; every value is read from the workspace on each
        /// access.
        /// </summary>
        internal ModbusServerNode(ModbusServerWorkspace workspace) { _workspace = workspace; }

        private readonly ModbusServerWorkspace _workspace;

        public string Glyph => NodeGlyphs.ModbusServer;

        /// <summary>The tree's word for this kind.</summary>
        public static string Name(IStringLocalizer text) => ModbusServerText.Name(text);

        /// <summary>
        /// Status, port and enabled state are read live, so the health and filter follow the
        /// workspace without a refresh.
        /// </summary>
        public ModbusServerStatus Status => _workspace.Status;
        public int Port => _workspace.Port;
        public bool Enabled => _workspace.Enabled;

        /// <summary>
        /// What the tree draws, keyed on the server's status.
        /// </summary>
        public ConnectionHealth Health => Status switch
        {
            ModbusServerStatus.Listening => ConnectionHealth.Online,
            ModbusServerStatus.Failed or ModbusServerStatus.PortInUse => ConnectionHealth.Offline,
            ModbusServerStatus.Off => ConnectionHealth.Disabled,
            _ => ConnectionHealth.Unknown,
        };

        /// <summary>Ok / Issues / Off based on the server's status.</summary>
        public ConnectorTreeFilter Filter => FilterOf(Status);

        /// <summary>Static so a caller without a node asks the same derivation.</summary>
        public static ConnectorTreeFilter FilterOf(ModbusServerStatus status) => status switch
        {
            ModbusServerStatus.Off => ConnectorTreeFilter.Off,
            ModbusServerStatus.Failed or ModbusServerStatus.PortInUse => ConnectorTreeFilter.Issues,
            _ => ConnectorTreeFilter.Ok,
        };

        public string StatusText(IStringLocalizer text) => ModbusServerText.Status(Status, Port, text);

        /// <summary>The status text, with the client count while the server is listening.</summary>
        public string Summary(IStringLocalizer text)
        {
            ArgumentNullException.ThrowIfNull(text);
            return Status switch
            {
                ModbusServerStatus.Listening => (string)text["Node_StateAndClients", StatusText(text), ModbusServerText.Clients(_workspace.Clients.Count, text)],
                _ => StatusText(text),
            };
        }
    }
}
