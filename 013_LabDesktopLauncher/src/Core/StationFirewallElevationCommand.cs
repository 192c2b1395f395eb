/*
 * Detects a firewall-allow request in the arguments and, when one is present, applies a Windows
 * firewall rule for this executable's path and port, then reports the outcome as an exit code.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Launcher.Core;

internal static class StationFirewallElevationCommand
{
    public static bool TryHandle(string[] args, out int exitCode)
    {
        exitCode = 0;
        var command = StationFirewallCommand.ReadAllow(args);
        if (command is not { } request)
            return false;

        var processPath = Environment.ProcessPath;
        // Code 2 means the request can't be acted on: it has no port, the environment is
        // unsupported, or the executable path is unknown.
        if (request.Port is not { } port || !WindowsStationFirewallManager.IsSupportedEnvironment() || string.IsNullOrWhiteSpace(processPath))
        {
            exitCode = 2;
            return true;
        }

        try
        {
            WindowsFirewallRule.Apply(StationFirewallCommand.RuleName(request.Rule), StationFirewallCommand.Description(request.Rule), port, processPath);
            var state = WindowsFirewallRule.GetState(StationFirewallCommand.RuleName(request.Rule), port, processPath);
            // The rule's state is read back after applying, so 0 means it was confirmed Allowed;
            // anything else, or any exception, gives 1.
            exitCode = state == FirewallRuleState.Allowed ? 0 : 1;
        }
        catch
        {
            exitCode = 1;
        }

        return true;
    }
}
