/*
 * Builds the client configuration the station uses to connect to OPC UA equipment. It reuses the
 * application's name, URIs and certificate identifiers. Equipment gets its own peer, issuer and
 * rejected stores under pki/equipment in the working directory, with auto-accept off. A validator
 * reports refused server certificates to the optional callback.
 */
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;

namespace Lab.Desktop.Application.EdgeRuntime.Hosting;

/// <summary>
/// The client configuration the station uses toward OPC UA equipment: it presents the station's
/// application certificate, and keeps equipment trust apart from the clients its own server trusts.
/// </summary>
internal static class OpcUaSouthboundClientConfiguration
{
    public static async Task<ApplicationConfiguration> CreateAsync(
        ApplicationConfiguration application,
        string workingDirectory,
        ITelemetryContext? telemetry,
        Action<X509Certificate2, string>? recordRefused,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        // These stores are kept apart from the server's stores, so equipment and clients are
        // managed separately.
        string pki = Path.Combine(workingDirectory, "pki", "equipment");
        var configuration = new ApplicationConfiguration
        {
            ApplicationName = application.ApplicationName,
            ApplicationUri = application.ApplicationUri,
            ProductUri = application.ProductUri,
            ApplicationType = ApplicationType.Client,
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificates = new CertificateIdentifierCollection(application.SecurityConfiguration.ApplicationCertificates),
                TrustedPeerCertificates = new CertificateTrustList { StorePath = Path.Combine(pki, "trusted") },
                TrustedIssuerCertificates = new CertificateTrustList { StorePath = Path.Combine(pki, "issuer") },
                RejectedCertificateStore = new CertificateStoreIdentifier { StorePath = Path.Combine(pki, "rejected") },
                AutoAcceptUntrustedCertificates = false,
            },
        };
        var validator = new SouthboundCertificateValidator(telemetry, recordRefused);
        configuration.CertificateValidator = validator;
        // The validator is updated from this configuration before the configuration is returned.
        await validator.UpdateAsync(configuration, cancellationToken).ConfigureAwait(false);
        return configuration;
    }

    /// <summary>Records each server certificate refused as untrusted, with the endpoint it came from; the refusal stands.</summary>
    private sealed class SouthboundCertificateValidator(ITelemetryContext? telemetry, Action<X509Certificate2, string>? recordRefused)
        : CertificateValidator(telemetry)
    {
        public override async Task ValidateAsync(X509Certificate2Collection chain, ConfiguredEndpoint endpoint, CancellationToken ct = default)
        {
            try
            {
                await base.ValidateAsync(chain, endpoint, ct).ConfigureAwait(false);
            }
            catch (ServiceResultException refusal) when (refusal.StatusCode == StatusCodes.BadCertificateUntrusted && recordRefused is not null && chain is { Count: > 0 })
            {
                // The first chain element is the certificate that gets recorded. A missing
                // endpoint URL falls back to an empty string.
                recordRefused(chain[0], endpoint?.Description?.EndpointUrl ?? string.Empty);
                // The exception is rethrown, so recording never turns a refusal into acceptance.
                throw;
            }
        }
    }
}
