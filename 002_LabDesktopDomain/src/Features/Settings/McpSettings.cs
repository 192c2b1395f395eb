namespace Lab.Desktop.Domain.Features.Settings;

public sealed class McpSettings
{
    public const int SingletonId = 1;
    public const int DefaultPort = 18181;

    public int Id { get; set; } = SingletonId;

    public bool Enabled { get; set; }

    public int Port { get; set; } = DefaultPort;

    public bool ConnectorReadEnabled { get; set; } = true;

    public bool ConnectorConfigureEnabled { get; set; } = true;

    public bool LogicReadEnabled { get; set; } = true;

    public bool LogicConfigureEnabled { get; set; } = true;

    public bool LogsReadEnabled { get; set; } = true;

    public bool LogicOperateEnabled { get; set; }

    public bool ServerOperateEnabled { get; set; }

    public bool ProcessReadEnabled { get; set; } = true;

    public bool ProcessOperateEnabled { get; set; }

    public bool ProcessConfigureEnabled { get; set; }

    public bool DashboardConfigureEnabled { get; set; } = true;

    public bool SettingsManageEnabled { get; set; }

    public bool BackupManageEnabled { get; set; } = true;

    public bool ReportsDraftEnabled { get; set; } = true;

    public bool UiAutomateEnabled { get; set; }

    public bool BackupRestoreEnabled { get; set; }

    /// <summary>The client endpoint an MCP agent is pointed at, on <c>127.0.0.1</c>.</summary>
    public string Endpoint => $"http://127.0.0.1:{Port}/mcp";
}
