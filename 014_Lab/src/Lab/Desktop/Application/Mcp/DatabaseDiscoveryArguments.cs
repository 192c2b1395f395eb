using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Turns the connector_discover tool's Database arguments into the options: the
/// configured device whose sign-in the scan uses and the optional table pattern,
/// or the reason a scan cannot start.
/// </summary>
internal static class DatabaseDiscoveryArguments
{
    /// <summary>
    /// Builds the options from the names the tool was given and the configured
    /// Database devices a tool is shown; on a refusal the failure result goes
    /// back unchanged.
    /// </summary>
    public static object? TryBuild(string? databaseDevice, string? databaseTables,
        IReadOnlyList<Device> configured, out DatabaseDiscoveryOptions? options)
    {
        ArgumentNullException.ThrowIfNull(configured);
        // Stays null on every refusal, so a caller can rely on options only when the result is
        // null.
        options = null;
        if (string.IsNullOrWhiteSpace(databaseDevice))
        {
            return McpToolSupport.Error(
                "A Database scan reads a configured device's database, which it signs in to as the device does.",
                "Create the device first with device_upsert driver=Database (where the database is and its sign-in), then pass databaseDevice naming it.");
        }

        // The name is trimmed and compared ignoring case, so " Recipes " finds a device named
        // "recipes"; only Database devices count, and with duplicate names the first in the list
        // wins.
        var device = configured.FirstOrDefault(candidate =>
            candidate.DriverKind == DriverKind.Database
            && string.Equals(candidate.Name, databaseDevice.Trim(), StringComparison.OrdinalIgnoreCase));
        if (device is null)
        {
            return McpToolSupport.Error($"No Database device is named '{databaseDevice}'.",
                "Call connector_browse to list the Database devices.");
        }

        // Blank or whitespace means every table; anything else is trimmed before it is checked and
        // stored.
        var tables = string.IsNullOrWhiteSpace(databaseTables) ? null : databaseTables.Trim();
        if (tables is not null && !DatabaseDiscoveryPlan.IsTablePattern(tables))
        {
            return McpToolSupport.Error($"databaseTables '{databaseTables}' is not a table name or pattern.",
                "Pass a table's name, or a pattern where * stands for any characters (Recipe*), without a schema or quotes, up to 128 characters; omit it for every table.");
        }

        // Only the device's id goes into the options, not its name or sign-in.
        options = new DatabaseDiscoveryOptions(device.Id, tables);
        return null;
    }
}
