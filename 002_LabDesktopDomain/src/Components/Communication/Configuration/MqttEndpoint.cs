using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// An MQTT endpoint: where the broker is, and the addressing scheme in use on the device.
///
/// <para>Two devices reaching the same broker share one session when everything that
/// shapes it agrees (<see cref="SharesSessionWith"/>), and get sessions of their own
/// when any of it differs. <see cref="BrokerId"/> names the broker by a stable
/// <see cref="Guid"/>, not by its name.</para>
/// </summary>
public sealed class MqttEndpoint
{
    /// <summary>The scheme of an MQTT endpoint's address.</summary>
    public const string Scheme = "mqtt";

    /// <summary>The plain scheme's settings token.</summary>
    private const string PlainToken = "plain";

    /// <summary>The Sparkplug B scheme's settings token.</summary>
    private const string SparkplugToken = "sparkplug";

    /// <summary>The longest a silence timeout may be, in seconds (24 hours).</summary>
    public const int MaximumSilenceTimeoutSeconds = 86400;

    /// <summary>Builds one from validated parts.</summary>
    private MqttEndpoint(
        Guid brokerId, string host, int port, bool useTls, string clientId, int keepAliveSeconds,
        MqttDeviceMode mode, string? groupId, string? edgeNodeId, string? deviceId, int silenceTimeoutSeconds)
    {
        BrokerId = brokerId;
        Host = host; Port = port; UseTls = useTls;
        ClientId = clientId; KeepAliveSeconds = keepAliveSeconds;
        Mode = mode;
        GroupId = groupId; EdgeNodeId = edgeNodeId; DeviceId = deviceId;
        SilenceTimeoutSeconds = silenceTimeoutSeconds;
    }

    /// <summary>The broker, named by a stable <b>system</b> id — not by its name.</summary>
    public Guid BrokerId { get; }

    public string            Host      { get; }
    public int               Port      { get; }
    public bool              UseTls    { get; }
    public string            ClientId  { get; }
    public int               KeepAliveSeconds { get; }

    public MqttDeviceMode Mode { get; }

    /// <summary>
    /// Seconds with no message from the broker after which the station drops the session
    /// and reconnects. Zero never drops it. Carried only by the plain scheme, and outside
    /// the session key.
    /// </summary>
    public int SilenceTimeoutSeconds { get; }

    // Sparkplug identity, carried only with its own scheme.
    public string? GroupId    { get; }
    public string? EdgeNodeId { get; }
    public string? DeviceId   { get; }

    /// <summary>True when this names the Sparkplug B scheme.</summary>
    public bool IsSparkplug => Mode == MqttDeviceMode.SparkplugB;

    /// <summary>The one form of <see cref="Host"/>:<see cref="Port"/> the station speaks.</summary>
    public string BrokerAuthority => Authority(Host, Port);

    /// <summary>
    /// The <c>{group}/{node}/{device}</c> prefix of a Sparkplug tag address, or empty
    /// text for the plain scheme.
    /// </summary>
    public string SparkplugScope => IsSparkplug
        ? DeviceId is null ? $"{GroupId}/{EdgeNodeId}" : $"{GroupId}/{EdgeNodeId}/{DeviceId}"
        : string.Empty;

    /// <summary>
    /// Reads the endpoint back out of a device and its broker. A device whose endpoint
    /// cannot be formed has it refused here.
    /// </summary>
    public static MqttEndpoint For(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        MqttBroker broker = device.MqttBroker
            ?? throw new InvalidOperationException("An MQTT device must reference a loaded broker.");
        return Create(
            broker.Id, broker.Host, broker.Port, broker.UseTls, broker.ClientId, broker.KeepAliveSeconds,
            device.MqttMode, device.SparkplugGroupId, device.SparkplugEdgeNodeId, device.SparkplugDeviceId,
            device.MqttSilenceTimeoutSeconds);
    }

    /// <summary>
    /// The refusal for a silence timeout outside the allowed range, or <c>null</c> when
    /// the value is usable.
    /// </summary>
    public static ConnectorRefusal? CheckSilenceTimeout(int silenceTimeoutSeconds) => silenceTimeoutSeconds is < 0 or > MaximumSilenceTimeoutSeconds
        ? ConnectorRefusal.For(ConnectorRefusalReason.MqttSilenceTimeoutOutOfRange, MaximumSilenceTimeoutSeconds) : null;

    /// <summary>
    /// Builds an endpoint from its parts. Every part is validated here, and a refusal
    /// names what was wrong. <paramref name="brokerId"/> is the broker's system id.
    /// </summary>
    public static MqttEndpoint Create(
        Guid brokerId, string host, int port, bool useTls, string clientId, int keepAliveSeconds,
        MqttDeviceMode mode, string? groupId = null, string? edgeNodeId = null, string? deviceId = null, int silenceTimeoutSeconds = 0)
    {
        // An empty id is refused before any host check, so a missing broker never reaches the
        // address rules.
        if (brokerId == Guid.Empty)
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerIdRequired));
        // The host is checked only after brackets and whitespace are taken off, so "[::1]" and
        // "::1" validate alike and the bare form is what gets stored.
        string bare = BareHost(host);
        ConnectorRefusal? hostRefusal = CheckHost(bare);
        if (hostRefusal is not null) throw new ConnectorInputRefusalException(hostRefusal);
        // An empty host passes the host check with no refusal, so emptiness has to be refused
        // separately, after the check.
        if (bare.Length == 0)
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerHostRequired));
        // Port 0 is refused here, but ReadHost never yields it either, so both paths agree on
        // 1..65535.
        if (port is < 1 or > 65535)
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.PortOutOfRange, 1, 65535));
        if (keepAliveSeconds is < 5 or > 3600)
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.MqttKeepAliveOutOfRange, 5, 3600));
        // The refusal carries 128 as the length limit shown to the user; the rule itself is
        // whatever MqttBroker.IsUsableClientId applies.
        if (!MqttBroker.IsUsableClientId(clientId))
        {
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.MqttClientIdInvalid, 128));
        }

        // The identity actually used on the wire — fields the mode does not carry are
        // dropped.
        string? group = null, node = null, device2 = null;
        int silence = 0;
        // Fields the mode does not carry are left null or zero, so two endpoints that differ only
        // in ignored input compare and serialise identically.
        if (mode == MqttDeviceMode.SparkplugB)
        {
            group   = RequireSparkplugId(groupId,    ConnectorRefusalReason.SparkplugGroupRequired);
            node    = RequireSparkplugId(edgeNodeId, ConnectorRefusalReason.SparkplugEdgeNodeRequired);
            device2 = OptionalSparkplugId(deviceId);
        }
        else if (mode == MqttDeviceMode.Plain)
        {
            // Only the plain scheme validates the silence timeout; under Sparkplug any value
            // passed in is discarded without a check.
            ConnectorRefusal? silenceRefusal = CheckSilenceTimeout(silenceTimeoutSeconds);
            if (silenceRefusal is not null)
                throw new ConnectorInputRefusalException(silenceRefusal);
            silence = silenceTimeoutSeconds;
        }
        else throw new ArgumentOutOfRangeException(nameof(mode), mode, null);

        // The client id is trimmed only here, after validation, so a stored id never has
        // surrounding whitespace and ToString round-trips it unchanged.
        return new MqttEndpoint(brokerId, bare, port, useTls, clientId.Trim(), keepAliveSeconds,
            mode, group, node, device2, silence);
    }

    /// <summary>A host trimmed, with the brackets of an IPv6 literal taken off.</summary>
    public static string BareHost(string? host)
    {
        string trimmed = host?.Trim() ?? string.Empty;
        // Length above 2 keeps "[]" as it is; that text then fails CheckHost on its brackets
        // instead of becoming an empty host.
        return trimmed.Length > 2 && trimmed[0] == '[' && trimmed[^1] == ']' ? trimmed[1..^1] : trimmed;
    }

    /// <summary>
    /// The refusal for a host that cannot be read as a broker host — whitespace, control
    /// characters, URI delimiters, or colons that do not form an IP address — or
    /// <c>null</c> when it is usable or empty.
    /// </summary>
    public static ConnectorRefusal? CheckHost(string? host)
    {
        string bare = BareHost(host);
        if (bare.Length == 0) return null;
        // A colon is allowed only when the whole host parses as an IP address, e.g. "fe80::1"
        // passes while "broker:1883" is refused, since a port belongs in its own field.
        bool unreadable = bare.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))
            || bare.IndexOfAny(['/', '?', '#', '@', '[', ']']) >= 0
            || (bare.Contains(':') && !IPAddress.TryParse(bare, out _));
        // The refusal quotes the trimmed input with its brackets, not the bare host, so the user
        // sees what they typed.
        return unreadable ? ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerHostNotRead, host!.Trim()) : null;
    }

    /// <summary>
    /// The scheme a host may be written in and what it means. <c>tcp</c> and <c>mqtt</c>
    /// name the plain transport, the other three encrypt it.
    /// </summary>
    private static readonly (string Scheme, bool UseTls)[] HostSchemes =
    [
        ("mqtt", false),
        ("tcp", false),
        ("mqtts", true),
        ("ssl", true),
        ("tls", true),
    ];

    /// <summary>
    /// A host read out of a broker <b>address</b> — which may be a bare host, a
    /// <c>host:port</c>, a bracketed IPv6 literal, or an MQTT URI (<c>mqtts://</c>,
    /// <c>ssl://</c>, …). A URI scheme states whether the transport is encrypted.
    /// Empty text reads as no host and no refusal.
    /// </summary>
    public static MqttBrokerHostReading ReadHost(string? text)
    {
        string input = text?.Trim() ?? string.Empty;
        MqttBrokerHostReading Refused() => new(string.Empty, null, null,
            ConnectorRefusal.For(ConnectorRefusalReason.MqttBrokerHostNotRead, input));

        // Empty input is not a fault: no host, no port, no TLS choice and no refusal.
        if (input.Length == 0) return new(string.Empty, null, null, null);

        bool? useTls = null;
        string rest = input;
        // useTls stays null without a scheme, so the caller's own TLS setting is left alone; only
        // an explicit scheme decides it.
        int schemeAt = input.IndexOf("://", StringComparison.Ordinal);
        if (schemeAt >= 0)
        {
            var scheme = input[..schemeAt];
            (string name, bool tls) = HostSchemes.FirstOrDefault(candidate
                => string.Equals(candidate.Scheme, scheme, StringComparison.OrdinalIgnoreCase));
            // An unknown scheme leaves the tuple at its default, whose null name marks that no
            // scheme matched.
            if (name == null) return Refused();            // an address, but not one this station speaks
            useTls = tls;
            rest = input[(schemeAt + 3)..];
            if (rest.EndsWith('/')) rest = rest[..^1];     // one trailing slash is how a host is commonly quoted
        }
        if (rest.Length == 0 || rest.IndexOfAny(['/', '?', '#', '@']) >= 0)
            return Refused();                              // a path, a query, or userinfo is not a broker

        string hostName;
        int? port = null;
        if (rest.StartsWith('['))
        {
            // A bracketed IPv6 literal, with or without the port the brackets exist to
            // make unambiguous: "host:port" is otherwise indistinguishable from a bare
            // IPv6 address, whose colons are its own.
            int close = rest.IndexOf(']');
            // close below 2 refuses both a missing ']' (-1) and the empty "[]" (1).
            if (close < 2) return Refused();
            hostName = rest[1..close];
            string remainder = rest[(close + 1)..];
            if (remainder.Length > 0)
            {
                if (!remainder.StartsWith(':') || !TryReadPort(remainder[1..], out int brackedPort))
                    return Refused();
                port = brackedPort;
            }
        }
        else if (rest.Count(character => character == ':') == 1)
        {
            int colon = rest.IndexOf(':');
            hostName = rest[..colon];
            if (!TryReadPort(rest[(colon + 1)..], out int reachablePort)) return Refused();
            port = reachablePort;
        }
        else hostName = rest;   // unbracketed: colons in it are IPv6's own

        // The host is checked after the port is split off, so "broker:" fails on its empty port
        // and ":1883" fails on its empty host.
        if (CheckHost(hostName) is not null || hostName.Length == 0)
            return Refused();
        return new(hostName, port, useTls, null);
    }

    /// <summary>A port number in its full range.</summary>
    private static bool TryReadPort(string text, out int port)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 1 and <= 65535;

    /// <summary>
    /// <paramref name="host"/>:<paramref name="port"/>, with an IPv6 literal
    /// bracketed — the spelling <see cref="ReadHost"/> reads back.
    /// </summary>
    private static string Authority(string host, int port)
        => host.Contains(':') ? $"[{host}]:{port.ToString(CultureInfo.InvariantCulture)}" : $"{host}:{port.ToString(CultureInfo.InvariantCulture)}";

    private static string RequireSparkplugId(string? id, ConnectorRefusalReason missing)
    {
        string trimmed = id?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(missing));
        if (!MqttTopic.IsSparkplugId(trimmed))
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.SparkplugIdInvalid, trimmed));
        return trimmed;
    }

    private static string? OptionalSparkplugId(string? id)
    {
        string trimmed = id?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return null;
        if (!MqttTopic.IsSparkplugId(trimmed))
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(
                ConnectorRefusalReason.SparkplugIdInvalid, trimmed));
        return trimmed;
    }

    /// <summary>Reads an endpoint back out of the address <see cref="ToString"/> writes.</summary>
    public static MqttEndpoint Parse(string? value)
    {
        string input = value?.Trim() ?? string.Empty;
        string prefix = $"{Scheme}://";
        if (!input.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Expected an mqtt endpoint.");
        string rest = input[prefix.Length..];
        int q = rest.IndexOf('?');
        if (q < 0) throw new FormatException("Expected an MQTT endpoint in the format mqtt://brokerId?host=...&port=...&tls=0&keepAlive=60&clientId=...&mode=plain.");

        // The "N" format is 32 hex digits with no hyphens, which is exactly what ToString writes
        // with {BrokerId:N}.
        if (!Guid.TryParseExact(rest[..q], "N", out Guid brokerId) || brokerId == Guid.Empty)
            throw new FormatException($"'{rest[..q]}' is not a valid stable broker id.");

        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string token in rest[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int e = token.IndexOf('=');
            if (e <= 0) throw new FormatException($"'{token}' is not a setting of an MQTT endpoint.");
            // A repeated key keeps its last value instead of failing.
            parts[token[..e]] = Uri.UnescapeDataString(token[(e + 1)..]);
        }

        string Required(string key)
            => parts.TryGetValue(key, out string? value) ? value : throw new FormatException($"The MQTT endpoint names no {key}.");
        int Number(string key)
            => int.TryParse(Required(key), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                ? number : throw new FormatException($"'{Required(key)}' is not a valid {key}.");

        // Mode tokens are matched case-sensitively even though keys are not, because ToString
        // always writes them in lower case.
        var mode = Required("mode") switch
        {
            PlainToken     => MqttDeviceMode.Plain,
            SparkplugToken => MqttDeviceMode.SparkplugB,
            string t => throw new FormatException($"'{t}' is not an MQTT device mode."),
        };
        bool useTls = Required("tls") switch
        {
            "1" => true, "0" => false, string t => throw new FormatException($"'{t}' is not a transport choice."),
        };

        try
        {
            return Create(brokerId, Required("host"), Number("port"), useTls, Required("clientId"), Number("keepAlive"), mode,
                parts.GetValueOrDefault("group"), parts.GetValueOrDefault("node"), parts.GetValueOrDefault("device"),
                parts.ContainsKey("silence") ? Number("silence") : 0);
        }
        catch (ArgumentException ex) { throw new FormatException(ex.Message, ex); }
    }

    public static bool TryParse(string? value, out MqttEndpoint endpoint)
    {
        try { endpoint = Parse(value); return true; }
        catch (FormatException) { endpoint = null!; return false; }
    }

    public override string ToString()
    {
        string address = $"{Scheme}://{BrokerId:N}?host={Escape(Host)}&port={Port.ToString(CultureInfo.InvariantCulture)}&tls={(UseTls ? "1" : "0")}" +
                         $"&keepAlive={KeepAliveSeconds.ToString(CultureInfo.InvariantCulture)}&clientId={Escape(ClientId)}&mode={(IsSparkplug ? SparkplugToken : PlainToken)}";
        // Leaving out a zero timeout keeps the address of a plain endpoint without one the same as
        // an address with no silence setting at all.
        if (SilenceTimeoutSeconds > 0)
            address += $"&silence={SilenceTimeoutSeconds.ToString(CultureInfo.InvariantCulture)}";
        if (IsSparkplug)
        {
            // Under Sparkplug, Create has already guaranteed the group and node are present, which
            // is why the null-forgiving operators hold here.
            address += $"&group={Escape(GroupId!)}&node={Escape(EdgeNodeId!)}";
            if (DeviceId is not null) address += $"&device={Escape(DeviceId)}";
        }
        return address;
    }

    /// <summary>
    /// True when both endpoints ride <i>one</i> broker session — the same broker,
    /// authority, transport, client identity and keep-alive. A differing client id is
    /// a genuinely different session.
    ///
    /// <para><see cref="Mode"/> is deliberately <i>not</i> part of it: it shapes how a
    /// metric's bytes are read, not the session.</para>
    /// </summary>
    public bool SharesSessionWith(MqttEndpoint other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The host is compared ignoring case, since host names are case-insensitive; the client id
        // is compared ordinally, because the broker tells sessions apart by its exact bytes.
        return BrokerId            == other.BrokerId
            && string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase)
            && Port             == other.Port
            && UseTls           == other.UseTls
            && string.Equals(ClientId, other.ClientId, StringComparison.Ordinal)
            && KeepAliveSeconds == other.KeepAliveSeconds;
    }

    private static string Escape(string value) => Uri.EscapeDataString(value);
}
