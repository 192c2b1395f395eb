/*
 * Maps free-form log source names and write labels onto the LogSource enum by ordered substring
 * tests, so the position of each test decides overlaps. Classify handles raw source names and
 * falls back to Server for blanks and App for unknown names. ClassifyWriteSource handles write
 * labels and falls back to Logic.
 */
namespace Lab.Desktop.Domain.Components.Communication.Primitives;

public static class LogSourceClassifier
{
    // Single definition of how a raw log-source string maps to the closed source vocabulary. Matching
    // is first-match-wins.
    public static LogSource Classify(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return LogSource.Server;
        // IsDefined is needed because TryParse also accepts numeric text such as "42" that names
        // no member.
        if (Enum.TryParse(source, ignoreCase: true, out LogSource exact) && Enum.IsDefined(exact))
            return exact;
        var value = source.ToLowerInvariant();
        // Runs before the substring tests, so "Microsoft.AspNetCore.Server.Kestrel" becomes
        // Dashboard rather than Server.
        if (value.StartsWith("microsoft.aspnetcore"))
            return LogSource.Dashboard;
        // Logic wins over later words, so "DeviceLogic" becomes Logic and not Connector.
        if (value.Contains("logic", StringComparison.Ordinal)) return LogSource.Logic;
        if (value.Contains("procedure", StringComparison.Ordinal) ||
            value.Contains("recipe", StringComparison.Ordinal) ||
            value.Contains("occurrence", StringComparison.Ordinal) ||
            value.Contains("evaluation", StringComparison.Ordinal)) return LogSource.Process;
        // Checked after the process words, so "RecipeDashboard" becomes Process.
        if (value.Contains("dashboard", StringComparison.Ordinal)) return LogSource.Dashboard;
        if (value.Contains("agent", StringComparison.Ordinal) ||
            value.Contains("mcp", StringComparison.Ordinal)) return LogSource.Agent;
        if (value.Contains("connector", StringComparison.Ordinal) ||
            value.Contains("device", StringComparison.Ordinal) ||
            value.Contains("driver", StringComparison.Ordinal)) return LogSource.Connector;
        // Server words come after connector words, so "OpcDeviceDriver" becomes Connector.
        if (value.Contains("edgetranslate", StringComparison.Ordinal) ||
            value.Contains("opc", StringComparison.Ordinal) ||
            value.Contains("server", StringComparison.Ordinal)) return LogSource.Server;
        return LogSource.App;
    }

    // The write path's classification: a label that no component claims was written by domain logic,
    // so it lands under Logic.
    public static LogSource ClassifyWriteSource(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return LogSource.Logic;
        var value = label.ToLowerInvariant();
        if (value.StartsWith("opc ua client", StringComparison.Ordinal))
            return LogSource.Server;
        // The trailing space is part of the prefix, so "mqtt" alone or "mqttx" does not match.
        if (value.StartsWith("mqtt ", StringComparison.Ordinal))
            return LogSource.Connector;
        if (value.Contains("dashboard", StringComparison.Ordinal))
            return LogSource.Dashboard;
        if (value.Contains("mcp", StringComparison.Ordinal) ||
            value.Contains("agent", StringComparison.Ordinal))
            return LogSource.Agent;
        // Checked after the agent words, so a label such as "modbus client agent" becomes Agent.
        if (value.StartsWith("modbus client", StringComparison.Ordinal))
            return LogSource.Server;
        if (value.Contains("recipe", StringComparison.Ordinal) ||
            value.Contains("procedure", StringComparison.Ordinal) ||
            value.Contains("unit", StringComparison.Ordinal))
            return LogSource.Process;
        return LogSource.Logic;
    }
}
