/*
 * Holds the current MCP settings in memory, loads them from a repository resolved in a fresh
 * service scope, and saves partial updates through the station mutation boundary. Until
 * InitializeAsync runs, readers of Settings see a default instance. The port is tracked twice:
 * storedPort mirrors what the repository holds, while Settings.Port may carry a port declared for
 * the current launch by DeclarePort. Each successful update replaces Settings with a new instance
 * and then raises Changed.
 */
using System.Runtime.ExceptionServices;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Admission;

sealed class McpSettingsService : IMcpSettingsService
{
    readonly IServiceScopeFactory scopeFactory;
    readonly IStationMutationBoundary stationMutations;
    public McpSettingsService(IServiceScopeFactory scopeFactory, IStationMutationBoundary stationMutations)
    {
        this.scopeFactory = scopeFactory;
        this.stationMutations = stationMutations;
        // Default values stay visible until InitializeAsync replaces them with the loaded ones.
        Settings = new McpSettings();
    }

    public McpSettings Settings { get; private set; }

    /// <summary>The stored port, which a port declared for one launch leaves in the store.</summary>
    int storedPort = McpSettings.DefaultPort;

    public event EventHandler? Changed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // A new scope per call keeps the repository's lifetime local to this method instead of
        // tying it to this service.
        await using var scope = scopeFactory.CreateAsyncScope();
        Settings = await scope
            .ServiceProvider
            .GetRequiredService<IMcpSettingsRepository>()
            .GetAsync(cancellationToken);
        // Recording the loaded port lets later saves write it back even after DeclarePort has
        // changed Settings.Port.
        storedPort = Settings.Port;
    }

    /// <summary>
    /// Only the in-memory port changes; storedPort and the repository keep their value, so the next
    /// UpdateAsync without a port persists the stored port rather than this one.
    /// </summary>
    public void DeclarePort(int port) => Settings.Port = port;

    /// <summary>
    /// Any argument left null keeps its current value. The save runs as the callback passed to
    /// RunStationMutationAsync rather than being called directly.
    /// </summary>
    public Task UpdateAsync(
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
        CancellationToken cancellationToken = default) =>
        stationMutations.RunStationMutationAsync(
            () => SaveAsync(
                enabled,
                port,
                connectorRead,
                connectorConfigure,
                logicRead,
                logicConfigure,
                logicOperate,
                serverOperate,
                logsRead,
                proceduresRead,
                proceduresOperate,
                proceduresConfigure,
                settingsManage,
                uiAutomate,
                dashboardConfigure,
                backupManage,
                backupRestore,
                reportsDraft,
                cancellationToken),
            cancellationToken);

    async Task SaveAsync(
        bool? enabled,
        int? port,
        bool? connectorRead,
        bool? connectorConfigure,
        bool? logicRead,
        bool? logicConfigure,
        bool? logicOperate,
        bool? serverOperate,
        bool? logsRead,
        bool? proceduresRead,
        bool? proceduresOperate,
        bool? proceduresConfigure,
        bool? settingsManage,
        bool? uiAutomate,
        bool? dashboardConfigure,
        bool? backupManage,
        bool? backupRestore,
        bool? reportsDraft,
        CancellationToken cancellationToken)
    {
        // Merges the arguments over the current values. Port falls back to storedPort rather than
        // Settings.Port, so a declared launch port is not written to the store. The procedures
        // arguments feed the Process properties.
        var next = new McpSettings
        {
            Enabled = enabled ?? Settings.Enabled,
            Port = port ?? storedPort,
            ConnectorReadEnabled = connectorRead ?? Settings.ConnectorReadEnabled,
            ConnectorConfigureEnabled =
                connectorConfigure ?? Settings.ConnectorConfigureEnabled,
            LogicReadEnabled = logicRead ?? Settings.LogicReadEnabled,
            LogicConfigureEnabled =
                logicConfigure ?? Settings.LogicConfigureEnabled,
            LogicOperateEnabled = logicOperate ?? Settings.LogicOperateEnabled,
            ServerOperateEnabled =
                serverOperate ?? Settings.ServerOperateEnabled,
            LogsReadEnabled = logsRead ?? Settings.LogsReadEnabled,
            ProcessReadEnabled = proceduresRead ?? Settings.ProcessReadEnabled,
            ProcessOperateEnabled =
                proceduresOperate ?? Settings.ProcessOperateEnabled,
            ProcessConfigureEnabled =
                proceduresConfigure ?? Settings.ProcessConfigureEnabled,
            SettingsManageEnabled =
                settingsManage ?? Settings.SettingsManageEnabled,
            UiAutomateEnabled = uiAutomate ?? Settings.UiAutomateEnabled,
            DashboardConfigureEnabled =
                dashboardConfigure ?? Settings.DashboardConfigureEnabled,
            BackupManageEnabled = backupManage ?? Settings.BackupManageEnabled,
            BackupRestoreEnabled = backupRestore ?? Settings.BackupRestoreEnabled,
            ReportsDraftEnabled = reportsDraft ?? Settings.ReportsDraftEnabled
        };
        await using var scope = scopeFactory.CreateAsyncScope();
        await scope
            .ServiceProvider
            .GetRequiredService<IMcpSettingsRepository>()
            .SaveAsync(next, cancellationToken);
        // Settings is replaced only after the save completes; if SaveAsync throws, the in-memory
        // values and the Changed event stay as they were. A port declared for this launch stays in force.
        storedPort = next.Port;
        // Example: the stored port is 5000 and the declared port is 6000. UpdateAsync(enabled:
        // true) saves 5000, keeps storedPort at 5000 and restores 6000 here. UpdateAsync(port:
        // 7000) saves 7000 and sets both ports to 7000.
        next.Port = port ?? Settings.Port;
        Settings = next;
        // Raised synchronously after Settings is replaced, so handlers read the new values.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
