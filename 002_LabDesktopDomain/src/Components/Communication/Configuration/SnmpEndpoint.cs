using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

using System.Text;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Canonical form of an <c>snmp://host[:port]?…</c> address: the SNMP agent a
/// driver will reach, its port, whichever of the protocol-version parameters is
/// present, the exchange timing, and the retry budget.
/// </summary>
/// <remarks>
/// The authority — host, brackets, port — is resolved for comparison by
/// <see cref="DeviceHostAddress" />. What this type adds is only what is
/// SNMP-specific: the recognised parameters, the defaults they fall back to, the
/// fault an out-of-range parameter earns, whether the chosen security level signs
/// messages, and the canonical order the parameters are written in.
/// </remarks>
public sealed class SnmpEndpoint
{
    /// <summary>The URI scheme of an SNMP device address.</summary>
    public const string Scheme = "snmp";

    /// <summary>The port a device the address does not name is reached on.</summary>
    public const int DefaultPort = 161;

    /// <summary>The window a walk-method device waits out a datagram.</summary>
    public const int DefaultTimeoutMs = 2000;

    /// <summary>The smallest window the operator may dial.</summary>
    public const int MinimumTimeoutMs = 100;

    /// <summary>The largest window the operator may dial.</summary>
    public const int MaximumTimeoutMs = 60000;

    /// <summary>The extra attempts every walk-method device makes after the first.</summary>
    public const int DefaultRetries = 1;

    /// <summary>The largest number of extra attempts the operator may dial.</summary>
    public const int MaximumRetries = 5;

    /// <summary>The shortest passphrase RFC 3414 and RFC 3826 derive a key from.</summary>
    public const int MinimumPasswordLength = 8;

    /// <summary>
    /// The longest security name accepted.
    /// </summary>
    public const int MaximumUserNameLength = 32;

    /// <summary>
    /// The longest community string, in UTF-8 bytes, an SNMPv1/v2c message carries.
    /// </summary>
    public const int MaximumCommunityBytes = 255;

    /// <summary>
    /// The community offered as a hint.
    /// </summary>
    public const string CommunityHint = "public";

    private const string VersionParameter = "version";
    private const string SecurityParameter = "security";
    private const string AuthParameter = "auth";
    private const string PrivacyParameter = "priv";
    private const string TimeoutParameter = "timeoutMs";
    private const string RetriesParameter = "retries";

    private SnmpEndpoint(
        string host,
        int port,
        SnmpVersion version,
        SnmpSecurityLevel securityLevel,
        SnmpAuthProtocol authProtocol,
        SnmpPrivacyProtocol privacyProtocol,
        int timeoutMs,
        int retries)
    {
        Host = host;
        Port = port;
        Version = version;
        SecurityLevel = securityLevel;
        AuthProtocol = authProtocol;
        PrivacyProtocol = privacyProtocol;
        TimeoutMs = timeoutMs;
        Retries = retries;
    }

    /// <summary>The SNMP agent, an IP literal or a resolvable name; IPv6 without brackets.</summary>
    public string Host { get; }

    /// <summary>The UDP port, 1 through 65535.</summary>
    public int Port { get; }

    /// <summary>The protocol version the endpoint selects.</summary>
    public SnmpVersion Version { get; }

    /// <summary>The message envelope chosen under SNMPv3.</summary>
    public SnmpSecurityLevel SecurityLevel { get; }

    /// <summary>The authentication hash the USM keys signatures with.</summary>
    public SnmpAuthProtocol AuthProtocol { get; }

    /// <summary>The cipher the USM keys scoped PDUs with.</summary>
    public SnmpPrivacyProtocol PrivacyProtocol { get; }

    /// <summary>The milliseconds each datagram exchange waits before giving up.</summary>
    public int TimeoutMs { get; }

    /// <summary>The extra attempts made after the first datagram.</summary>
    public int Retries { get; }

    /// <summary>Whether the chosen security level signs the message the agent is asked.</summary>
    public bool SignsMessages => Authenticates(Version, SecurityLevel);

    /// <summary>Whether the chosen security level encrypts the scoped PDU.</summary>
    public bool EncryptsMessages => Encrypts(Version, SecurityLevel);

    /// <summary>
    /// The authority a walk opens its UDP socket on: the host, bracketed when it is
    /// an IPv6 literal, and the port.
    /// </summary>
    public string Authority => $"{Bracketed(Host)}:{Number(Port)}";

    /// <summary>
    /// Whether a level signs the message at all.
    /// </summary>
    /// <remarks>
    /// <see cref="SnmpSecurityLevel.AuthNoPriv" /> and <see cref="SnmpSecurityLevel.AuthPriv" />
    /// are the two levels that authenticate, and only under SNMPv3.
    /// </remarks>
    public static bool Authenticates(SnmpVersion version, SnmpSecurityLevel level)
        => version == SnmpVersion.V3
           && level != SnmpSecurityLevel.NoAuthNoPriv;

    /// <summary>
    /// Whether a level encrypts the scoped PDU.
    /// </summary>
    public static bool Encrypts(SnmpVersion version, SnmpSecurityLevel level)
        => version == SnmpVersion.V3 && level == SnmpSecurityLevel.AuthPriv;

    /// <summary>
    /// The fault the configuration pairs would earn the agent.
    /// </summary>
    /// <remarks>
    /// The timeout is checked first, then the retries. Under SNMPv1/v2c only the
    /// community's length is checked; under SNMPv3 the security name's length, then
    /// the authentication passphrase, then the privacy passphrase.
    /// </remarks>
    public static SnmpDeviceFault Check(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return Check(
            device.SnmpVersion,
            device.SnmpSecurityLevel,
            device.SnmpCommunity,
            device.Username,
            device.Password,
            device.SnmpPrivacyPassword,
            device.SnmpTimeoutMs,
            device.SnmpRetries);
    }

    /// <summary>
    /// The fault the configuration pairs would earn, before a row or a row-edit VM
    /// is involved.
    /// </summary>
    public static SnmpDeviceFault Check(
        SnmpVersion version,
        SnmpSecurityLevel level,
        string community,
        string userName,
        string? authPassword,
        string? privacyPassword,
        int timeoutMs,
        int retries)
    {
        // Range faults are reported before any credential fault, and Build relies on this order:
        // it throws only for these two faults and lets credential faults through.
        if (timeoutMs is < MinimumTimeoutMs or > MaximumTimeoutMs)
            return SnmpDeviceFault.TimeoutOutOfRange;
        if (retries is < 0 or > MaximumRetries)
            return SnmpDeviceFault.RetriesOutOfRange;
        // Under SNMPv1/v2c only the community's UTF-8 size matters; a null community counts as 0
        // bytes and passes here, leaving the gap to MissingCredential.
        if (version != SnmpVersion.V3)
            return Encoding.UTF8.GetByteCount(community ?? string.Empty) <= MaximumCommunityBytes
                ? SnmpDeviceFault.None
                : SnmpDeviceFault.CredentialTooLong;
        // The security name is measured after trimming, so surrounding spaces do not count toward
        // the 32.
        if ((userName?.Trim().Length ?? 0) > MaximumUserNameLength)
            return SnmpDeviceFault.CredentialTooLong;
        // An empty or null passphrase is no fault here; it is reported as a gap by
        // MissingCredential. Only 1 to 7 characters earn AuthPasswordTooShort.
        if (Authenticates(version, level) && authPassword?.Length is > 0 and < MinimumPasswordLength)
            return SnmpDeviceFault.AuthPasswordTooShort;
        return Encrypts(version, level) && privacyPassword?.Length is > 0 and < MinimumPasswordLength
            ? SnmpDeviceFault.PrivacyPasswordTooShort
            : SnmpDeviceFault.None;
    }

    /// <summary>
    /// The credential a device still lacks to reach its agent: the community SNMPv1
    /// and v2c authenticate with, the security name SNMPv3 authenticates as, the
    /// passphrase its authentication hash keys the signature with, or the passphrase
    /// its cipher keys the scoped PDU with.
    /// </summary>
    /// <remarks>
    /// The security level decides which passphrases are required: none at
    /// NoAuthNoPriv, the authentication passphrase at AuthNoPriv, and both at
    /// AuthPriv, where a missing authentication passphrase is reported first.
    /// </remarks>
    public static SnmpCredentialGap MissingCredential(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return MissingCredential(
            device.SnmpVersion,
            device.SnmpSecurityLevel,
            device.SnmpCommunity,
            device.Username,
            device.Password,
            device.SnmpPrivacyPassword);
    }

    /// <summary>
    /// The credential the configuration pairs still lack, before a row or a row-edit
    /// VM is involved.
    /// </summary>
    public static SnmpCredentialGap MissingCredential(
        SnmpVersion version,
        SnmpSecurityLevel level,
        string community,
        string userName,
        string? authPassword,
        string? privacyPassword)
    {
        // Under SNMPv1/v2c a whitespace-only community counts as present; under SNMPv3 a
        // whitespace-only security name does not.
        if (version != SnmpVersion.V3)
            return string.IsNullOrEmpty(community) ? SnmpCredentialGap.Community : SnmpCredentialGap.None;
        if (string.IsNullOrWhiteSpace(userName))
            return SnmpCredentialGap.UserName;
        // At AuthPriv the authentication passphrase is checked first, so a device lacking both
        // reports AuthPassword.
        if (Authenticates(version, level) && string.IsNullOrEmpty(authPassword))
            return SnmpCredentialGap.AuthPassword;
        return Encrypts(version, level) && string.IsNullOrEmpty(privacyPassword)
            ? SnmpCredentialGap.PrivacyPassword
            : SnmpCredentialGap.None;
    }

    /// <summary>
    /// The canonical text of a device: the agent in bare host form, the port, the
    /// protocol version, the exchange timing, and the retry budget.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The timeout or the retries fall outside their documented ranges.
    /// </exception>
    public static string Build(string host, int port, Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Check also reports credential faults, and they are deliberately let through so an
        // address can be built for a device whose credentials are still being entered.
        var fault = Check(device);
        if (fault is SnmpDeviceFault.TimeoutOutOfRange or SnmpDeviceFault.RetriesOutOfRange)
            throw new ArgumentOutOfRangeException(
                nameof(device), fault, "The timeout or the retries of the SNMP device are out of range.");

        return Build(host, port, device.SnmpVersion, device.SnmpSecurityLevel, device.SnmpAuthProtocol,
            device.SnmpPrivacyProtocol, device.SnmpTimeoutMs, device.SnmpRetries);
    }

    /// <summary>
    /// The canonical text of an endpoint: the agent, the port, the protocol version,
    /// the SNMPv3 security parameters the level uses, the timeout, and the retries.
    /// </summary>
    public static string Build(
        string host, int port,
        SnmpVersion version, SnmpSecurityLevel level,
        SnmpAuthProtocol auth, SnmpPrivacyProtocol privacy,
        int timeoutMs, int retries)
    {
        var address = new StringBuilder(Scheme).Append("://")
            .Append(Bracketed(host)).Append(':').Append(Number(port > 0 ? port : DefaultPort))
            .Append('?').Append(VersionParameter).Append('=').Append(Token(version));
        // Only SNMPv3 writes a security parameter, and only the hash and cipher the level uses, so
        // the text Build writes reads back through Parse.
        if (version == SnmpVersion.V3)
        {
            address.Append('&').Append(SecurityParameter).Append('=').Append(Token(level));
            if (Authenticates(version, level))
                address.Append('&').Append(AuthParameter).Append('=').Append(Token(auth));
            if (Encrypts(version, level))
                address.Append('&').Append(PrivacyParameter).Append('=').Append(Token(privacy));
        }
        // Timeout and retries are always written last, even at their defaults, giving one
        // canonical spelling per endpoint.
        return address
            .Append('&').Append(TimeoutParameter).Append('=').Append(Number(timeoutMs))
            .Append('&').Append(RetriesParameter).Append('=').Append(Number(retries))
            .ToString();
    }

    /// <summary>
    /// Reads an <c>snmp://</c> address, or returns null when the text names another
    /// scheme or cannot be read at all.
    /// </summary>
    /// <remarks>
    /// Every parameter is optional. The protocol version defaults to SNMPv2c, the
    /// port, timeout and retries to their defaults. An unknown or malformed
    /// parameter, or a protocol parameter that the selected version or level cannot
    /// use, makes the address unreadable rather than being ignored.
    /// </remarks>
    public static SnmpEndpoint? Parse(string address)
    {
        var text = address?.Trim() ?? string.Empty;
        var prefix = Scheme + "://";
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        text = text[prefix.Length..];

        var queryAt = text.IndexOf('?', StringComparison.Ordinal);
        var authority = queryAt < 0 ? text : text[..queryAt];
        var query = queryAt < 0 ? string.Empty : text[(queryAt + 1)..];

        // A path or fragment after the authority is not part of an SNMP address and makes it
        // unreadable rather than being cut off.
        if (authority.IndexOfAny(['/', '#']) >= 0
            || !TrySplitAuthority(authority, out var host, out var port))
            return null;

        var version = SnmpVersion.V2c;
        // With no security parameter an SNMPv3 address reads as AuthPriv with SHA-1 and AES-128,
        // the first entries that Build would write back for it.
        var level = SnmpSecurityLevel.AuthPriv;
        var auth = SnmpAuthProtocol.Sha1;
        var privacy = SnmpPrivacyProtocol.Aes128;
        var timeoutMs = DefaultTimeoutMs;
        var retries = DefaultRetries;
        var levelSpecified = false;
        var authSpecified = false;
        var privacySpecified = false;
        // Empty entries are removed, so "?&version=3&" and a query of nothing both read; the query
        // text is everything after the first '?'.
        foreach (var parameter in query.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Split with a count of 2 keeps any later '=' inside the value; a parameter with no
            // '=' at all is malformed.
            var pair = parameter.Split('=', 2);
            if (pair.Length != 2)
                return null;
            var key = Uri.UnescapeDataString(pair[0]);
            var value = Uri.UnescapeDataString(pair[1]);
            // The level, auth and priv arms record both the parse result and the fact that the key
            // was seen; a failed parse leaves the flag false but returns null through the valid
            // check below anyway.
            var valid = key switch
            {
                VersionParameter => TryParseVersion(value, out version),
                SecurityParameter => levelSpecified = TryParseSecurityLevel(value, out level),
                AuthParameter => authSpecified = TryParseAuthProtocol(value, out auth),
                PrivacyParameter => privacySpecified = TryParsePrivacyProtocol(value, out privacy),
                TimeoutParameter => TryReadNumber(value, out timeoutMs),
                RetriesParameter => TryReadNumber(value, out retries),
                _ => false,
            };
            if (!valid)
                return null;
        }

        // A level, auth or priv parameter under SNMPv1/v2c makes the address unreadable rather
        // than being dropped, so the text never carries SNMPv3 settings the version ignores.
        if (version != SnmpVersion.V3 && (levelSpecified || authSpecified || privacySpecified))
            return null;
        // Under SNMPv3 an auth parameter needs a signing level and a priv parameter needs
        // AuthPriv; "security=noAuthNoPriv&auth=md5" is rejected, while the same level with no
        // auth parameter reads, keeping the default hash unused.
        if (version == SnmpVersion.V3
            && ((authSpecified && !Authenticates(version, level))
                || (privacySpecified && !Encrypts(version, level))))
            return null;
        // Timeout and retries are range-checked only after every parameter is read, so
        // "timeoutMs=50" parses as a number and is then rejected; the defaults, 2000 ms and 1
        // retry, always lie in range.
        return timeoutMs is < MinimumTimeoutMs or > MaximumTimeoutMs || retries is < 0 or > MaximumRetries
            ? null
            : new SnmpEndpoint(host, port ?? DefaultPort, version, level, auth, privacy, timeoutMs, retries);
    }

    /// <summary>
    /// Writes the agent, port, and exchange parameters this endpoint selects onto a
    /// device the editor submits.
    /// </summary>
    /// <remarks>
    /// The community, security name and passphrases are untouched, so credentials
    /// the operator entered survive an edit of only the endpoint.
    /// </remarks>
    public void ApplyTo(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Host and Port are written unconditionally; the credentials are left as the device holds
        // them.
        device.Host = Host;
        device.Port = Port;
        device.SnmpVersion = Version;
        device.SnmpSecurityLevel = SecurityLevel;
        device.SnmpAuthProtocol = AuthProtocol;
        device.SnmpPrivacyProtocol = PrivacyProtocol;
        device.SnmpTimeoutMs = TimeoutMs;
        device.SnmpRetries = Retries;
    }

    /// <summary>
    /// Whether two devices name the same SNMP agent: they are the same row, or they
    /// resolve to the same host and port. The protocol version and the exchange
    /// parameters are deliberately not compared, because a change to either is an
    /// edit of the one agent rather than two of them.
    /// </summary>
    public static bool SameAgent(Device first, Device second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        // Only SNMP devices are compared; any other driver kind is never the same agent.
        if (first.DriverKind != DriverKind.Snmp || second.DriverKind != DriverKind.Snmp)
            return false;
        // An empty Guid means a row not yet saved, so two new rows are never matched by Id alone.
        if (first.Id != Guid.Empty && first.Id == second.Id)
            return true;

        var a = DeviceHostAddress.Resolve(first.DriverKind, first.Host, first.Port, first.ResourcePath);
        var b = DeviceHostAddress.Resolve(second.DriverKind, second.Host, second.Port, second.ResourcePath);
        // An empty resolved host matches nothing, so two devices with no host are not the same
        // agent. A port of 0 or none counts as 161 on both sides, so "host" and "host:161" match.
        return a.Host.Length > 0
            && string.Equals(Unbracketed(a.Host), Unbracketed(b.Host), StringComparison.OrdinalIgnoreCase)
            && (a.Port is > 0 ? a.Port.Value : DefaultPort) == (b.Port is > 0 ? b.Port.Value : DefaultPort);
    }

    /// <inheritdoc />
    public override string ToString()
        => Build(Host, Port, Version, SecurityLevel, AuthProtocol, PrivacyProtocol, TimeoutMs, Retries);

    /// <summary>The canonical spelling of a protocol version.</summary>
    public static string Token(SnmpVersion version)
        => version switch
        {
            SnmpVersion.V1 => "1",
            SnmpVersion.V3 => "3",
            _ => "2c",
        };

    /// <summary>The canonical spelling of a security level.</summary>
    public static string Token(SnmpSecurityLevel level)
        => level switch
        {
            SnmpSecurityLevel.AuthNoPriv => "authNoPriv",
            SnmpSecurityLevel.NoAuthNoPriv => "noAuthNoPriv",
            _ => "authPriv",
        };

    /// <summary>The canonical spelling of an authentication protocol.</summary>
    public static string Token(SnmpAuthProtocol protocol)
        => protocol switch
        {
            SnmpAuthProtocol.Md5 => "md5",
            SnmpAuthProtocol.Sha256 => "sha256",
            SnmpAuthProtocol.Sha384 => "sha384",
            SnmpAuthProtocol.Sha512 => "sha512",
            _ => "sha1",
        };

    /// <summary>The canonical spelling of a privacy protocol.</summary>
    public static string Token(SnmpPrivacyProtocol protocol)
        => protocol switch
        {
            SnmpPrivacyProtocol.Des => "des",
            SnmpPrivacyProtocol.Aes192 => "aes192",
            SnmpPrivacyProtocol.Aes256 => "aes256",
            _ => "aes128",
        };

    /// <summary>The names the driver lists authentication protocols under.</summary>
    public static string Label(SnmpAuthProtocol protocol)
        => protocol switch
        {
            SnmpAuthProtocol.Md5 => "MD5",
            SnmpAuthProtocol.Sha256 => "SHA-256",
            SnmpAuthProtocol.Sha384 => "SHA-384",
            SnmpAuthProtocol.Sha512 => "SHA-512",
            _ => "SHA-1",
        };

    /// <summary>The names the driver lists privacy protocols under.</summary>
    public static string Label(SnmpPrivacyProtocol protocol)
        => protocol switch
        {
            SnmpPrivacyProtocol.Des => "DES",
            SnmpPrivacyProtocol.Aes192 => "AES-192",
            SnmpPrivacyProtocol.Aes256 => "AES-256",
            _ => "AES-128",
        };

    /// <summary>The names the driver lists protocol versions under.</summary>
    public static string Label(SnmpVersion version)
        => version switch
        {
            SnmpVersion.V1 => "SNMPv1",
            SnmpVersion.V3 => "SNMPv3",
            _ => "SNMPv2c",
        };

    /// <summary>
    /// Reads a protocol version the way an operator types one, with or without the
    /// scheme or the <c>v</c> prefix, in any case.
    /// </summary>
    public static bool TryParseVersion(string? text, out SnmpVersion version)
    {
        // Lower-casing first lets "SNMPv3", "V3" and "3" all reach the same token; "snmp" is 4
        // characters, hence the fixed slice.
        var token = (text?.Trim() ?? string.Empty).ToLowerInvariant();
        if (token.StartsWith(Scheme, StringComparison.Ordinal))
            token = token[4..];
        if (token.StartsWith('v'))
            token = token[1..];

        (version, var recognised) = token switch
        {
            "1" => (SnmpVersion.V1, true),
            "2c" or "2" => (SnmpVersion.V2c, true),
            "3" => (SnmpVersion.V3, true),
            _ => (SnmpVersion.V2c, false),
        };
        return recognised;
    }

    /// <summary>The security level a token names, spelled in either style.</summary>
    public static bool TryParseSecurityLevel(string? text, out SnmpSecurityLevel level)
        => TryMatch(text, SecurityLevels,
            candidate => [candidate.ToString(), Token(candidate)], out level);

    /// <summary>The authentication protocol a token names, in the spelling the driver lists.</summary>
    public static bool TryParseAuthProtocol(string? text, out SnmpAuthProtocol protocol)
    {
        // A bare "SHA" means SHA-1, a spelling none of the tokens or labels covers.
        if (string.Equals(text?.Trim(), "SHA", StringComparison.OrdinalIgnoreCase))
        {
            protocol = SnmpAuthProtocol.Sha1;
            return true;
        }

        return TryMatch(text, AuthProtocols,
            candidate => [candidate.ToString(), Token(candidate), Label(candidate)], out protocol);
    }

    /// <summary>The privacy protocol a token names, in the spelling the driver lists.</summary>
    public static bool TryParsePrivacyProtocol(string? text, out SnmpPrivacyProtocol protocol)
    {
        // A bare "AES" means AES-128.
        if (string.Equals(text?.Trim(), "AES", StringComparison.OrdinalIgnoreCase))
        {
            protocol = SnmpPrivacyProtocol.Aes128;
            return true;
        }

        return TryMatch(text, PrivacyProtocols,
            candidate => [candidate.ToString(), Token(candidate), Label(candidate)], out protocol);
    }

    /// <summary>
    /// Reads the enumeration value a token names, or returns the first member with
    /// false when nothing matches.
    /// </summary>
    private static bool TryMatch<T>(
        string? text, IReadOnlyList<T> candidates, Func<T, string[]> spellings, out T match)
        where T : struct, Enum
    {
        var token = text?.Trim() ?? string.Empty;
        // Candidates are tried in list order and the first match wins; matching ignores case and
        // surrounding spaces.
        foreach (var candidate in candidates)
            if (spellings(candidate).Any(spelling => string.Equals(spelling, token, StringComparison.OrdinalIgnoreCase)))
            {
                match = candidate;
                return true;
            }

        // On failure the out value is the first candidate, so the caller must check the result
        // rather than the value.
        match = candidates[0];
        return false;
    }

    /// <summary>The host with brackets restored when it is an unbracketed IPv6 literal.</summary>
    private static string Bracketed(string host)
    {
        var text = host?.Trim() ?? string.Empty;
        // Any colon marks an IPv6 literal here; a host already bracketed on both ends is left as
        // is.
        return !text.Contains(':', StringComparison.Ordinal) || (text.StartsWith('[') && text.EndsWith(']'))
            ? text
            : $"[{text}]";
    }

    /// <summary>The host with its brackets removed, so an IPv6 comparison tolerates the spelling.</summary>
    private static string Unbracketed(string host)
    {
        // Host is trimmed before the check, so " [::1] " and "::1" compare equal.
        var text = host.Trim();
        return text.StartsWith('[') && text.EndsWith(']') ? text[1..^1] : text;
    }

    /// <summary>Splits an authority into its host and its optional port.</summary>
    private static bool TrySplitAuthority(string authority, out string host, out int? port)
    {
        host = string.Empty;
        port = null;
        var text = authority.Trim();
        string portText;
        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']', StringComparison.Ordinal);
            // A close at index 1 is "[]", an empty host; a close of -1 means the bracket never
            // closes.
            if (close <= 1)
                return false;
            host = text[1..close];
            var rest = text[(close + 1)..];
            // A bracketed host with nothing after it keeps the port null so the caller applies the
            // default.
            if (rest.Length == 0)
                return true;
            if (rest[0] != ':')
                return false;
            portText = rest[1..];
        }
        else
        {
            // The last colon splits an unbracketed authority, so "fe80::1" reads as host "fe80:"
            // with port 1; an IPv6 literal with a port needs brackets.
            var colon = text.LastIndexOf(':');
            if (colon < 0)
            {
                host = text;
                return host.Length > 0;
            }

            host = text[..colon];
            portText = text[(colon + 1)..];
        }

        // NumberStyles.None rejects signs, spaces and separators, so "+161", " 161" and "1,61" are
        // refused; an empty port text after a colon fails here too.
        if (host.Length == 0 || !TryReadNumber(portText, out var number) || number is < 1 or > 65535)
            return false;
        port = number;
        return true;
    }

    /// <summary>
    /// Invariant culture with no styles makes the digits the only accepted form, whatever the
    /// machine's culture.
    /// </summary>
    private static bool TryReadNumber(string text, out int number)
        => int.TryParse(text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out number);

    private static string Number(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every protocol version, in ascending order.
    /// </summary>
    public static IReadOnlyList<SnmpVersion> Versions { get; } =
    [
        SnmpVersion.V1, SnmpVersion.V2c, SnmpVersion.V3,
    ];

    /// <summary>
    /// The versions that authenticate by community rather than a security name.
    /// </summary>
    public static IReadOnlyList<SnmpVersion> CommunityVersions { get; } =
    [
        SnmpVersion.V1, SnmpVersion.V2c,
    ];

    /// <summary>The security levels, authenticated first.</summary>
    public static IReadOnlyList<SnmpSecurityLevel> SecurityLevels { get; } =
    [
        SnmpSecurityLevel.AuthPriv, SnmpSecurityLevel.AuthNoPriv, SnmpSecurityLevel.NoAuthNoPriv,
    ];

    /// <summary>The authentication hashes, MD5 first.</summary>
    public static IReadOnlyList<SnmpAuthProtocol> AuthProtocols { get; } =
    [
        SnmpAuthProtocol.Md5, SnmpAuthProtocol.Sha1, SnmpAuthProtocol.Sha256,
        SnmpAuthProtocol.Sha384, SnmpAuthProtocol.Sha512,
    ];

    /// <summary>The ciphers, the weakest first.</summary>
    public static IReadOnlyList<SnmpPrivacyProtocol> PrivacyProtocols { get; } =
    [
        SnmpPrivacyProtocol.Des, SnmpPrivacyProtocol.Aes128,
        SnmpPrivacyProtocol.Aes192, SnmpPrivacyProtocol.Aes256,
    ];
}
