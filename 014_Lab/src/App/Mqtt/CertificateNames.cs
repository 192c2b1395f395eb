using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace App.Mqtt;

/// <summary>Names read from an X.509 certificate.</summary>
internal static class CertificateNames
{
    private const string SubjectAlternativeNameOid = "2.5.29.17";

    /// <summary>The certificate's simple name, or its full subject when that is blank.</summary>
    internal static string GetDisplayName(X509Certificate2 certificate)
    {
        // False asks for the subject name rather than the issuer's.
        var simpleName = certificate.GetNameInfo(X509NameType.SimpleName, false);
        if (!string.IsNullOrWhiteSpace(simpleName))
        {
            return simpleName;
        }
        return certificate.Subject;
    }

    /// <summary>The distinct, non-blank DNS names in the certificate's subject alternative
    /// name extensions, compared without regard to case.</summary>
    internal static IReadOnlyList<string> GetSubjectAlternativeDnsNames(X509Certificate2 certificate)
    {
        var names = new List<string>();
        foreach (var extension in certificate.Extensions)
        {
            // Only subject alternative name extensions are read; a certificate without one yields
            // an empty list.
            if (extension.Oid?.Value != SubjectAlternativeNameOid)
            {
                continue;
            }
            try
            {
                names.AddRange(new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical).EnumerateDnsNames());
            }
            catch (CryptographicException)
            {
                // A malformed extension contributes no names.
            }
        }
        // Duplicates differing only in case collapse to the first one seen, e.g. Host.local and
        // host.local give one entry.
        return names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
