using System.Security.Cryptography;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// A configured MQTT broker connection — name, host, port, TLS, credentials, client id,
/// keep-alive and publishing settings.
/// </summary>
public sealed class MqttBroker
{
    /// <summary>The MQTT broker port typically used on plain TCP connections.</summary>
    public const int DefaultPort = 1883;
 
    /// <summary>The conventional MQTT over TLS port.</summary>
    public const int DefaultTlsPort = 8883;

    /// <summary>The keep-alive interval used when no explicit value is configured.</summary>
    public const int DefaultKeepAliveSeconds = 60;

    /// <summary>The shortest keep-alive interval accepted.</summary>
    public const int MinimumKeepAliveSeconds = 5;

    /// <summary>The longest keep-alive interval accepted.</summary>
    public const int MaximumKeepAliveSeconds = 3_600;

    /// <summary>The longest client identifier accepted, in characters.</summary>
    public const int MaximumClientIdLength = 128;

    /// <summary>The smallest valid TCP port number.</summary>
    public const int MinimumPort = 1;

    /// <summary>The highest valid TCP port number.</summary>
    public const int MaximumPort = 65_535;

    /// <summary>
    /// Combined with the 14-digit suffix, a generated id is 24 characters, well under
    /// MaximumClientIdLength.
    /// </summary>
    private const string ClientIdPrefix = "FentatiaLab";
    /// <summary>
    /// This must stay even: the random part is half this many bytes, each written as two hex digits
    /// (7 bytes make 14 digits).
    /// </summary>
    private const int ClientIdSuffixLength = 14;

    /// <summary>
    /// Row identity only. The broker sees ClientId instead, which is unrelated to this value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
 
    /// <summary>Operator-assigned display name. Required.</summary>
    public required string Name { get; set; }
 
    /// <summary>
    /// Broker host name or IP address the client connects to.
    /// </summary>
    public string Host { get; set; } = string.Empty;
 
    /// <summary>
    /// TCP port the broker listens on. <see cref="DefaultPort"/> is the MQTT default
    /// and <see cref="DefaultTlsPort"/> the conventional MQTT over TLS port, but any 1–65 535
    /// value is valid.
    /// </summary>
    public int Port { get; set; } = DefaultPort;
 
    /// <summary>Whether the client connects over TLS (MQTTS).</summary>
    public bool UseTls { get; set; }
 
    /// <summary>
    /// Optional — null/empty means no username/password, i.e. an anonymous connection.
    /// A non-empty value enables username/password against the broker.
    /// </summary>
    public string? Username { get; set; }
    
    /// <summary>
    /// Optional — only meaningful when <see cref="Username"/> is non-empty.
    /// </summary>
    public string? Password { get; set; }
 
    /// <summary>
    /// Client identifier sent to the broker on connect. Stored as its own editable value,
    /// separate from <see cref="Id"/>: MQTT requires every client identifier connected to a
    /// broker to be unique, so each new broker and each copy gets a fresh one
    /// (<see cref="NewClientId"/>).
    /// </summary>
    public string ClientId { get; set; } = NewClientId();
 
    /// <summary>
    /// Seconds between the client's control packets when otherwise idle.
    /// </summary>
    public int KeepAliveSeconds { get; set; } = DefaultKeepAliveSeconds;
 
    /// <summary>
    /// Whether the broker connection is in use — on by default. An enabled broker needs a host
    /// (<see cref="CheckStorable"/>).
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The prefix put in front of published topics.</summary>
    public string? PublishTopicPrefix { get; set; }

    /// <summary>The format entries are published in.</summary>
    public MqttPublishFormat PublishFormat { get; set; }

    /// <summary>The Sparkplug group id published under.</summary>
    public string SparkplugGroupId { get; set; }
 
    /// <summary>The devices bound to this broker.</summary>
    public ICollection<Device> Devices { get; set; } = [];
 
    /// <summary>
    /// Parameterless constructor; Name is required, so callers must set it in the initializer.
    /// </summary>
    public MqttBroker() { }
 
    /// <summary>
    /// SetsRequiredMembers holds because CopyStateFrom always assigns Name.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public MqttBroker(MqttBroker source)
    {
        // CopyStateFrom throws on a null source before any field is set.
        CopyStateFrom(source);
        // Must come after CopyStateFrom, which copied the source's id; two connections with one
        // client id would be disconnected by the broker in turn.
        ClientId = NewClientId();
    }

    public static Task<IReadOnlyList<MqttBroker>> LoadAllAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.GetMqttBrokersAsync(cancellationToken);

    public static Task<MqttBroker?> LoadAsync(Guid id, IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.GetMqttBrokerAsync(id, cancellationToken);

    public Task CreateAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.AddMqttBrokerAsync(this, cancellationToken);

    public Task SaveAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.UpdateMqttBrokerAsync(this, cancellationToken);

    public Task DeleteAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
        => repository.DeleteMqttBrokerAsync(Id, cancellationToken);

    /// <summary>Copies the source's settings except its <see cref="Id"/>.</summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Name))]
    public void CopyStateFrom(MqttBroker source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        Host = source.Host;
        Port = source.Port;
        UseTls = source.UseTls;
        Username = source.Username;
        Password = source.Password;
        // The client id is copied as is; only the copy constructor replaces it afterwards.
        ClientId = source.ClientId;
        KeepAliveSeconds = source.KeepAliveSeconds;
        Enabled = source.Enabled;
        PublishTopicPrefix = source.PublishTopicPrefix;
        PublishFormat = source.PublishFormat;
        SparkplugGroupId = source.SparkplugGroupId;
    }

    /// <summary>A copy that keeps the broker's identity and client id.</summary>
    public MqttBroker CreateDetachedCopy() => new(this) { Id = Id, ClientId = ClientId };
 
    /// <summary>
    /// The conventional port for this transport — <see cref="DefaultTlsPort"/> over TLS,
    /// otherwise <see cref="DefaultPort"/> — though <see cref="Port"/> is editable independently
    /// (this is the placeholder/suggested default, not a derived value).
    /// </summary>
    public static int ConventionalPort(bool useTls) => useTls ? DefaultTlsPort : DefaultPort;
 
    /// <summary>
    /// A fresh default <see cref="ClientId"/>: the fixed prefix followed by 14 uppercase
    /// hexadecimal digits from a cryptographic random source. It is never derived from
    /// <see cref="Id"/>.
    /// </summary>
    public static string NewClientId()
        => ClientIdPrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(ClientIdSuffixLength / 2));
 
    /// <summary>
    /// The first structural problem with this broker's configured values: the port's range, the
    /// keep-alive's bounds, the client identifier, the host's shape, the publish prefix, the
    /// Sparkplug group id, and the host an enabled broker needs. A disabled broker may be stored
    /// without a host.
    /// </summary>
    public ConnectorRefusal? CheckStorable()
    {
        // Ranges are checked before the text fields, so the first refusal reported is a numeric
        // one.
        if (Port is < MinimumPort or > MaximumPort)
            return ConnectorRefusal.For(ConnectorRefusalReason.PortOutOfRange, MinimumPort, MaximumPort);
        if (KeepAliveSeconds is < MinimumKeepAliveSeconds or > MaximumKeepAliveSeconds)
            return ConnectorRefusal.For(
                ConnectorRefusalReason.MqttKeepAliveOutOfRange,
                MinimumKeepAliveSeconds,
                MaximumKeepAliveSeconds);
        // Validated on the raw value; Normalize trims beforehand so surrounding spaces do not
        // count toward the 128 limit.
        if (!IsUsableClientId(ClientId))
            return ConnectorRefusal.For(ConnectorRefusalReason.MqttClientIdInvalid, MaximumClientIdLength);
        // The host's shape is checked even when the host is empty or the broker is disabled;
        // whether empty passes is decided by CheckHost.
        if (MqttEndpoint.CheckHost(Host) is { } host) return host;
        if (MqttPublishTopic.Check(PublishTopicPrefix) is not null)
            return ConnectorRefusal.For(ConnectorRefusalReason.MqttPublishPrefixInvalid);
        // The group id is trimmed for the message only; Normalize is expected to have run first.
        if (!SparkplugPublishName.IsValidGroupId(SparkplugGroupId))
            return ConnectorRefusal.For(ConnectorRefusalReason.SparkplugIdInvalid, SparkplugGroupId.Trim());
        // Only an enabled broker needs a host, so a disabled one can be saved half-configured.
        if (Enabled && Host.Length == 0)
            return ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerHostRequired);
        return null;
    }
 
    /// <summary>
    /// Trims <see cref="Name"/>, <see cref="Host"/>, <see cref="Username"/> and <see cref="ClientId"/>,
    /// turns an empty <see cref="Username"/> or <see cref="Password"/> into null, and normalizes
    /// the publish prefix and the Sparkplug group id — applied before validation and persistence.
    /// </summary>
    public void Normalize()
    {
        // Null becomes empty, so later Length checks never meet null.
        Name = Name?.Trim() ?? string.Empty;
        Host = MqttEndpoint.BareHost(Host);
        // Whitespace-only usernames become null, which means an anonymous connection.
        Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim();
        // The password is not trimmed, since spaces may be part of it; only an empty password
        // becomes null.
        Password = string.IsNullOrEmpty(Password) ? null : Password;
        ClientId = ClientId?.Trim() ?? string.Empty;
        PublishTopicPrefix = MqttPublishTopic.NormalizePrefix(PublishTopicPrefix);
        SparkplugGroupId = SparkplugPublishName.NormalizeGroupId(SparkplugGroupId);
    }
 
    /// <summary>
    /// Whether the candidate is a usable client identifier — not blank, at most
    /// <see cref="MaximumClientIdLength"/> characters once trimmed, and free of control characters.
    /// </summary>
    public static bool IsUsableClientId(string? clientId)
        => !string.IsNullOrWhiteSpace(clientId)
            && clientId.Trim().Length <= MaximumClientIdLength
            && !clientId.Any(char.IsControl);
}
