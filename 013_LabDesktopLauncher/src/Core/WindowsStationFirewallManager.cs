using System.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// The station's inbound rules in Windows Defender Firewall. Reading needs no rights; opening a rule runs an
/// elevated copy of this program with <see cref="StationFirewallCommand.AllowArguments"/>, which
/// <see cref="StationFirewallElevationCommand"/> handles, and then reads the rule back. Elsewhere every rule reports
/// as unsupported.
/// </summary>
internal sealed class WindowsStationFirewallManager : IStationFirewallManager
{
    /// <summary>Rules are managed on Windows only, and only where the machine's policy permits it.</summary>
    public static bool IsSupportedEnvironment() =>
        OperatingSystem.IsWindows() && MachineFirewallPolicy.MayManageFromEnvironment();

    public Task<FirewallRuleState> GetStateAsync(StationFirewallRule rule, int port, CancellationToken cancellationToken = default)
    {
        if (!IsSupportedEnvironment() || Environment.ProcessPath is not { } processPath)
        {
            return Task.FromResult(FirewallRuleState.Unsupported);
        }

        return Task.Run(() => WindowsFirewallRule.GetState(StationFirewallCommand.RuleName(rule), port, processPath), cancellationToken);
    }

    public async Task<FirewallRuleState> AllowAsync(StationFirewallRule rule, int port, CancellationToken cancellationToken = default)
    {
        if (!IsSupportedEnvironment() || Environment.ProcessPath is not { } processPath)
        {
            return FirewallRuleState.Unsupported;
        }

        try
        {
            // The elevated copy opens the rule and leaves; a refused elevation prompt throws and leaves the rule as
            // it was.
            using var elevated = Process.Start(new ProcessStartInfo(processPath, StationFirewallCommand.AllowArguments(rule, port))
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            if (elevated is not null)
            {
                await elevated.WaitForExitAsync(cancellationToken);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Elevation declined: the state read below says what the operator now has.
        }

        return await GetStateAsync(rule, port, cancellationToken);
    }
}
