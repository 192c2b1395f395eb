using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Tree node for an MQTT broker: the settings its page edits, the devices under it,
/// and the broker's health as reported by its session.
/// </summary>
public sealed class MqttBrokerNode
{
    /// <summary>
    /// Null until a session has reported. RecalculateHealth shows Unknown until then.
    /// </summary>
    private ConnectionHealth? _reportedHealth;
    /// <summary>The broker as it was stored; the address and the device context are built from it.</summary>
    private MqttBroker _stored;
    private string? _host;
    private bool _useTls;
    private string? _password;
    private MqttBrokerState _state = MqttBrokerState.Idle;
    private MqttBrokerState _reportedState = MqttBrokerState.Idle;
    private string _reportedDiagnostic = string.Empty;
    /// <summary>
    /// Non-empty only while the last host text could not be read. It blocks saving through
    /// ValidationRefusal.
    /// </summary>
    private string _refusedHost = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Until ResetFrom runs, the default matches the plain, non-TLS port.
    /// </summary>
    public int Port { get; set; } = 1883;

    private readonly UnreadableSecretMemory _passwordMemory = new();

    public string ClientId { get; set; } = string.Empty;

    public int KeepAliveSeconds { get; set; } = 60;

    public bool Enabled { get; set; } = true;

    public MqttBrokerNode(MqttBroker broker)
    {
        ArgumentNullException.ThrowIfNull(broker);

        Id = broker.Id;
        ResetFrom(broker);
    }

    /// <summary>Whether <see cref="Password"/> is still the credential that was loaded.</summary>
    public bool PasswordStayedBehind => _passwordMemory.StayedBehind(Password);

    /// <summary>The password the field edits; every value set is recorded for <see cref="PasswordStayedBehind"/>.</summary>
    public string? Password
    {
        get => _password;
        set
        {
            // Every set is passed on, including null, so PasswordStayedBehind compares against the
            // last value entered.
            _password = value;
            _passwordMemory.Entered(value);
        }
    }

    public Guid Id { get; }

    /// <summary>The host read from the owner's text. A form that names a scheme or a port also sets
    /// <see cref="UseTls"/> and <see cref="Port"/>; text that cannot be read leaves the host as it was and is kept
    /// for <see cref="HostRefusalNote"/>.</summary>
    public string? Host
    {
        get => _host;
        set
        {
            // A refused reading leaves _host, UseTls and Port untouched, and only remembers the
            // trimmed text.
            var reading = MqttEndpoint.ReadHost(value);

            if (reading.IsRefused)
            {
                _refusedHost = value?.Trim() ?? string.Empty;

                return;
            }

            _refusedHost = string.Empty;
            // A blank host is held as null, so validation sees a missing host.
            _host = reading.Host.Length == 0 ? null : reading.Host;

            // A form that names no scheme or port leaves those settings as they are.
            if (reading.UseTls is { } tls)
            {
                // Goes through the UseTls setter, so a port at the old convention moves to the new
                // one before any port the text names overrides it.
                UseTls = tls;
            }

            if (reading.Port is { } port)
            {
                Port = port;
            }
        }
    }

    /// <summary>The note for a host that could not be read, or <c>null</c> where the host was read.</summary>
    public string? HostRefusalNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return _refusedHost.Length == 0 ? null : text["Broker_HostNotRead", _refusedHost].Value;
    }

    public bool UseTls
    {
        get => _useTls;
        set
        {
            if (value == _useTls)
            {
                return;
            }

            // The port follows the scheme only while it is still the conventional one for the old
            // setting. A port the owner chose stays as it was.
            if (Port == MqttBroker.ConventionalPort(_useTls))
            {
                Port = MqttBroker.ConventionalPort(value);
            }

            _useTls = value;
        }
    }

    public string? Username { get; set; }

    public string PublishTopicPrefix { get; set; }

    public MqttPublishFormat PublishFormat { get; set; }

    public string SparkplugGroupId { get; set; }

    public ConnectionHealth Health { get; private set; }

    public bool HasError => !string.IsNullOrEmpty(LastError);

    /// <summary>
    /// A new list is built on every read.
    /// </summary>
    public IReadOnlyList<DeviceNode> DevicesWithErrors => [.. Devices.Where(device => device.ErrorMark.Length > 0)];

    public string DeviceErrorSummary(IStringLocalizer text)
    {
        return ConnectorErrorSummary.Of([.. DevicesWithErrors.Select(device => device.Name)], "ErrorSummary_OneDevice", "ErrorSummary_Devices", text);
    }

    public string Glyph => NodeGlyphs.MqttBroker;

    public string Header => Name;

    public bool CanEnable => !Enabled;

    public bool CanDisable => Enabled;

    public IReadOnlyList<DeviceNode> Devices { get; private set; } = [];

    /// <summary>The last attempt's cause in words, empty while there is none.</summary>
    public string LastError { get; set; } = string.Empty;

    /// <summary>The stored broker's address, <c>mqtt://host:1883</c> or <c>mqtts://host:8883</c>, empty without a host.</summary>
    public string Address
    {
        // Built from the stored broker, not the edited fields, so the address changes only after a
        // save is accepted.
        get => _stored.Host.Length == 0 ? string.Empty : AddressOf(_stored.Host, _stored.Port, _stored.UseTls);
    }

    /// <summary>Discovery needs a stored host.</summary>
    public bool CanDiscover => _stored.Host.Length > 0;

    /// <summary>Whether the settings can be saved.</summary>
    public bool IsValid => ValidationRefusal is null;

    /// <summary>The resource key of the first reason the settings cannot be saved, or <c>null</c>.</summary>
    private string? ValidationRefusal
    {
        get
        {
            // The checks run in order and only the first failure is reported.
            if (string.IsNullOrWhiteSpace(Name))
            {
                return "Broker_NameRequired";
            }

            if (_refusedHost.Length > 0)
            {
                return "Broker_HostNotRead";
            }

            // A disabled broker may be saved without a host.
            if (Enabled && string.IsNullOrWhiteSpace(Host))
            {
                return "Broker_HostRequired";
            }

            if (Port is < 1 or > 65535)
            {
                return "Broker_PortRange";
            }

            if (KeepAliveSeconds is < 5 or > 3600)
            {
                return "Broker_KeepAliveRange";
            }

            if (!MqttBroker.IsUsableClientId(ClientId))
            {
                return "Broker_ClientIdInvalid";
            }

            if (MqttPublishTopic.Check(MqttPublishTopic.NormalizePrefix(PublishTopicPrefix)) is not null)
            {
                return "Broker_PublishPrefixInvalid";
            }

            if (!SparkplugPublishName.IsValidGroupId(SparkplugGroupId))
            {
                return "Refusal_SparkplugIdInvalid";
            }

            return null;
        }
    }

    /// <summary>The sentence for the reason the settings cannot be saved, or the empty sentence where they are complete.</summary>
    public string ValidationHint(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return ValidationRefusal switch
        {
            "Broker_HostNotRead" => text["Broker_HostNotRead", _refusedHost],
            "Broker_PortRange" => text["Broker_PortRange", 1, 65535],
            "Broker_KeepAliveRange" => text["Broker_KeepAliveRange", 5, 3600],
            "Broker_ClientIdInvalid" => text["Broker_ClientIdInvalid", 128],
            "Refusal_SparkplugIdInvalid" => text["Refusal_SparkplugIdInvalid", SparkplugGroupId?.Trim() ?? string.Empty],
            { } refusal => text[refusal],
            _ => string.Empty,
        };
    }

    public string DeviceSummary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var count = Devices.Count;
        // Zero devices uses the many-devices sentence, e.g. "0 devices".
        return count == 1 ? text["Tree_OneDevice"] : text["Tree_ManyDevices", count];
    }

    /// <summary>A summary of the broker's state and of its devices' health.</summary>
    public string HealthSummary(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A disabled broker reports its state and its device count only.
        if (!Enabled)
        {
            return text["Broker_StateAndDevices", StatusText(text), DeviceSummary(text)];
        }

        // Only enabled devices count toward online and issues.
        var enabled = Devices.Where(device => device.Enabled).ToArray();

        if (enabled.Length == 0)
        {
            return text["Broker_NoEnabledDevices", StatusText(text)];
        }

        // Every enabled device that is not Online counts as an issue, Unknown included. For
        // example, 5 enabled with 3 online gives 2 issues.
        var online = enabled.Count(device => device.Health == ConnectionHealth.Online);
        var issues = enabled.Length - online;

        return issues == 0
            ? text["Broker_DevicesOnline", StatusText(text), online, enabled.Length]
            : text["Broker_OnlineWithIssues", StatusText(text), online, issues];
    }

    public string StatusText(IStringLocalizer text) => ConnectionHealthNames.For(_state, text);

    /// <summary>The broker session's phase, as last drawn.</summary>
    public MqttBrokerState State => _state;

    public void SetDevices(IEnumerable<DeviceNode> devices)
    {
        // Copied, so later changes to the source sequence do not reach Devices.
        Devices = [.. devices];

        foreach (var device in Devices)
        {
            // Each device reads the broker it publishes through from ToDeviceContext.
            device.SetMqttBrokerContext(ToDeviceContext);
            device.PlaceUnder(this);
        }

        RecalculateHealth();
    }

    /// <summary>Summarise the broker's health for the node:
    /// <list type="bullet">
    /// <item><description>the broker disabled → <see cref="ConnectionHealth.Disabled"/>;</description></item>
    /// <item><description>no report yet, a disabled report or an idle session → <see cref="ConnectionHealth.Unknown"/>;</description></item>
    /// <item><description>otherwise the reported health, state and diagnostic.</description></item>
    /// </list>
    /// </summary>
    public void RecalculateHealth()
    {
        if (!Enabled)
        {
            Draw(ConnectionHealth.Disabled, MqttBrokerState.Off, string.Empty);

            return;
        }

        // An idle session or a Disabled report on an enabled broker reads as Unknown, never as the
        // reported value.
        if (_reportedHealth is not { } health || health == ConnectionHealth.Disabled || _reportedState == MqttBrokerState.Idle)
        {
            Draw(ConnectionHealth.Unknown, MqttBrokerState.Idle, string.Empty);

            return;
        }

        Draw(health, _reportedState, _reportedDiagnostic);
    }

    /// <summary>
    /// An omitted state defaults to Idle, so a report without a state shows Unknown.
    /// </summary>
    public void ApplySessionHealth(ConnectionHealth? health, MqttBrokerState state = MqttBrokerState.Idle, string? diagnostic = null)
    {
        _reportedHealth = health;
        _reportedState = state;
        _reportedDiagnostic = diagnostic ?? string.Empty;

        RecalculateHealth();
    }

    // Sets health, phase and the last attempt's cause together.
    private void Draw(ConnectionHealth health, MqttBrokerState state, string diagnostic)
    {
        Health = health;
        _state = state;
        LastError = diagnostic;
    }

    public MqttBroker ToDomain() => new()
    {
        Id = Id,
        Name = string.IsNullOrWhiteSpace(Name) ? "Broker" : Name.Trim(),
        Host = Host?.Trim() ?? string.Empty,
        Port = Port,
        UseTls = UseTls,
        Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim(),
        Password = string.IsNullOrEmpty(Password) ? null : Password,
        ClientId = ClientId.Trim(),
        KeepAliveSeconds = KeepAliveSeconds,
        Enabled = Enabled,
        PublishTopicPrefix = MqttPublishTopic.NormalizePrefix(PublishTopicPrefix),
        PublishFormat = PublishFormat,
        SparkplugGroupId = SparkplugPublishName.NormalizeGroupId(SparkplugGroupId),
    };

    /// <summary>The stored broker with the edited name and enabled flag, as context for the devices under it.</summary>
    public MqttBroker ToDeviceContext()
    {
        // The copy is detached, so renaming it leaves the stored broker unchanged.
        var copy = _stored.CreateDetachedCopy();
        copy.Name = string.IsNullOrWhiteSpace(Name) ? _stored.Name : Name.Trim();
        copy.Enabled = Enabled;

        return copy;
    }

    /// <summary>Take a copy of <paramref name="stored"/> as the broker the node was last saved as.</summary>
    public void AcceptStored(MqttBroker stored)
    {
        ArgumentNullException.ThrowIfNull(stored);

        _stored = stored.CreateDetachedCopy();
    }

    // Fills the page in from the stored broker — so switching connectors or reopening discards the edit.
    public void ResetFrom(MqttBroker broker)
    {
        ArgumentNullException.ThrowIfNull(broker);

        _stored = broker.CreateDetachedCopy();
        Name = broker.Name;
        // _host and _useTls are set directly, bypassing the setters, so a stored host is not read
        // again and the stored port is not moved by the TLS switch.
        _host = string.IsNullOrWhiteSpace(broker.Host) ? null : broker.Host;
        _refusedHost = string.Empty;
        _useTls = broker.UseTls;
        Port = broker.Port;
        Username = broker.Username;
        Password = broker.Password;
        // Loaded runs after the Password setter so the loaded credential is what
        // PasswordStayedBehind compares against.
        _passwordMemory.Loaded(broker.Password);
        ClientId = broker.ClientId;
        KeepAliveSeconds = broker.KeepAliveSeconds;
        Enabled = broker.Enabled;
        PublishTopicPrefix = broker.PublishTopicPrefix;
        PublishFormat = broker.PublishFormat;
        SparkplugGroupId = broker.SparkplugGroupId;

        // Enabled may have changed, so the drawn health is recomputed.
        RecalculateHealth();
    }

    /// <summary>Build an MQTT endpoint address from host + port — bracketing a bare IPv6 host so the colons it
    /// carries are not read as the port delimiter, and writing <c>mqtts://</c> where the handshake is TLS.</summary>
    internal static string AddressOf(string host, int port, bool useTls)
    {
        var authority = host.Contains(':')
            ? "[" + host + "]:" + port.ToString(CultureInfo.InvariantCulture)
            : host + ":" + port.ToString(CultureInfo.InvariantCulture);

        return useTls ? "mqtts://" + authority : "mqtt://" + authority;
    }
}
