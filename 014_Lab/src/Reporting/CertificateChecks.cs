/*
 * Judges a TLS certificate from the SslPolicyErrors and X509Chain that a validation callback
 * receives, and checks a certificate's validity window. StatusFlags ORs every chain status into
 * one mask, and both IsChainValid and IsChainAcceptable test that mask. IsChainValid demands no
 * errors of either kind, while IsChainAcceptable first clears the tolerated chain flags and the
 * allowed policy-error mask.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Reporting;

internal static class CertificateChecks
{
    internal const X509ChainStatusFlags ToleratedChainFlags =
        X509ChainStatusFlags.UntrustedRoot |
        X509ChainStatusFlags.RevocationStatusUnknown |
        X509ChainStatusFlags.PartialChain |
        X509ChainStatusFlags.OfflineRevocation;

    internal static X509ChainStatusFlags StatusFlags(X509Chain? chain)
    {
        var combined = X509ChainStatusFlags.NoError;
        // A null chain is treated as having no statuses, so StatusFlags returns NoError.
        foreach (var status in chain?.ChainStatus ?? Array.Empty<X509ChainStatus>())
            combined |= status.Status;

        return combined;
    }

    internal static bool IsChainValid(X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None
               && StatusFlags(chain) == X509ChainStatusFlags.NoError;
    }

    internal static bool IsChainAcceptable(
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors,
        SslPolicyErrors allowedSslErrorsMask = SslPolicyErrors.RemoteCertificateChainErrors)
    {
        // Example: UntrustedRoot | NotTimeValid masks down to NotTimeValid, so the chain is not
        // acceptable.
        var status = StatusFlags(chain) & ~ToleratedChainFlags;
        return status == X509ChainStatusFlags.NoError
               && (sslPolicyErrors & ~allowedSslErrorsMask) == SslPolicyErrors.None;
    }

    internal static bool IsWithinWindowAt(X509Certificate2 certificate, DateTimeOffset now)
    {
        // Both bounds are inclusive, and both dates are converted to UTC before being compared
        // with now.
        return now >= certificate.NotBefore.ToUniversalTime()
               && now <= certificate.NotAfter.ToUniversalTime();
    }
}
