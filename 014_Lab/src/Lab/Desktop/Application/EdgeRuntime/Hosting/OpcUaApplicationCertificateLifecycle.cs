/*
 * Makes sure the OPC UA application has a matching self-signed instance certificate. EnsureAsync
 * points the first certificate identifier at the own store and looks up a certificate under the
 * given subject. It keeps that certificate when Fits accepts it. Otherwise Issue creates a new
 * one, which replaces the old one in the directory store and is set on the identifier with its
 * thumbprint.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Opc.Ua.Configuration;
using Serilog;

namespace Lab.Desktop.Application.EdgeRuntime.Hosting;

/// <summary>
/// Keeps the application instance certificate in step with the application: it is issued when the
/// own store holds none, and issued again when its subject, application URI or host names no longer
/// match what the station announces.
/// </summary>
internal static class OpcUaApplicationCertificateLifecycle
{
    /// <summary>
    /// The lifetime is five 365-day years, counted from five minutes before issue.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(365 * 5);

    private static ILogger HostLog => AppLog.For(LogSource.Server, "OPC UA host");

    public static async Task EnsureAsync(
        ApplicationInstance application,
        ITelemetryContext? telemetry,
        string subject,
        IReadOnlyCollection<string> hostNames,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        var configuration = application.ApplicationConfiguration;
        var security = configuration.SecurityConfiguration;
        // An empty list gets a default identifier. Only the first identifier is ever managed.
        if (security.ApplicationCertificates.Count == 0)
            security.ApplicationCertificates.Add(new CertificateIdentifier { StorePath = "pki/own" });
        var identifier = security.ApplicationCertificates[0];
        if (string.IsNullOrWhiteSpace(identifier.StorePath))
            identifier.StorePath = "pki/own";

        // Looked up under the subject it is issued with, not the configuration file's.
        identifier.SubjectName = subject;
        var existing = await identifier.FindAsync(true, configuration.ApplicationUri, telemetry, cancellationToken).ConfigureAwait(false);
        if (existing is not null && Fits(existing, subject, configuration.ApplicationUri, hostNames))
        {
            identifier.Certificate = existing;
            identifier.Thumbprint = existing.Thumbprint;
            return;
        }

        var issued = Issue(subject, configuration.ApplicationUri, hostNames);
        using (var store = new DirectoryCertificateStore(telemetry))
        {
            // StorePath was filled above, so it is never empty here.
            store.Open(identifier.StorePath!);
            // A certificate that was found but no longer fits is deleted by thumbprint before the
            // new one is added.
            if (existing is not null)
                await store.DeleteAsync(existing.Thumbprint, cancellationToken).ConfigureAwait(false);
            await store.AddAsync(issued, null, cancellationToken).ConfigureAwait(false);
        }

        identifier.Certificate = issued;
        identifier.Thumbprint = issued.Thumbprint;
        HostLog.Information(
            existing is null
                ? "Issued the OPC UA application certificate {Thumbprint}."
                : "Issued the OPC UA application certificate again ({Thumbprint}): the application's name, URI or host names changed.",
            issued.Thumbprint);
    }

    /// <summary>Whether the certificate still names the subject, the application URI and every host name.</summary>
    private static bool Fits(X509Certificate2 certificate, string subject, string applicationUri, IReadOnlyCollection<string> hostNames)
    {
        // Rejects a subject that differs as an exact ordinal string, or a certificate that has
        // expired. A differently formatted but equivalent subject also fails this check and forces
        // a reissue.
        if (!string.Equals(certificate.Subject, subject, StringComparison.Ordinal) || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
            return false;
        // An empty application URI skips the URI check.
        if (!string.IsNullOrEmpty(applicationUri)
            && !X509Utils.GetApplicationUrisFromCertificate(certificate).Contains(applicationUri, StringComparer.Ordinal))
            return false;
        var domains = X509Utils.GetDomainsFromCertificate(certificate);
        // Host names are compared ignoring case. Extra names on the certificate are allowed, but a
        // missing one forces a reissue; an empty host list passes.
        return hostNames.All(name => domains.Contains(name, StringComparer.OrdinalIgnoreCase));
    }

    private static X509Certificate2 Issue(string subject, string applicationUri, IReadOnlyCollection<string> hostNames)
    {
        // Uses a 2048-bit RSA key with SHA-256 and PKCS#1 signature padding.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        if (!string.IsNullOrEmpty(applicationUri))
            names.AddUri(new Uri(applicationUri));
        foreach (var name in hostNames)
        {
            // IP literals are added as IP address entries and everything else as DNS names.
            if (System.Net.IPAddress.TryParse(name, out var address))
                names.AddIpAddress(address);
            else
                names.AddDnsName(name);
        }
        request.CertificateExtensions.Add(names.Build());
        // Marks the certificate as not a certificate authority, in a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment,
            true));
        // Adds two extended key usages in a non-critical extension.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
        // Backdated by five minutes, so a peer whose clock runs slightly behind still sees the
        // certificate as valid.
        var now = DateTimeOffset.UtcNow.AddMinutes(-5);
        using var created = request.CreateSelfSigned(now, now + Lifetime);
        // Re-imported so the private key can be exported into the own store.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }
}
