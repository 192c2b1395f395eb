using System.Globalization;
using System.Net;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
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
/// </summary>
internal sealed class SnmpAgentSession
{
    private readonly IPEndPoint _agent;
    private readonly OctetString _community;
    private readonly int _timeoutMs;
    private readonly int _retries;
    private int _requestId = Random.Shared.Next(1, int.MaxValue / 2);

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
    /// Resolves the agent's host and readies the session; nothing is sent yet. SNMPv3 is refused:
    /// the library in use speaks v1 and v2c only.
    /// </summary>
    public static async Task<SnmpAgentSession> OpenAsync(SnmpEndpoint endpoint, SnmpCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(credentials);
        if (endpoint.Version == SnmpVersion.V3)
        {
            throw new NotSupportedException($"The SNMP agent at {endpoint.Authority} is set to SNMPv3, which this station's SNMP library does not speak; use v1 or v2c.");
        }

        IPAddress address = IPAddress.TryParse(endpoint.Host, out IPAddress? literal)
            ? literal
            : (await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken).ConfigureAwait(false)).FirstOrDefault()
              ?? throw new InvalidOperationException($"The SNMP agent host '{endpoint.Host}' resolves to no address.");
        return new SnmpAgentSession(endpoint, new IPEndPoint(address, endpoint.Port), credentials);
    }

    public Task<ISnmpPdu> GetAsync(IList<ObjectIdentifier> identifiers, CancellationToken cancellationToken) =>
        SendAsync(id => new GetRequestMessage(id, Code, _community, Bindings(identifiers)), cancellationToken);

    public Task<ISnmpPdu> GetNextAsync(IList<ObjectIdentifier> identifiers, CancellationToken cancellationToken) =>
        SendAsync(id => new GetNextRequestMessage(id, Code, _community, Bindings(identifiers)), cancellationToken);

    public Task<ISnmpPdu> GetBulkAsync(ObjectIdentifier start, int maxRepetitions, CancellationToken cancellationToken) =>
        SendAsync(id => new GetBulkRequestMessage(id, Code, _community, 0, maxRepetitions, Bindings([start])), cancellationToken);

    public Task<ISnmpPdu> SetAsync(ObjectIdentifier identifier, ISnmpData data, CancellationToken cancellationToken) =>
        SendAsync(id => new SetRequestMessage(id, Code, _community, [new Variable(identifier, data)]), cancellationToken);

    private VersionCode Code => Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;

    private static List<Variable> Bindings(IList<ObjectIdentifier> identifiers) =>
        identifiers.Select(identifier => new Variable(identifier)).ToList();

    private async Task<ISnmpPdu> SendAsync(Func<int, ISnmpMessage> build, CancellationToken cancellationToken)
    {
        for (int attempt = 0; ; attempt++)
        {
            ISnmpMessage request = build(Interlocked.Increment(ref _requestId));
            using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            window.CancelAfter(_timeoutMs);
            try
            {
                ISnmpMessage response = await request.GetResponseAsync(_agent, window.Token).ConfigureAwait(false);
                return response.Pdu();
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
