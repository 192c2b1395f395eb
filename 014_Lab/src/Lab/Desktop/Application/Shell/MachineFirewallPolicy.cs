namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Whether the remote-access board is permitted to add or remove Windows Defender Firewall rules.
/// A firewall rule widens the machine's inbound reachability, so it is refused in the demo and
/// wherever the data root is overridden.
/// </summary>
public static class MachineFirewallPolicy
{
    /// <summary>
    /// The variable that marks the demo; when enabled, management is refused.
    /// </summary>
    public const string DemoVariableName = "QUADATRO_DEMO";

    /// <summary>
    /// Management requires that the machine is not the demo and that no data root override is
    /// in effect.
    /// </summary>
    public static bool MayManage(string? dataRootOverride, string? demoValue) =>
        dataRootOverride is null && !IsEnabledValue(demoValue);

    /// <summary>
    /// <see cref="MayManage"/> read from the current data root override and environment.
    /// </summary>
    public static bool MayManageFromEnvironment() =>
        MayManage(
            DataRootOverride.Resolve(),
            Environment.GetEnvironmentVariable(DemoVariableName));

    /// <summary>
    /// Only "1" or a case-insensitive "true" enables the demo; values such as "yes" or " 1" leave
    /// management permitted.
    /// </summary>
    private static bool IsEnabledValue(string? value) =>
        value is not null && (string.Equals(value, "1", StringComparison.Ordinal) ||
                              string.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
}
