using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// Keeps the dashboard's inbound rule in step with the web host: present for the bound port while remote access is
/// on, retired otherwise. Changing a rule needs administrator rights, so a run without them (and any run where the
/// machine's rules are not the station's to manage) leaves the rules alone; the remote-access board opens the rule
/// through an elevated copy instead.
/// </summary>
internal static class DashboardFirewallRule
{
    public static Task ApplyAsync(bool remoteEnabled, int port)
    {
        if (!WindowsStationFirewallManager.IsSupportedEnvironment()
            || !Environment.IsPrivilegedProcess
            || Environment.ProcessPath is not { } processPath)
        {
            return Task.CompletedTask;
        }

        string ruleName = StationFirewallCommand.RuleName(StationFirewallRule.Dashboard);
        return Task.Run(() =>
        {
            if (remoteEnabled)
            {
                WindowsFirewallRule.Apply(ruleName, StationFirewallCommand.Description(StationFirewallRule.Dashboard), port, processPath);
            }
            else
            {
                WindowsFirewallRule.Remove(ruleName);
            }
        });
    }
}
