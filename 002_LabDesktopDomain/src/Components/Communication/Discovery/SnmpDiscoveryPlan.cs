using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// SNMP-specific options for one device discovery walk: the agent's host and
/// port plus an explicit version, security level, auth/privacy protocols,
/// timeout, retry count, community / USM user name / auth password / privacy
/// password, and the numeric OID roots the walk covers. Built either from a
/// typed agent (<see cref="ForAgent(SnmpDiscoveryOptions)"/>) or from a
/// remembered device (<see cref="ForDevice(Device, SnmpDiscoveryOptions)"/>).
/// </summary>
public sealed record SnmpDiscoveryPlan : DeviceDiscoveryOptions
{
    private SnmpDiscoveryPlan(string host, int port, SnmpVersion version,
        SnmpSecurityLevel securityLevel, SnmpAuthProtocol authProtocol,
        SnmpPrivacyProtocol privacyProtocol, int timeoutMs,
        int retries, string community, string userName, string authPassword,
        string privacyPassword, Guid? deviceId, string? deviceName,
        IReadOnlyList<string> roots)
    {
        Host = host; Port = port; Version = version;
        SecurityLevel = securityLevel; AuthProtocol = authProtocol; PrivacyProtocol = privacyProtocol;
        TimeoutMs = timeoutMs; Retries = retries; Community = community; UserName = userName;
        AuthPassword = authPassword; PrivacyPassword = privacyPassword;
        DeviceId = deviceId; DeviceName = deviceName; Roots = roots;
    }

    /// <summary>
    /// The agent's host — a hostname, IPv4, or (unbracketed) IPv6 literal.
    /// </summary>
    /// <example><c>"10.7.7.5"</c>, <c>"host.example"</c>, <c>"2001:db8::5"</c>.</example>
    public string Host { get; }

    /// <summary>
    /// The agent's UDP port (1–65535).
    /// </summary>
    /// <remarks>
    /// <see cref="ForAgent(SnmpDiscoveryOptions)"/> refuses an out-of-range port
    /// (<see cref="ConnectorRefusalReason.SnmpDiscoveryPortOutOfRange"/>);
    /// <see cref="ForDevice(Device, SnmpDiscoveryOptions)"/> uses 161 when the
    /// device's address carries no positive port.
    /// </remarks>
    public int Port { get; }

    /// <summary>
    /// The protocol version — see <see cref="SnmpVersion"/>.
    /// </summary>
    public SnmpVersion Version { get; }

    /// <summary>
    /// The v3 security level; <see cref="SnmpSecurityLevel.NoAuthNoPriv"/>
    /// for a typed agent.
    /// </summary>
    public SnmpSecurityLevel SecurityLevel { get; }

    /// <summary>
    /// The v3 authentication protocol; <see cref="SnmpAuthProtocol.Sha1"/>
    /// for a typed agent.
    /// </summary>
    public SnmpAuthProtocol AuthProtocol { get; }

    /// <summary>
    /// The v3 privacy protocol; <see cref="SnmpPrivacyProtocol.Aes128"/>
    /// for a typed agent.
    /// </summary>
    public SnmpPrivacyProtocol PrivacyProtocol { get; }

    /// <summary>
    /// Per-request timeout in milliseconds (2000 for a typed agent).
    /// </summary>
    public int TimeoutMs { get; }

    /// <summary>
    /// Retransmissions per request (1 for a typed agent).
    /// </summary>
    public int Retries { get; }

    /// <summary>
    /// The v1/v2c community string; <c>null</c> when <see cref="Version"/> is
    /// <see cref="SnmpVersion.V3"/>.
    /// </summary>
    public string Community { get; }

    /// <summary>
    /// The v3 USM user name; <c>null</c> when <see cref="Version"/> is v1/v2c.
    /// </summary>
    public string UserName { get; }

    /// <summary>
    /// The v3 auth-protocol password; <c>null</c> when <see cref="Version"/>
    /// is v1/v2c.
    /// </summary>
    public string AuthPassword { get; }

    /// <summary>
    /// The v3 privacy-protocol password; <c>null</c> when <see cref="Version"/>
    /// is v1/v2c.
    /// </summary>
    public string PrivacyPassword { get; }

    /// <summary>
    /// The picked device's key (<see cref="Device.Id"/>) — the one a
    /// remembered device's draft inherits, so the save updates that device
    /// instead of inserting a sibling. Null for a typed agent.
    /// </summary>
    public Guid? DeviceId { get; }

    /// <summary>
    /// The device's name. Null for a typed agent.
    /// </summary>
    public string? DeviceName { get; }

    /// <summary>
    /// The numeric OID roots the walk covers, with nested roots collapsed
    /// into their parent.
    /// </summary>
    public IReadOnlyList<string> Roots { get; }

    /// <summary>
    /// The walk's full endpoint form — <see cref="SnmpEndpoint.Build"/>.
    /// </summary>
    public string Endpoint => SnmpEndpoint.Build(
        Host, Port, Version, SecurityLevel, AuthProtocol, PrivacyProtocol,
        TimeoutMs, Retries);

    /// <summary>
    /// The "Host:Port" authority form — <c>"10.7.7.5:161"</c>,
    /// <c>"[2001:db8::5]:161"</c>.
    /// </summary>
    public string Authority => Host.Contains(':', StringComparison.Ordinal)
        ? $"[{Host}]:{Port.ToString(CultureInfo.InvariantCulture)}"
        : $"{Host}:{Port.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The plan for a typed agent: host + port from the agent's address (the
    /// address's own port wins over <see cref="SnmpDiscoveryOptions.Port"/>),
    /// version and community from <paramref name="options"/>, no-auth/no-privacy
    /// v3 settings, a 2000 ms timeout and one retry.
    /// </summary>
    /// <exception cref="ConnectorInputRefusalException">
    /// <list type="bullet">
    /// <item>v3 → <see cref="ConnectorRefusalReason.SnmpDiscoveryV3NeedsDevice"/>;</item>
    /// <item><c>host</c> empty → <see cref="ConnectorRefusalReason.SnmpDiscoveryHostRequired"/>;</item>
    /// <item><c>host</c> unreadable → <see cref="ConnectorRefusalReason.SnmpDiscoveryHostUnreadable"/>;</item>
    /// <item><c>port</c> out of range → <see cref="ConnectorRefusalReason.SnmpDiscoveryPortOutOfRange"/>;</item>
    /// <item>community missing or rejected → <see cref="ConnectorRefusalReason.SnmpDiscoveryCommunityRequired"/>.</item>
    /// </list>
    /// </exception>
    public static SnmpDiscoveryPlan ForAgent(SnmpDiscoveryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A typed agent carries no user name or passwords, so v3 is refused up front and needs a
        // remembered device.
        if (options.Version == SnmpVersion.V3)
        {
            throw Refused(ConnectorRefusalReason.SnmpDiscoveryV3NeedsDevice);
        }

        // The address is read before the emptiness check, but the emptiness check runs first among
        // the refusals, so a blank host reports "required" rather than "unreadable".
        var addressReading = DeviceHostAddress.Read(
            DriverKind.Snmp, options.Host);
        if (string.IsNullOrWhiteSpace(options.Host))
        {
            throw Refused(ConnectorRefusalReason.SnmpDiscoveryHostRequired);
        }
        // A reading that is not refused can still carry an empty host, which is treated as
        // unreadable as well.
        if (addressReading.IsRefused || addressReading.Host.Length == 0)
        {
            throw Refused(
                ConnectorRefusalReason.SnmpDiscoveryHostUnreadable, options.Host.Trim());
        }

        // A port written in the address itself wins; the options' port is only the fallback, and
        // either one must fall in 1–65535.
        var port = addressReading.Port ?? options.Port;
        if (port is < 1 or > 65535)
        {
            throw Refused(ConnectorRefusalReason.SnmpDiscoveryPortOutOfRange);
        }

        if (string.IsNullOrEmpty(options.Community))
        {
            throw Refused(ConnectorRefusalReason.SnmpDiscoveryCommunityRequired);
        }

        // The community is passed through the same endpoint check a saved device would face, with
        // the fixed typed-agent settings, so a community that check rejects is refused with the
        // same reason as a missing one.
        if (SnmpEndpoint.Check(
                options.Version, SnmpSecurityLevel.NoAuthNoPriv,
                options.Community,
                null, null, null,
                2000, 1)
            != default)
        {
            throw Refused(ConnectorRefusalReason.SnmpDiscoveryCommunityRequired);
        }

        // The host is stored unbracketed; Authority adds brackets back when needed, so they never
        // appear twice.
        return new SnmpDiscoveryPlan(
            Unbracketed(addressReading.Host), port,
            options.Version, SnmpSecurityLevel.NoAuthNoPriv,
            SnmpAuthProtocol.Sha1, SnmpPrivacyProtocol.Aes128,
            2000, 1,
            options.Community, userName: null,
            authPassword: null, privacyPassword: null,
            deviceId: null, deviceName: null, RootsOf(options));
    }

    /// <summary>
    /// The plan for a remembered device: resolves its agent address through
    /// <see cref="DeviceHostAddress.Resolve"/>, runs
    /// <see cref="SnmpEndpoint.Check(Device)"/> and
    /// <see cref="SnmpEndpoint.MissingCredential(Device)"/>, and carries the
    /// device's version, security settings, timeout and retries as they are.
    /// Under v3 the user name (trimmed), auth password and privacy password
    /// travel and the community does not; under v1/v2c only the community
    /// travels. The device's id and name ride along.
    /// </summary>
    /// <exception cref="ConnectorInputRefusalException">
    /// <list type="bullet">
    /// <item><c>device.DriverKind != DriverKind.Snmp</c> →
    /// <see cref="ConnectorRefusalReason.SnmpDiscoveryDeviceMissing"/>;</item>
    /// <item>no agent address, or an endpoint/credential problem →
    /// <see cref="ConnectorRefusalReason.SnmpDiscoveryDeviceIncomplete"/>.</item>
    /// </list>
    /// </exception>
    public static SnmpDiscoveryPlan ForDevice(
        Device device, SnmpDiscoveryOptions options)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(options);
        if (device.DriverKind != DriverKind.Snmp)
        {
            throw Refused(ConnectorRefusalReason.SnmpDiscoveryDeviceMissing);
        }

        var addressReading = DeviceHostAddress.Resolve(
            device.DriverKind, device.Host, device.Port, device.ResourcePath);
        // An empty resolved host means the device has no usable agent address; the device name
        // travels with the refusal.
        if (addressReading.Host.Length == 0)
        {
            throw Refused(
                ConnectorRefusalReason.SnmpDiscoveryDeviceIncomplete, device.Name);
        }

        // Either an endpoint problem or a missing credential makes the device incomplete; both
        // report the same reason.
        if (SnmpEndpoint.Check(device) != default
            || SnmpEndpoint.MissingCredential(device) != default)
        {
            throw Refused(
                ConnectorRefusalReason.SnmpDiscoveryDeviceIncomplete, device.Name);
        }

        // A missing, zero or negative port falls back to 161.
        var port = addressReading.Port is > 0 ? addressReading.Port.Value : 161;
        return new SnmpDiscoveryPlan(
            Unbracketed(addressReading.Host), port,
            device.SnmpVersion, device.SnmpSecurityLevel,
            device.SnmpAuthProtocol, device.SnmpPrivacyProtocol,
            device.SnmpTimeoutMs, device.SnmpRetries,
            device.SnmpVersion == SnmpVersion.V3 ? null : device.SnmpCommunity,
            device.SnmpVersion == SnmpVersion.V3
                ? device.Username?.Trim()
                : null,
            device.SnmpVersion == SnmpVersion.V3 ? device.Password : null,
            device.SnmpVersion == SnmpVersion.V3
                ? device.SnmpPrivacyPassword
                : null,
            device.Id, device.Name, RootsOf(options));
    }

    /// <summary>
    /// Writes the plan's identity and credentials onto
    /// <paramref name="candidate"/>: the device id when the plan has one, then
    /// under v3 the user name, auth password and privacy password, otherwise
    /// the community.
    /// </summary>
    public void ApplyTo(Device candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // A typed agent has no id, so the candidate keeps its own and is saved as a new device; a
        // remembered device's id makes the save update that device.
        if (DeviceId is { } id)
        {
            candidate.Id = id;
        }
        // Only the active version's credentials are written; fields for the other version on the
        // candidate are left as they were.
        if (Version == SnmpVersion.V3)
        {
            candidate.Username = UserName;
            candidate.Password = AuthPassword;
            candidate.SnmpPrivacyPassword = PrivacyPassword;
        }
        else
        {
            candidate.SnmpCommunity = Community;
        }
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"SnmpDiscoveryPlan {{ Agent = {Authority}, Version = {Version}, " +
        $"Device = {DeviceName ?? "(typed)"}, " +
        $"Roots = {string.Join(", ", Roots)}, " +
        $"HasCommunity = {!string.IsNullOrEmpty(Community)}, " +
        $"HasUser = {!string.IsNullOrEmpty(UserName)} }}";

    /// <summary>
    /// The plan's roots from <paramref name="options"/>: the catalogue roots
    /// of <see cref="SnmpDiscoveryOptions.Subtrees"/> that parse, then
    /// <see cref="SnmpDiscoveryOptions.ExtraSubtree"/> if set (refused with
    /// <see cref="ConnectorRefusalReason.SnmpDiscoverySubtreeInvalid"/> when it
    /// doesn't parse). Nothing to walk is refused with
    /// <see cref="ConnectorRefusalReason.SnmpDiscoveryNothingToWalk"/>. A root
    /// under one already kept is dropped; a root containing kept ones
    /// displaces them.
    /// </summary>
    private static IReadOnlyList<string> RootsOf(SnmpDiscoveryOptions options)
    {
        // Catalogue roots that fail to parse are dropped silently here, unlike the extra subtree,
        // which is refused; an empty list is caught by the count check below.
        var roots = SnmpObjectCatalogue.Roots(options.Subtrees)
            .Select(root => SnmpOid.TryParseSubtree(root, out var parsed)
                ? parsed : null)
            .OfType<SnmpOid>()
            .ToList();
        if (!string.IsNullOrWhiteSpace(options.ExtraSubtree))
        {
            if (!SnmpOid.TryParseSubtree(options.ExtraSubtree, out var extra))
            {
                throw Refused(
                    ConnectorRefusalReason.SnmpDiscoverySubtreeInvalid,
                    options.ExtraSubtree.Trim());
            }
            roots.Add(extra);
        }
        // Reached when no catalogue root parsed and no extra subtree was given; a walk with no
        // roots is refused rather than run.
        if (roots.Count is 0)
        {
            throw Refused(
                ConnectorRefusalReason.SnmpDiscoveryNothingToWalk);
        }

        var kept = new List<SnmpOid>();
        foreach (var root in roots)
        {
            // A root nested under one already kept adds nothing to the walk, so it is skipped;
            // order matters only for which duplicate survives, and the result covers the same tree
            // whichever order the catalogue yields.
            if (!kept.Any(other => root.IsUnder(other)))
            {
                // A broader root displaces narrower ones kept earlier, so no subtree is walked
                // twice. For example, roots 1.3.6.1.2.1.2 then 1.3.6.1.2.1 end as the single root
                // 1.3.6.1.2.1.
                kept.RemoveAll(other => other.IsUnder(root));
                kept.Add(root);
            }
        }
        return [.. kept.Select(root => root.Numeric)];
    }

    /// <summary>
    /// Unbrackets an IPv6 literal — <see cref="DeviceHostReading.Host"/>
    /// keeps the brackets.
    /// </summary>
    private static string Unbracketed(string host) =>
        host.StartsWith('[') && host.EndsWith(']')
            ? host[1..^1]
            : host;

    /// <summary>
    /// One input-refusal fact with its arguments.
    /// </summary>
    private static ConnectorInputRefusalException Refused(
        ConnectorRefusalReason reason, params object[] arguments) =>
        new(ConnectorRefusal.For(reason, arguments));
}
