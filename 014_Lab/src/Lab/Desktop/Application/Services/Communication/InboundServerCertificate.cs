using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// The station's own serving certificate, at the one path the inbound pool's
/// servers read (<c>pki/own/private/FentatiaLabOPCUAServer-with-san.pem</c>).
/// </summary>
public static class InboundServerCertificate
{
    /// <summary>
    /// The file base name (without extension) of the station's serving
    /// certificate — <c>&lt;dir&gt;/&lt;base&gt;.pem</c> holds the certificate.
    /// </summary>
    public const string LegacyFileName = "FentatiaLabOPCUAServer-with-san";

    /// <summary>
    /// The instant the station certificate expires: none in practice, the last
    /// day of year <c>9999</c>.
    /// </summary>
    public static DateTime NoExpiry => new(9999, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>The directory the station certificate sits in, under <paramref name="workingDirectory"/>.</summary>
    public static string Directory(string workingDirectory)
        => Path.Combine(workingDirectory, "pki", "own", "private");

    /// <summary>The path of the certificate's public half.</summary>
    public static string LegacyPublicPath(string workingDirectory)
        => Path.Combine(Directory(workingDirectory), LegacyFileName + ".pem");

    /// <summary>
    /// The certificate as the TLS stack needs it: an <b>ephemeral
    /// PKCS#12 round-trip</b> that imports the key again, held in memory.
    /// The <b>thumbprint is unchanged</b>, so the certificate identifies the same station.
    /// Null when the certificate carries no private key or the key will not import.
    /// </summary>
    public static X509Certificate2 ForTls(X509Certificate2 certificate)
    {
        // A null certificate is a caller error and throws; a certificate without its key is an
        // ordinary outcome and yields null.
        ArgumentNullException.ThrowIfNull(certificate);
        if (!certificate.HasPrivateKey) return null;

        // A random per-export passphrase keeps the private key out of every file.
        var passphrase = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        // Both the export and the re-import can refuse the key with a CryptographicException;
        // either one lands in the catch below.
        try
        {
            byte[] pfx = certificate.Export(X509ContentType.Pfx, passphrase);
            // The key is imported again from the in-memory PKCS#12 bytes, so the returned instance
            // owns its own key and outlives the issued certificate the caller disposes.
            return X509CertificateLoader.LoadPkcs12(pfx, passphrase, X509KeyStorageFlags.DefaultKeySet);
        }
        catch (CryptographicException)
        {
            // The caller keeps its existing certificate rather than losing its
            // inbound listeners to a refresh.
            return null;
        }
    }
}
