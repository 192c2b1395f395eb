namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Owns the remote (MCP/REST) surface's opt-in state and grouped
/// permissions.
/// </summary>
public interface IMcpSettingsService
{
    /// <summary>
    /// A null argument leaves that permission unchanged.
    /// </summary>
    McpSettings Settings { get; }
    event EventHandler? Changed;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Puts a port declared for this launch in force without storing it.</summary>
    void DeclarePort(int port);

    Task UpdateAsync(
        bool? enabled = null,
        int? port = null,
        bool? connectorRead = null,
        bool? connectorConfigure = null,
        bool? logicRead = null,
        bool? logicConfigure = null,
        bool? logicOperate = null,
        bool? serverOperate = null,
        bool? logsRead = null,
        bool? proceduresRead = null,
        bool? proceduresOperate = null,
        bool? proceduresConfigure = null,
        bool? settingsManage = null,
        bool? uiAutomate = null,
        bool? dashboardConfigure = null,
        bool? backupManage = null,
        bool? backupRestore = null,
        bool? reportsDraft = null,
        CancellationToken cancellationToken = default);
}
