using System.Globalization;
using System.Net;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The secrets one agent is reached with: the community under v1/v2c, the user and its two
/// passwords under v3.
/// </summary>
internal sealed record SnmpCredentials(string Community, string UserName, string? AuthPassword, string? PrivacyPassword)
{
    /// <summary>
    /// The asset's credentials as SNMP reads them: the password is the v1/v2c community and the
    /// v3 authentication password, the user name the v3 user, the pre-shared key the v3 privacy
    /// password.
    /// </summary>
    public static SnmpCredentials From(AssetCredentials? credentials) => new(
        credentials?.Password ?? string.Empty,
        credentials?.Username ?? string.Empty,
        credentials?.Password,
        credentials?.PreSharedKey);

    /// <summary>The credential the endpoint's version and security level need and these lack.</summary>
    public SnmpCredentialGap MissingFor(SnmpEndpoint endpoint) =>
        SnmpEndpoint.MissingCredential(endpoint.Version, endpoint.SecurityLevel, Community, UserName, AuthPassword, PrivacyPassword);
}

/// <summary>
/// One tag's address read once: the OID the agent is asked for, the syntax the catalogue declares
/// for it, or why the address cannot be asked for.
/// </summary>
internal sealed class SnmpPoint
{
    private SnmpPoint(string key, ObjectIdentifier identifier, SnmpSyntax? declared, string? refusal)
    {
        Key = key;
        Identifier = identifier;
        Declared = declared;
        Refusal = refusal;
    }

    /// <summary>The dotted numeric OID, the key answers are held under.</summary>
    public string Key { get; }

    public ObjectIdentifier Identifier { get; }

    /// <summary>The syntax the catalogue gives the object, null outside the catalogue.</summary>
    public SnmpSyntax? Declared { get; }

    /// <summary>Why the address is not an OID the agent can be asked for; null when it is.</summary>
    public string? Refusal { get; }

    /// <summary>Reads an address in any spelling <see cref="SnmpOid"/> accepts.</summary>
    public static SnmpPoint Read(string address)
    {
        SnmpOidFault fault = SnmpOid.Check(address);
        if (fault is not SnmpOidFault.None || !SnmpOid.TryParse(address, out SnmpOid? oid) || oid is null)
        {
            string refusal = string.Format(CultureInfo.InvariantCulture,
                "'{0}' is not an SNMP object instance ({1}): write an OID in numbers, e.g. 1.3.6.1.2.1.1.3.0, or a standard name with its instance, e.g. sysUpTime.0.",
                address, fault is SnmpOidFault.None ? SnmpOidFault.Malformed : fault);
            return new SnmpPoint(address ?? string.Empty, new ObjectIdentifier([0, 0]), null, refusal);
        }

        return new SnmpPoint(oid.Numeric, new ObjectIdentifier([.. oid.Arcs]), oid.Object?.Syntax, null);
    }
}

/// <summary>
/// One agent answer for one point, with the moment it came: a value, or the cause there is none.
/// </summary>
internal readonly record struct SnmpAnswer(ISnmpData? Data, string? Refusal, long Timestamp)
{
    public static SnmpAnswer Of(ISnmpData data) => new(data, null, System.Diagnostics.Stopwatch.GetTimestamp());

    public static SnmpAnswer Refused(string cause) => new(null, cause, System.Diagnostics.Stopwatch.GetTimestamp());

    /// <summary>Whether the answer is younger than the given age in milliseconds.</summary>
    public bool IsFresh(double maximumAgeMs) =>
        System.Diagnostics.Stopwatch.GetElapsedTime(Timestamp).TotalMilliseconds < maximumAgeMs;
}

/// <summary>The names of the error-status values of an SNMP response (RFC 3416).</summary>
internal static class SnmpErrorStatus
{
    private static readonly string[] Names =
    [
        "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType",
        "wrongLength", "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue",
        "resourceUnavailable", "commitFailed", "undoFailed", "authorizationError", "notWritable",
        "inconsistentName",
    ];

    /// <summary>The status as its name with its number, e.g. "notWritable (17)".</summary>
    public static string Code(int status) =>
        status >= 0 && status < Names.Length
            ? string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Names[status], status)
            : status.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The exchanges with one agent: each request is sent over UDP, waited for the endpoint's timeout
/// and sent again up to its retry count; an agent that never answers is a <see cref="TimeoutException"/>.
/// Under SNMPv3 the requests go as the device's user, at its security level, to the agent's engine
/// learned when the session opens; a report the agent answers instead is an <see cref="InvalidOperationException"/>.
/// </summary>
internal sealed class SnmpAgentSession
{
    private readonly IPEndPoint _agent;
    private readonly OctetString _community;
    private readonly int _timeoutMs;
    private readonly int _retries;
    private int _requestId = Random.Shared.Next(1, int.MaxValue / 2);

    // SNMPv3 only: the user with its keys localized to the agent's engine, and the engine's boots
    // and time as last learned, counted on from then by the local clock (RFC 3414 2.3).
    private UsmUser? _user;
    private EngineParameters? _engine;
    private long _engineLearned;

    private SnmpAgentSession(SnmpEndpoint endpoint, IPEndPoint agent, SnmpCredentials credentials)
    {
        Version = endpoint.Version;
        _agent = agent;
        _community = new OctetString(credentials.Community);
        _timeoutMs = endpoint.TimeoutMs;
        _retries = endpoint.Retries;
    }

    public SnmpVersion Version { get; }

    /// <summary>
    /// Resolves the agent's host and readies the session. Nothing is sent yet under v1 and v2c;
    /// under SNMPv3 the agent's engine is discovered first and the user's keys localized to it.
    /// </summary>
    public static async Task<SnmpAgentSession> OpenAsync(SnmpEndpoint endpoint, SnmpCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(credentials);
        IPAddress address = IPAddress.TryParse(endpoint.Host, out IPAddress? literal)
            ? literal
            : (await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken).ConfigureAwait(false)).FirstOrDefault()
              ?? throw new InvalidOperationException($"The SNMP agent host '{endpoint.Host}' resolves to no address.");
        var session = new SnmpAgentSession(endpoint, new IPEndPoint(address, endpoint.Port), credentials);
        if (endpoint.Version == SnmpVersion.V3)
        {
            await session.DiscoverEngineAsync(endpoint, credentials, cancellationToken).ConfigureAwait(false);
        }

        return session;
    }

    public Task<ISnmpPdu> GetAsync(IList<ObjectIdentifier> identifiers, CancellationToken cancellationToken) =>
        SendAsync(id => _user is null
            ? new GetRequestMessage(id, Code, _community, Bindings(identifiers))
            : Secure(new SnmpPdu(SnmpType.GetRequestPdu, id, 0, 0, Bindings(identifiers))), cancellationToken);

    public Task<ISnmpPdu> GetNextAsync(IList<ObjectIdentifier> identifiers, CancellationToken cancellationToken) =>
        SendAsync(id => _user is null
            ? new GetNextRequestMessage(id, Code, _community, Bindings(identifiers))
            : Secure(new SnmpPdu(SnmpType.GetNextRequestPdu, id, 0, 0, Bindings(identifiers))), cancellationToken);

    public Task<ISnmpPdu> GetBulkAsync(ObjectIdentifier start, int maxRepetitions, CancellationToken cancellationToken) =>
        SendAsync(id => _user is null
            ? new GetBulkRequestMessage(id, Code, _community, 0, maxRepetitions, Bindings([start]))
            : Secure(new SnmpPdu(SnmpType.GetBulkRequestPdu, id, 0, maxRepetitions, Bindings([start]))), cancellationToken);

    public Task<ISnmpPdu> SetAsync(ObjectIdentifier identifier, ISnmpData data, CancellationToken cancellationToken) =>
        SendAsync(id => _user is null
            ? new SetRequestMessage(id, Code, _community, [new Variable(identifier, data)])
            : Secure(new SnmpPdu(SnmpType.SetRequestPdu, id, 0, 0, [new Variable(identifier, data)])), cancellationToken);

    private VersionCode Code => Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;

    private static List<Variable> Bindings(IList<ObjectIdentifier> identifiers) =>
        identifiers.Select(identifier => new Variable(identifier)).ToList();

    /// <summary>
    /// Engine discovery (RFC 3414 4): a reportable request with no engine id and no user earns a
    /// report naming the agent's engine id, boots and time; the user's keys are then localized to
    /// that engine from its passphrases, by the hash and cipher the endpoint names.
    /// </summary>
    private async Task DiscoverEngineAsync(SnmpEndpoint endpoint, SnmpCredentials credentials, CancellationToken cancellationToken)
    {
        var nobody = new UsmUser(new OctetString(string.Empty), AuthenticationProvider.None, null, PrivacyProvider.None, null);
        var unknown = new EngineParameters(new OctetString(string.Empty), 0, 0);
        var report = (SecureMessage)await ExchangeAsync(
            id => new SecureMessage(id, nobody, unknown, new SnmpPdu(SnmpType.GetRequestPdu, id, 0, 0, []), true), cancellationToken).ConfigureAwait(false);
        if (report.Engine.EngineId.GetRaw().Length == 0)
        {
            throw new InvalidOperationException($"The SNMPv3 agent at {_agent} named no engine id when asked for it.");
        }

        Adopt(report.Engine);
        byte[] engineId = report.Engine.EngineId.GetRaw();
        AuthenticationProvider authentication = !endpoint.SignsMessages ? AuthenticationProvider.None : endpoint.AuthProtocol switch
        {
            SnmpAuthProtocol.Md5 => AuthenticationProvider.Md5,
            SnmpAuthProtocol.Sha256 => AuthenticationProvider.Sha256,
            SnmpAuthProtocol.Sha384 => AuthenticationProvider.Sha384,
            SnmpAuthProtocol.Sha512 => AuthenticationProvider.Sha512,
            _ => AuthenticationProvider.Sha1,
        };
        PrivacyProvider privacy = !endpoint.EncryptsMessages ? PrivacyProvider.None : endpoint.PrivacyProtocol switch
        {
            SnmpPrivacyProtocol.Des => PrivacyProvider.Des,
            SnmpPrivacyProtocol.Aes192 => PrivacyProvider.Aes192,
            SnmpPrivacyProtocol.Aes256 => PrivacyProvider.Aes256,
            _ => PrivacyProvider.Aes128,
        };
        _user = new UsmUser(new OctetString(credentials.UserName.Trim()),
            authentication, endpoint.SignsMessages ? authentication.PasswordToKey(Utf8(credentials.AuthPassword), engineId) : null,
            privacy, endpoint.EncryptsMessages ? privacy.PasswordToKey(authentication, Utf8(credentials.PrivacyPassword), engineId) : null);
    }

    private static byte[] Utf8(string? text) => System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);

    private void Adopt(EngineParameters engine)
    {
        _engine = engine;
        _engineLearned = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>A request as the user, to the agent's engine at its time now.</summary>
    private SecureMessage Secure(SnmpPdu pdu)
    {
        EngineParameters engine = _engine!;
        int elapsed = (int)System.Diagnostics.Stopwatch.GetElapsedTime(_engineLearned).TotalSeconds;
        return new SecureMessage(pdu.RequestId.ToInt32(), _user!, engine with { Time = engine.Time + elapsed }, pdu, true);
    }

    /// <summary>
    /// The response's PDU. Under SNMPv3 a report is the agent's refusal, except the first
    /// authenticated notInTimeWindows report: its boots and time are taken and the request sent
    /// once more (RFC 3414 3.2 step 7).
    /// </summary>
    private async Task<ISnmpPdu> SendAsync(Func<int, ISnmpMessage> build, CancellationToken cancellationToken)
    {
        for (bool resynchronized = false; ; resynchronized = true)
        {
            ISnmpMessage response = await ExchangeAsync(build, cancellationToken).ConfigureAwait(false);
            ISnmpPdu pdu = response.Pdu();
            if (pdu.TypeCode != SnmpType.ReportPdu)
            {
                return pdu;
            }

            string counter = pdu.Variables.FirstOrDefault()?.Id.ToString() ?? string.Empty;
            if (resynchronized || counter != NotInTimeWindows || response is not SecureMessage { User.Authenticates: true } report)
            {
                throw new InvalidOperationException($"The SNMPv3 agent at {_agent} refused user '{_user?.Name}': {ReportCause(counter)}.");
            }

            Adopt(report.Engine);
        }
    }

    private const string NotInTimeWindows = "1.3.6.1.6.3.15.1.1.2.0";

    /// <summary>What a report's usmStats counter (RFC 3414 5) tells of the refusal.</summary>
    private static string ReportCause(string counter) => counter switch
    {
        "1.3.6.1.6.3.15.1.1.1.0" => "usmStatsUnsupportedSecLevels, the user may not use this security level",
        NotInTimeWindows => "usmStatsNotInTimeWindows, the agent's engine time could not be matched",
        "1.3.6.1.6.3.15.1.1.3.0" => "usmStatsUnknownUserNames, the agent has no such user",
        "1.3.6.1.6.3.15.1.1.4.0" => "usmStatsUnknownEngineIDs, the agent's engine id changed",
        "1.3.6.1.6.3.15.1.1.5.0" => "usmStatsWrongDigests, the authentication password or protocol does not match the agent's",
        "1.3.6.1.6.3.15.1.1.6.0" => "usmStatsDecryptionErrors, the privacy password or protocol does not match the agent's",
        _ => $"it answered the report {counter}",
    };

    private async Task<ISnmpMessage> ExchangeAsync(Func<int, ISnmpMessage> build, CancellationToken cancellationToken)
    {
        for (int attempt = 0; ; attempt++)
        {
            ISnmpMessage request = build(Interlocked.Increment(ref _requestId));
            using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            window.CancelAfter(_timeoutMs);
            try
            {
                return await request.GetResponseAsync(_agent, window.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                if (attempt >= _retries)
                {
                    throw new TimeoutException($"The SNMP agent at {_agent} did not answer within {_timeoutMs} ms after {attempt + 1} tries.");
                }
            }
        }
    }
}
