using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Hosting;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Reporting;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// The bridge between one equipment's handshake and the station's approvals
/// register, judging each certificate for one driver.
///
/// <para>Constructing the gate fails when the driver does not judge
/// certificates through it. <b>Validate</b> judges one presented certificate
/// against the approvals register and records why it was refused.</para>
///
/// <para><b>CreateHttpHandler</b> registers the judgement with an outbound
/// HTTP handler, <b>RefusalBehind</b> names the refusal a failed attempt
/// stood behind, and <b>Release</b> disposes every approval pin held on this
/// connection's behalf.</para>
///
/// <para>It reads the register through
/// <see cref="OutboundTlsTrust.Current" /> at judgement time.</para>
/// </summary>
public sealed class EquipmentTlsGate : IDisposable
{
    /// <summary>
    /// Chain problems an approval can stand in for; Unacceptable masks them out so the reason it
    /// names is one no approval answers.
    /// </summary>
    private const X509ChainStatusFlags UntrustedRootOrApprovalCanAnswer =
        X509ChainStatusFlags.UntrustedRoot
        | X509ChainStatusFlags.RevocationStatusUnknown
        | X509ChainStatusFlags.PartialChain
        | X509ChainStatusFlags.OfflineRevocation;

    private readonly DriverKind _driver;
    private readonly Action? _close;
    private string? _refusal;
    private int _disposed;
    private readonly ConcurrentDictionary<string, IDisposable> _approvedConnections
        = new(StringComparer.Ordinal);

    /// <summary>A gate judging the certificates equipment presents for
    /// <paramref name="driver"/>; <paramref name="close"/>, when given, is
    /// the driver's own way of ending one connection.</summary>
    public EquipmentTlsGate(DriverKind driver, Action? close = null)
    {
        // Refused at construction so a gate never exists for a driver whose endpoints it cannot
        // describe or judge.
        if (!TlsEquipmentEndpoint.Covers(driver))
            throw new ArgumentOutOfRangeException(
                nameof(driver), driver,
                "Only the Redfish, AVEVA PI, HTTP and MQTT drivers judge certificates through this "
                + "gate.");

        _driver = driver;
        _close = close;
    }

    /// <summary>Why the last certificate this gate was asked about was
    /// refused, or null when the last one was accepted.</summary>
    public string? Refusal => Volatile.Read(ref _refusal);

    /// <summary>An outbound HTTP handler whose certificate judgement is this
    /// gate's.</summary>
    public HttpClientHandler CreateHttpHandler()
        => new()
        {
            ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                Validate(TlsEquipmentEndpoint.Of(request.RequestUri), cert, chain, errors),
        };

    /// <summary>Judges the certificate one handshake just showed, under the
    /// policy errors .NET found on it, and records the refusal when it is
    /// not accepted.</summary>
    public bool Validate(string? endpoint, X509Certificate? certificate, X509Chain? chain,
        SslPolicyErrors errors)
    {
        var accepted = JudgeCore(_driver, endpoint, certificate, chain, errors,
            out var refusal, out var approvedFingerprint);
        // Overwritten on every judgement, accepted or not, so Refusal always speaks for the latest
        // handshake; a stale refusal could otherwise explain a later, unrelated failure.
        Volatile.Write(ref _refusal, accepted ? null : refusal);

        // The accepted connection is pinned only when its approval alone
        // stands in for trust.
        if (accepted && approvedFingerprint != null && _close != null
            && Volatile.Read(ref _disposed) == 0)
        {
            // Pinned only when a close callback exists, since withdrawing the approval must be
            // able to end the connection, and never once disposed, so no pin outlives Dispose.
            Track(approvedFingerprint);
        }

        return accepted;
    }

    /// <summary>Judges one presented certificate outside any open connection,
    /// naming the refusal when there is one.</summary>
    public static bool Judge(DriverKind driver, string? endpoint, X509Certificate? certificate,
        X509Chain? chain, SslPolicyErrors errors, out string? refusal)
        => JudgeCore(driver, endpoint, certificate, chain, errors, out refusal, out _);

    /// <summary>Replaces a failed attempt's exception with this gate's
    /// recorded refusal where one stands behind it; otherwise returns the
    /// original.</summary>
    public Exception Explain(Exception failure)
    {
        var refusal = RefusalBehind(failure);
        return refusal == null ? failure : new AuthenticationException(refusal);
    }

    /// <summary>The refusal behind a failed attempt when this gate's last
    /// answer was one and the failure is an authentication failure, or null
    /// when it is not.</summary>
    public string? RefusalBehind(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var refusal = Refusal;
        return refusal != null && FailedHandshake(failure) ? refusal : null;
    }

    /// <summary>Disposes every approval pin held on this connection's
    /// behalf.</summary>
    public void Release()
    {
        // TryRemove per key lets Release run concurrently with itself or with a withdrawal
        // callback and still dispose each pin exactly once.
        foreach (var fingerprint in _approvedConnections.Keys)
            if (_approvedConnections.TryRemove(fingerprint, out var pin))
                pin.Dispose();
    }

    /// <summary>Releases the approval pins still held - idempotent.</summary>
    public void Dispose()
    {
        // Exchange makes Dispose idempotent: only the first call releases.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) Release();
    }

    private static bool JudgeCore(DriverKind driver, string? endpoint,
        X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors,
        out string? refusal, out string? approvedFingerprint)
    {
        refusal = null;
        approvedFingerprint = null;

        // No register at all: exactly .NET's own rule - error-free, no refusal.
        var trust = OutboundTlsTrust.Current;
        // Without a register nothing is recorded as a refusal, so Explain returns the original
        // failure untouched.
        if (trust == null) return errors == SslPolicyErrors.None;

        if (certificate == null)
        {
            refusal = NoCertificate(driver, endpoint);
            return false;
        }

        X509Certificate2? contained = null;
        try
        {
            // Non-X509Certificate2 inputs are reloaded from their raw bytes; only that copy is
            // ours to dispose, never the caller's instance.
            var certificate2 = certificate as X509Certificate2
                ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            if (!ReferenceEquals(certificate2, certificate)) contained = certificate2;

            var outcome = trust.Admit(driver, endpoint, certificate2, chain, errors);
            // SHA-256 over the DER bytes, as 64 hex characters; ShortFingerprint shows the first
            // 16.
            var fingerprint = Convert.ToHexString(SHA256.HashData(certificate2.RawData));
            switch (outcome)
            {
                case TlsCertificateVerdict.AcceptedByWindowsTrust:
                    return true;
                case TlsCertificateVerdict.AcceptedByApproval:
                    // Only approval-based acceptance hands back a fingerprint, so Windows-trusted
                    // connections are never pinned.
                    approvedFingerprint = fingerprint;
                    return true;
                case TlsCertificateVerdict.AwaitingApproval:
                    refusal = Waiting(driver, endpoint, fingerprint);
                    return false;
                case TlsCertificateVerdict.Blocked:
                    refusal = BlockedHere(driver, endpoint, fingerprint);
                    return false;
                default:
                    refusal = Unacceptable(driver, endpoint, fingerprint, certificate2, chain, errors);
                    return false;
            }
        }
        catch (Exception exception)
        {
            // Any failure while judging refuses the connection rather than letting an unjudged
            // certificate through.
            AppLog.For(LogSource.App, "TLS equipment trust").Warning(exception,
                "The certificate the {Driver} equipment at {Endpoint} presented could not be "
                + "judged, so the connection was refused.",
                Driver.For(driver).DisplayName, endpoint);
            refusal = Presented(driver, endpoint) + " could not be read, so the station refused it.";
            return false;
        }
        finally
        {
            contained?.Dispose();
        }
    }

    private void Track(string fingerprint)
    {
        // One pin per fingerprint; a repeat handshake with the same certificate reuses it.
        if (_approvedConnections.ContainsKey(fingerprint)) return;
        var trust = OutboundTlsTrust.Current;
        if (trust == null) return;

        var pin = trust.TrackConnection(_driver, fingerprint, CloseForWithdrawnApproval);
        // A concurrent Track may win the race for the same fingerprint; the loser's pin is
        // disposed so none leaks.
        if (!_approvedConnections.TryAdd(fingerprint, pin)) pin.Dispose();
    }

    private void CloseForWithdrawnApproval()
    {
        // Pins are dropped before the driver closes, so closing cannot re-enter tracking for a
        // withdrawn approval.
        Release();
        _close?.Invoke();
    }

    /// <summary>Whether an attempt's failure has an authentication failure
    /// anywhere in its chain.</summary>
    private static bool FailedHandshake(Exception failure)
    {
        for (var ex = failure; ex != null; ex = ex.InnerException)
            if (ex is AuthenticationException) return true;
        return false;
    }

    private static string ShortFingerprint(string fingerprint) =>
        fingerprint.Length <= 16 ? fingerprint : fingerprint[..16];

    private static string Presented(DriverKind driver, string? endpoint) =>
        driver == DriverKind.Mqtt
            ? $"The certificate of the broker at {Describe(endpoint)}"
            : "This equipment's certificate";

    private static string Waiting(DriverKind driver, string? endpoint, string fingerprint) =>
        $"{Presented(driver, endpoint)} ({ShortFingerprint(fingerprint)}) is waiting for your "
        + $"approval under Equipment access on the {Driver.For(driver).DisplayName} driver's page. "
        + "Reading starts once you approve it.";

    private static string BlockedHere(DriverKind driver, string? endpoint, string fingerprint) =>
        $"{Presented(driver, endpoint)} ({ShortFingerprint(fingerprint)}) is blocked at this "
        + $"station. Review it under Equipment access on the {Driver.For(driver).DisplayName} "
        + "driver's page.";

    private static string NoCertificate(DriverKind driver, string? endpoint) =>
        driver == DriverKind.Mqtt
            ? $"The broker at {Describe(endpoint)} presented no certificate, so nothing proves "
              + "which broker answered."
            : "This equipment presented no certificate, so nothing proves which equipment "
              + "answered.";

    private static string Unacceptable(
        DriverKind driver,
        string? endpoint,
        string fingerprint,
        X509Certificate2 certificate,
        X509Chain? chain,
        SslPolicyErrors errors)
    {
        var presenting = $"{Presented(driver, endpoint)} ({ShortFingerprint(fingerprint)})";

        // An expired or not-yet-valid certificate is refused before chain flags are read, since no
        // approval overrides the validity window.
        if (!CertificateChecks.IsWithinWindowAt(certificate, DateTimeOffset.UtcNow))
        {
            var from = DateTimeReadout.Date(new DateTimeOffset(certificate.NotBefore.ToUniversalTime()));
            var to = DateTimeReadout.Date(new DateTimeOffset(certificate.NotAfter.ToUniversalTime()));
            return presenting + $" is valid only from {from} to {to}, so the station refuses it, "
                + "and no approval changes that.";
        }

        var flags = CertificateChecks.StatusFlags(chain) & ~UntrustedRootOrApprovalCanAnswer;
        // With no hard chain flag left, the name and chain errors are masked out too, leaving only
        // the remaining policy errors to name.
        var problem = flags != 0
            ? flags.ToString()
            : (errors & ~(SslPolicyErrors.RemoteCertificateNameMismatch
                | SslPolicyErrors.RemoteCertificateChainErrors)).ToString();
        return presenting + $" fails a check no approval stands in for ({problem}), so the "
            + "station refuses it.";
    }

    private static string Describe(string? endpoint) =>
        string.IsNullOrWhiteSpace(endpoint) ? "an unnamed address" : endpoint;
}
