/*
 * Carries the reason a broker port or credential change is refused, together with the values that
 * sentence needs. ToString looks up the reason's composite-format English sentence and fills its
 * placeholders from Arguments in order, using the invariant culture.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// A typed line returned when the station broker's port setting cannot be changed right now. The viewmodel
/// maps a <see cref="Reason"/> to its resources string and fills <see cref="Arguments"/> in; the exports keep
/// the default English wording.
/// </summary>
public sealed record StationBrokerRefusal(StationBrokerRefusalReason Reason, IReadOnlyList<object> Arguments)
{
    public static StationBrokerRefusal For(StationBrokerRefusalReason reason, params object[] arguments)
        => new(reason, arguments);

    public override string ToString()
    {
        // string.Format takes an object array, so the read-only list is copied. An empty list is
        // enough for CredentialsRequired, UsernameRequired and PasswordRequired, whose sentences
        // have no placeholders.
        object[] values = [.. Arguments.Select(argument => argument)];
        // Fewer arguments than the sentence has placeholders makes string.Format throw
        // FormatException, and extra ones are ignored. For example, For(PortOutOfRange, 1024,
        // 65535) reads "Port must be between 1024 and 65535."
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, Sentence(Reason), values);
    }

    private static string Sentence(StationBrokerRefusalReason reason) => reason switch
    {
        StationBrokerRefusalReason.PortOutOfRange => "Port must be between {0} and {1}.",
        StationBrokerRefusalReason.PortIsWebServer => "Port {0} is already the web server. Pick another port, or move the web server first.",
        StationBrokerRefusalReason.PortIsAgentAccess => "Port {0} is already agent access. Pick another port, or move agent access first.",
        StationBrokerRefusalReason.PortIsOpcUaServer => "Port {0} is already the OPC UA server. Pick another port, or move the server first.",
        StationBrokerRefusalReason.PortIsModbusServer => "Port {0} is already the Modbus server. Pick another port, or move the Modbus server first.",
        StationBrokerRefusalReason.PortInUse => "Port {0} is in use on this machine. Close what is holding it, or pick another port.",
        StationBrokerRefusalReason.CredentialsRequired => "Type a username and a password before the broker asks for them.",
        StationBrokerRefusalReason.UsernameRequired => "The broker asks every device for a username, so it cannot be empty. Choose Anonymous first to clear it.",
        StationBrokerRefusalReason.PasswordRequired => "The broker asks every device for a password, so it cannot be empty. Choose Anonymous first to clear it.",
        StationBrokerRefusalReason.UsernameTooLong => "A username takes at most {0} characters.",
        StationBrokerRefusalReason.PasswordTooLong => "A password takes at most {0} characters.",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null),
    };
}
