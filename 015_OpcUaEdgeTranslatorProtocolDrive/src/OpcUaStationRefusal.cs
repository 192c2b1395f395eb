using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Opc.Ua.Client;
using Serilog;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Decides, from the failure the OPC UA stack carries back, whether a server refused THIS station — to
/// trust a station certificate, or a user name and password — and builds the settings-health finding
/// that names the setting and the file answering for it.
/// </summary>
/// <remarks>
/// Recognised by status number only: a failed security check or an untrusted certificate, a channel
/// the server closes on a secured session (BadSecureChannelClosed, BadConnectionClosed), and a rejected
/// login (BadUserAccessDenied / BadIdentityTokenInvalid / BadIdentityTokenRejected). Everything else
/// says nothing about this station's settings.
/// </remarks>
internal static class OpcUaStationRefusal
{
    /// <summary>
    /// Settings the station owns end to end and this finding can point at.
    /// </summary>
    internal const string ClientCertificate = "ClientCertificate";
    /// <summary>
    /// The finding's setting key and the match label in Cause; renaming one of these strings
    /// changes both the finding and which cause sentence is chosen.
    /// </summary>
    internal const string AnonymousLogin = "AnonymousLogin";
    internal const string UserLogin = "UserLogin";

    /// <summary>No trust in our application certificate.</summary>
    private static readonly HashSet<uint> CertificateRefusals =
    [
        StatusCodes.BadSecurityChecksFailed,
        StatusCodes.BadCertificateUntrusted,
    ];

    /// <summary>
    /// The server closed the channel on us — on a message-secured session, taken as the same refusal
    /// of our certificate.
    /// </summary>
    private static readonly HashSet<uint> ChannelClosed =
    [
        StatusCodes.BadSecureChannelClosed,
        StatusCodes.BadConnectionClosed,
    ];

    /// <summary>No acceptance of the user this login was offered as.</summary>
    private static readonly HashSet<uint> LoginRefusals =
    [
        StatusCodes.BadUserAccessDenied,
        StatusCodes.BadIdentityTokenInvalid,
        StatusCodes.BadIdentityTokenRejected,
    ];

    /// <summary>
    /// The setting a refused session turns on, or null when the failure says nothing about this
    /// station's settings — a dead server, a timeout, a node the session could not read.
    /// <paramref name="anonymous"/> names which login the server refused; <paramref name="secured"/>,
    /// whether the refused channel was message-secured — only a secured channel's close speaks for the
    /// certificate.
    /// </summary>
    public static string? SettingOf(Exception failure, bool anonymous, bool secured)
    {
        // A null failure is rejected outright rather than read as "no refusal", so null from this
        // method always means a failure was walked and matched nothing.
        ArgumentNullException.ThrowIfNull(failure);

        // The stack sometimes wraps the service fault, so the whole chain is in play — a status in the
        // middle names the refusal exactly as one at the end does.
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            // Non-service exceptions in the chain, such as a socket or timeout wrapper, are passed
            // over; only a ServiceResultException carries a status to judge.
            if (current is not ServiceResultException fault)
                continue;

            uint status = fault.StatusCode;
            // Login refusals are tested before certificate ones, so a login status settles the
            // answer even when the same fault would also count as a closed channel.
            if (LoginRefusals.Contains(status))
                return anonymous ? AnonymousLogin : UserLogin;
            // A closed channel counts as a certificate refusal only on a secured session; on an
            // unsecured one the same status is treated as a plain lost connection and the walk
            // goes on.
            if (CertificateRefusals.Contains(status) || (secured && ChannelClosed.Contains(status)))
                return ClientCertificate;
        }

        // Reached when no fault in the chain matches, including a chain that holds no
        // ServiceResultException at all.
        return null;
    }

    /// <summary>
    /// The structured half of the finding for one refusal — the setting's values, and the file behind
    /// it when there is one. The cause is <see cref="Cause"/>; together they are the whole finding.
    /// </summary>
    public static EquipmentSettingFinding Finding(string setting, OpcUaStationCertificate? certificate, string? user)
    {
        // Ordinal keys, so "Certificate" and "certificate" would be two separate values.
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        IReadOnlyList<string> facts = [];
        string? file = null;

        // With a certificate refusal but no certificate resolved, the finding carries no values,
        // no facts and no file, and Cause falls back to its generic wording.
        if (setting == ClientCertificate && certificate is not null)
        {
            values["Certificate"] = certificate.Name;
            values["Thumbprint"] = certificate.Thumbprint;
            facts = ["Certificate", "Thumbprint"];
            file = certificate.FilePath;
        }

        // A null user is stored as an empty string so the value is always present for a user-login
        // finding; an anonymous login records no user.
        if (setting == UserLogin)
            values["User"] = user ?? string.Empty;

        return new EquipmentSettingFinding(DriverKind.OpcUa, setting, []) { Values = values, Facts = facts, StationFile = file };
    }

    /// <summary>
    /// What to do, where — the maintenance sentence for one refusal. A certificate the server rejects
    /// goes next to the certificate it could not be shown; a refused login next to the user and
    /// password it was offered.
    /// </summary>
    public static string Cause(string setting, OpcUaStationCertificate? certificate, string? user)
    {
        // Only the three setting constants are accepted; any other string, including a null
        // SettingOf result passed along, throws instead of yielding text.
        string cause = setting switch
        {
            ClientCertificate =>
                "The OPC UA server refused this station's certificate, so no session was opened: the server does "
                + "not trust this station yet. "
                + (certificate is null
                    ? "Give the server this station's application certificate"
                    : $"Give the server this station's certificate '{certificate.Name}' (thumbprint "
                      + $"{certificate.Thumbprint})"
                      + (certificate.FilePath is null ? string.Empty : ", the file " + certificate.FilePath))
                + " and make it trust it: on a server that keeps refused certificates in a 'rejected' folder, move it "
                + "from there to 'trusted'; on KEPServerEX, OPC UA Configuration, Trusted Clients, Import "
                + "(or Trust on the certificate already listed), then Reinitialize; on an S7-1500, "
                + "in TIA Portal import it under Global security settings > Certificate manager and add it to the "
                + "CPU's OPC UA > Server > Security > Secure Channel > Trusted clients, then download.",

            AnonymousLogin =>
                "The OPC UA server does not accept an anonymous session. Enter the username and password of a user "
                + "the server knows on this device's Connection card.",

            UserLogin =>
                $"The OPC UA server refused the user '{user}'. Check the username and password on this device's "
                + "Connection card against the user the server knows, and that the server lets this user open a "
                + "session.",

            _ => throw new ArgumentOutOfRangeException(nameof(setting), setting, "Not a setting an OPC UA server refuses this station by."),
        };

        // The cause text is always non-empty, since every accepted setting maps to a fixed
        // sentence.
        return cause;
    }
}

/// <summary>
/// This station's own application certificate, as the finding names it, with the file it was taken
/// from.
/// </summary>
internal sealed record OpcUaStationCertificate(string Name, string Thumbprint, string FilePath)
{
    /// <summary>
    /// The subject and thumbprint of the first application certificate the client configuration
    /// resolves — the loaded one, or else the one found in its store. Null when none resolves.
    /// </summary>
    public static async Task<OpcUaStationCertificate?> DescribeAsync(CancellationToken cancellationToken)
    {
        ApplicationConfiguration configuration = Program.SouthboundClientConfiguration;
        CertificateIdentifierCollection? identifiers = configuration?.SecurityConfiguration?.ApplicationCertificates;
        // No configuration, or one listing no application certificates, gives null here, the same
        // as finding nothing.
        if (identifiers is null || identifiers.Count <= 0)
            return null;

        foreach (CertificateIdentifier identifier in identifiers)
        {
            // The certificate already loaded on the identifier is used first; the store is
            // searched only when none is loaded.
            X509Certificate2 certificate = identifier.Certificate
                ?? await identifier.FindAsync(false, configuration.ApplicationUri, Program.Telemetry, cancellationToken).ConfigureAwait(false);
            // An identifier that resolves to no certificate is skipped, so an earlier unresolvable
            // entry never hides a later one.
            if (certificate is null)
                continue;

            // Only the first certificate that resolves is described, even when several are
            // configured.
            return new OpcUaStationCertificate(
                certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                certificate.Thumbprint,
                FileOf(identifier.StorePath, certificate.Thumbprint, Program.WorkingDirectory));
        }

        return null;
    }

    /// <summary>
    /// The file a certificate's store path points at — a thin passthrough to the shared station helper
    /// (<see cref="StationApplicationCertificate.FileOf"/>).
    /// </summary>
    internal static string? FileOf(string storePath, string thumbprint, string workingDirectory)
        => StationApplicationCertificate.FileOf(storePath, thumbprint, workingDirectory);
}

/// <summary>
/// The failure a server refusal becomes where a caller may branch on it. Derived from
/// <see cref="ServiceResultException"/>, so every existing catch over the driver's work keeps treating
/// it as the refusal it is.
/// </summary>
internal sealed class OpcUaStationRefusedException : ServiceResultException
{
    public OpcUaStationRefusedException(uint statusCode, string setting, string message, Exception inner)
        : base(statusCode, message, inner)
    {
        Setting = setting;
    }

    /// <summary>The settings-health setting this refusal turns on.</summary>
    public string Setting { get; }

    /// <summary>
    /// The station certificate behind a <see cref="OpcUaStationRefusal.ClientCertificate"/> refusal —
    /// null when there is none to name.
    /// </summary>
    public OpcUaStationCertificate? Certificate { get; init; }

    /// <summary>The refusal's status, walking the wrapper chain.</summary>
    internal static uint StatusOf(Exception failure)
    {
        // Returns the first service status found going outward-in, so an outer wrapper's status
        // takes precedence over a deeper one.
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is ServiceResultException fault)
                return fault.StatusCode;
        }

        // No service fault in the chain: fall back to a failed security check.
        return StatusCodes.BadSecurityChecksFailed;
    }
}
