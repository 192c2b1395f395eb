namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How the dashboard accepts a bridge's sign-on: by user name and password, or by nothing at all.</summary>
public enum StationBrokerAuthMode
{
    /// <summary>
    /// Anonymous is the default sign-on, unlike ServerAuthMode where no value is 0.
    /// </summary>
    Anonymous,
    UsernamePassword
}

/// <summary>A firewall rule the station can hold, one per listener it serves.</summary>
public enum StationFirewallRule
{
    /// <summary>
    /// One member per listener the station serves.
    /// </summary>
    OpcUa,
    Dashboard,
    ModbusServer,
    MqttBroker
}

/// <summary>Where a firewall rule stands on this machine.</summary>
public enum FirewallRuleState
{
    /// <summary>
    /// Unknown is the default, so a rule not yet checked is neither allowed nor unconfigured.
    /// </summary>
    Unknown,
    Unsupported,
    NotConfigured,
    Allowed
}
