/*
 * Keeps the per-service firewall data and the command-line exchange with an elevated copy of the
 * application in one place. AllowArguments builds the line the requesting side passes, and
 * ReadAllow parses it back in the elevated copy, both keyed by the same AllowSwitch text. Each
 * mapping is a switch over StationFirewallRule that throws for any value it does not list. A new
 * rule therefore needs an entry in all three switches before it can be opened or read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The firewall rules the station opens for its network services, and the command line an elevated copy of the application receives to open one. Kept here so a test can check the exchange without a firewall running.
/// </summary>
public static class StationFirewallCommand
{
    /// <summary>The name of the station's Windows Defender Firewall rule for a service.</summary>
    public static string RuleName(StationFirewallRule rule) => rule switch
    {
        StationFirewallRule.OpcUa => "Fentatia Lab OPC UA",
        StationFirewallRule.Dashboard => "Fentatia Lab Dashboard",
        StationFirewallRule.ModbusServer => "Fentatia Lab Modbus server",
        StationFirewallRule.MqttBroker => "Fentatia Lab MQTT broker",
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, null),
    };

    /// <summary>The description Windows Defender Firewall shows with the rule.</summary>
    public static string Description(StationFirewallRule rule) => rule switch
    {
        StationFirewallRule.OpcUa => "Allows OPC UA clients on this computer's local network to connect to Fentatia Lab.",
        StationFirewallRule.Dashboard => "Allows devices on this computer's local network to open dashboards served by Fentatia Lab.",
        StationFirewallRule.ModbusServer => "Allows Modbus clients on this computer's local network to connect to Fentatia Lab's Modbus server.",
        StationFirewallRule.MqttBroker => "Allows MQTT devices on this computer's local network to connect to Fentatia Lab's MQTT broker.",
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, null),
    };

    /// <summary>The switch a command gives its own process image to open the rule and leave.</summary>
    public static string AllowSwitch(StationFirewallRule rule) => rule switch
    {
        StationFirewallRule.OpcUa => "--fentatia-opcua-firewall-allow",
        StationFirewallRule.Dashboard => "--fentatia-dashboard-firewall-allow",
        StationFirewallRule.ModbusServer => "--fentatia-modbus-firewall-allow",
        StationFirewallRule.MqttBroker => "--fentatia-mqtt-firewall-allow",
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, null),
    };

    /// <summary>The command line handed to an elevated copy: the switch and the port the administrator entered, so the copy opens exactly what was asked rather than trusting a value its own profile read.</summary>
    public static string AllowArguments(StationFirewallRule rule, int port)
    {
        // Ports outside 1 to 65535 throw ArgumentOutOfRangeException before any text is built, so
        // every line built here carries a port ReadAllow accepts.
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        // Invariant formatting keeps the port as plain digits in any culture; for example port 502
        // yields the switch, a space and 502, which the elevated process receives as two
        // arguments.
        return AllowSwitch(rule) + " " + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Reads back an AllowArguments line; null when the first argument is no allow switch. The port is null when it is missing or not a valid TCP port.</summary>
    public static (StationFirewallRule Rule, int? Port)? ReadAllow(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (args.Count == 0)
        {
            return null;
        }

        // Each listed rule's switch is compared ordinally, so case must match exactly; a first
        // argument matching none falls through to null.
        foreach (var value in Enum.GetValues<StationFirewallRule>())
        {
            if (string.Equals(args[0], AllowSwitch(value), StringComparison.Ordinal))
            {
                // The port is read only when there are exactly two arguments. NumberStyles.None
                // rejects signs, spaces and separators, so +502 or a third argument gives a null
                // port while the rule is still returned; 0502 reads as 502.
                int? port = args.Count == 2
                    && int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                    && parsed is >= 1 and <= 65535
                        ? parsed
                        : null;
                return (value, port);
            }
        }

        return null;
    }
}
