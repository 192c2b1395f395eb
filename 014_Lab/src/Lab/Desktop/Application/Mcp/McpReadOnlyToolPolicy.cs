using System.Collections.Generic;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The agent tools that still answer while the controlled runtime is stopped, so the agent
/// can investigate a stopped application.  Every other tool is refused until it runs again.
/// </summary>
internal static class McpReadOnlyToolPolicy
{
    /// <summary>
    /// Ordinal comparison, so a tool name in different case is not allowed.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "help_search", "help_read",
        "connector_browse", "tag_read", "driver_capabilities",
        "serial_line_list", "mqtt_broker_list", "mqtt_publish_list",
        "modbus_server_status", "station_broker_status", "remote_access_devices",
        "logic_browse", "logic_read",
        "server_status", "logs_read", "event_history_read",
        "process_models", "process_runs", "process_run", "process_samples",
        "unit_status", "process_report",
        "dashboard_list",
        "backup_list", "backup_create",
        "settings_read",
        "asset_list", "symbol_validate",
        "ui_state", "ui_navigate", "ui_screenshot", "ui_scroll"
    };

    internal static IReadOnlyCollection<string> AllowedTools => Allowed;

    /// <summary>
    /// A null name is refused here rather than throwing from the set lookup.
    /// </summary>
    public static bool IsAllowedWhileRuntimeStopped(string toolName) =>
        toolName is not null && Allowed.Contains(toolName);
}
