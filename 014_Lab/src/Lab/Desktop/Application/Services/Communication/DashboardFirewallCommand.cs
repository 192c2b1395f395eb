using System.Globalization;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>Builds the <c>netsh advfirewall</c> arguments that open a dashboard port through Windows Firewall.</summary>
/// <remarks>
/// The rule admits only the local subnet. It applies to private and domain
/// networks alone.
/// </remarks>
public static class DashboardFirewallCommand
{
   /// <summary>The rule's name, which removal and the setup page share.</summary>
   public const string RuleName = "Fentatia Lab Dashboard";

   /// <summary>The rule's description, shown beside it in Windows.</summary>
   public const string Description = "Allows devices on this computer's local network to open dashboards served by Fentatia Lab.";

   /// <summary>
   /// Port 0 would ask for any port, so the lowest accepted is 1; the upper bound is the TCP
   /// maximum, 65535.
   /// </summary>
   private const int minimumPort = 1;

   /// <summary>Arguments that remove the rule.</summary>
   public static string RemoveArguments() =>
      $"advfirewall firewall delete rule name=\"{RuleName}\"";

   /// <summary>Arguments that open <paramref name="port"/>.</summary>
   /// <param name="port">The listening port.</param>
   /// <param name="executablePath">The running executable, as the allowed program.</param>
   /// <exception cref="ArgumentOutOfRangeException">The port lies outside 1 to 65535.</exception>
   /// <exception cref="ArgumentException">The executable path is empty.</exception>
   public static string AddArguments(int port, string executablePath)
   {
      ArgumentOutOfRangeException.ThrowIfLessThan(port, minimumPort);
      ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
      // Blank paths are refused because the rule would otherwise be tied to no program.
      ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

      return $"advfirewall firewall add rule name=\"{RuleName}\" " +
             $"description=\"{Description}\" " +
             $"dir=in action=allow enable=yes edge=no protocol=TCP " +
             $"localport={port.ToString(CultureInfo.InvariantCulture)} " +
             "profile=private,domain remoteip=LocalSubnet " +
             $"program=\"{executablePath}\"";
   }

   /// <summary>Whether one <c>netsh advfirewall</c> answer counts as done.</summary>
   /// <remarks>
   /// Removal returns 1 for a rule that is not there, which is the state the
   /// removal aims for. Any code but 0 on an add is a refusal.
   /// </remarks>
   public static bool Succeeded(int exitCode, bool isRemoval) =>
      exitCode is 0 || (isRemoval && exitCode is 1);
}
