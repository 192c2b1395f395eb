namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Why the dashboard cannot start serving from its port and sign-on.</summary>
public enum StationBrokerRefusalReason
{
    /// <summary>
    /// Each reason keeps the dashboard from starting; ports held by the other listeners are refused
    /// by name.
    /// </summary>
    PortOutOfRange,
    PortIsWebServer,
    PortIsAgentAccess,
    PortIsOpcUaServer,
    PortIsModbusServer,
    PortInUse,
    CredentialsRequired,
    UsernameRequired,
    PasswordRequired,
    UsernameTooLong,
    PasswordTooLong
}
