/*
 * Reads, creates and deletes one inbound Windows Firewall rule through the HNetCfg firewall COM
 * objects, which the code reaches late-bound through dynamic. Apply replaces any rule of the same
 * name with one that allows TCP to a single local port for one executable, limited to the local
 * subnet on the domain and private profiles. GetState fetches the named rule and reports Allowed
 * only when Matches finds every one of those settings intact, so a rule edited elsewhere reads as
 * NotConfigured. Every public call that passes its argument checks creates a fresh policy object
 * and releases each COM object it obtained in a finally block, child before parent.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Launcher.Core;

internal static class WindowsFirewallRule
{
    private const int DomainProfile = 0x0001;
    private const int PrivateProfile = 0x0002;
    private const int InboundDirection = 1;
    private const int AllowAction = 1;
    private const int TcpProtocol = 6;

    /// <summary>
    /// Maps failures to states instead of throwing: a bad port or blank path gives Unknown without
    /// touching COM, an absent rule gives NotConfigured, and any other exception gives Unknown.
    /// </summary>
    public static FirewallRuleState GetState(string ruleName, int port, string executablePath)
    {
        if (!IsValidPort(port) || string.IsNullOrWhiteSpace(executablePath))
        {
            return FirewallRuleState.Unknown;
        }

        dynamic? policy = null;
        dynamic? rules = null;
        dynamic? rule = null;

        try
        {
            policy = CreateComObject("HNetCfg.FwPolicy2");
            rules = policy.Rules;
            // Item throws for an unknown name, and the first catch filter turns that into
            // NotConfigured.
            rule = rules.Item(ruleName);
            return Matches(rule, port, executablePath)
                ? FirewallRuleState.Allowed
                : FirewallRuleState.NotConfigured;
        }
        catch (Exception ex) when (IsRuleNotFound(ex))
        {
            return FirewallRuleState.NotConfigured;
        }
        catch
        {
            return FirewallRuleState.Unknown;
        }
        finally
        {
            Release(rule);
            Release(rules);
            Release(policy);
        }
    }

    /// <summary>
    /// Throws on bad arguments and lets any COM failure, apart from a missing old rule, reach the
    /// caller.
    /// </summary>
    public static void Apply(
        string ruleName,
        string description,
        int port,
        string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleName);
        if (!IsValidPort(port)) throw new ArgumentOutOfRangeException(nameof(port), port, "The port must be between 1 and 65535.");
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        // Stored as an absolute path because Matches compares the rule's ApplicationName with
        // GetFullPath of the caller's path, so a relative path stored as is would never match.
        string fullExecutablePath = Path.GetFullPath(executablePath);
        dynamic? policy = null;
        dynamic? rules = null;
        dynamic? rule = null;

        try
        {
            policy = CreateComObject("HNetCfg.FwPolicy2");
            rules = policy.Rules;

            // Remove any earlier or pre-existing rule with this application-specific name.
            try
            {
                rules.Remove(ruleName);
            }
            catch (Exception ex) when (IsRuleNotFound(ex))
            {
                // Nothing to replace.
            }

            rule = CreateComObject("HNetCfg.FWRule");
            rule.Name = ruleName;
            rule.Description = description;
            rule.ApplicationName = fullExecutablePath;
            rule.Protocol = TcpProtocol;
            // Invariant digits, so port 8080 becomes "8080", the exact string Matches compares.
            rule.LocalPorts = port.ToString(CultureInfo.InvariantCulture);
            rule.Direction = InboundDirection;
            rule.Enabled = true;
            // 1 + 2 = 3, the same value Matches checks with a bitwise OR; the public profile is
            // left out.
            rule.Profiles = DomainProfile + PrivateProfile;

            // Restrict to the local subnet.
            rule.Action = AllowAction;
            rule.RemoteAddresses = "LocalSubnet";
            rule.EdgeTraversal = false;

            rules.Add(rule);
        }
        finally
        {
            Release(rule);
            Release(rules);
            Release(policy);
        }
    }

    /// <summary>Removes the rule by name; an absent rule is no error.</summary>
    public static void Remove(string ruleName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleName);
        dynamic? policy = null;
        dynamic? rules = null;

        try
        {
            policy = CreateComObject("HNetCfg.FwPolicy2");
            rules = policy.Rules;
            rules.Remove(ruleName);
        }
        catch (Exception ex) when (IsRuleNotFound(ex))
        {
            // Nothing to remove.
        }
        finally
        {
            // No rule object is fetched here, so only these two need releasing.
            Release(rules);
            Release(policy);
        }
    }

    private static bool Matches(
        dynamic rule,
        int port,
        string executablePath)
    {
        string fullExecutablePath = Path.GetFullPath(executablePath);
        string applicationName = Convert.ToString(rule.ApplicationName, CultureInfo.InvariantCulture);
        string configuredPort = Convert.ToString(rule.LocalPorts, CultureInfo.InvariantCulture);
        string remoteAddresses = Convert.ToString(rule.RemoteAddresses, CultureInfo.InvariantCulture);

        // All conditions must hold. The port check is an exact string comparison, so a rule
        // listing "8080,8081" does not match port 8080, while paths and the LocalSubnet keyword
        // compare case-insensitively.
        return Convert.ToBoolean(rule.Enabled, CultureInfo.InvariantCulture)
            && !Convert.ToBoolean(rule.EdgeTraversal, CultureInfo.InvariantCulture)
            && Convert.ToInt32(rule.Direction, CultureInfo.InvariantCulture) == InboundDirection
            && Convert.ToInt32(rule.Action, CultureInfo.InvariantCulture) == AllowAction
            && Convert.ToInt32(rule.Protocol, CultureInfo.InvariantCulture) == TcpProtocol
            && Convert.ToInt32(rule.Profiles, CultureInfo.InvariantCulture) == (DomainProfile | PrivateProfile)
            && string.Equals(configuredPort, port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            && string.Equals(remoteAddresses, "LocalSubnet", StringComparison.OrdinalIgnoreCase)
            && string.Equals(CanonicalPathOrOriginal(applicationName), fullExecutablePath, StringComparison.OrdinalIgnoreCase);
    }

    private static object CreateComObject(string programmaticIdentifier)
    {
        // With throwOnError true an unregistered ProgID throws here; the ?? only covers a null
        // result.
        Type type = Type.GetTypeFromProgID(programmaticIdentifier, throwOnError: true)
            ?? throw new PlatformNotSupportedException($"Windows Firewall COM type '{programmaticIdentifier}' is unavailable.");

        return Activator.CreateInstance(type)
            ?? throw new InvalidOperationException($"Windows Firewall COM type '{programmaticIdentifier}' could not be created.");
    }

    /// <summary>
    /// A stored path that GetFullPath rejects is returned unchanged, so it fails the comparison
    /// instead of throwing.
    /// </summary>
    private static string CanonicalPathOrOriginal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    /// <summary>
    /// Accepts 1 to 65535 inclusive; 0 and negatives are rejected.
    /// </summary>
    private static bool IsValidPort(int port) => port is > 0 and <= 65_535;

    private static bool IsRuleNotFound(Exception exception)
    {
        // Windows Firewall reports an absent rule name as ERROR_FILE_NOT_FOUND or ERROR_NOT_FOUND.
        int hr = exception.HResult;
        return hr is unchecked((int)0x80070002) or unchecked((int)0x80070490);
    }

    /// <summary>
    /// FinalReleaseComObject drops every wrapper reference at once; null and non-COM values are
    /// skipped, so finally blocks can pass variables that were never assigned.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }
}
