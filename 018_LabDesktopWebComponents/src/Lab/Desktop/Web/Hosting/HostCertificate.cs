/*
 * Supplies the TLS certificate for remote LAN access. A PFX stored under the application's data
 * root is reused when it still qualifies. Otherwise a new self-signed certificate is generated,
 * written over that file and loaded back from disk. Any failure along the way is logged and the
 * method returns null, meaning no certificate was obtained.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Web.Hosting;

public static class HostCertificate
{
    private const string FileName = "dashboard-cert.pfx";
    private const string Password = "<pfx-password>";

    public static X509Certificate2? TryLoadOrCreate(IAppPaths appPaths, IReadOnlyList<IPAddress> lanAddresses)
    {
        try
        {
            var path = Path.Combine(appPaths.DataRoot, FileName);
            if (File.Exists(path))
            {
                try
                {
                    var cached = X509CertificateLoader.LoadPkcs12FromFile(path, Password, X509KeyStorageFlags.DefaultKeySet);
                    var now = DateTime.Now;
                    // The cached certificate is kept only if it has a private key, is already
                    // valid, stays valid for more than one more day, and names every current LAN
                    // address. For example, with NotAfter at 12:00 tomorrow and the time now 13:00
                    // today, now plus one day is 13:00 tomorrow, which is past NotAfter, so the
                    // certificate is replaced.
                    if (cached.HasPrivateKey && cached.NotBefore <= now && cached.NotAfter > now.AddDays(1) && CoversAll(cached, lanAddresses))
                    {
                        return cached;
                    }

                    // A rejected certificate is released here, and its file is overwritten below.
                    cached.Dispose();
                }
                catch (Exception cachedProblem)
                {
                    // An unreadable cached file, or one that won't open with the password, falls
                    // through to regeneration instead of failing the whole call.
                    AppLog.For(LogSource.Web).Warning(cachedProblem, "The cached web host TLS certificate is unusable; replacing it.");
                }
            }

            // The new certificate is disposed when this scope ends. The caller receives a separate
            // instance loaded from the file just written.
            using var fresh = Create(lanAddresses);
            // Creates the data root if it doesn't exist yet, so the write below has a folder to go
            // into.
            Directory.CreateDirectory(appPaths.DataRoot);
            File.WriteAllBytes(path, fresh.Export(X509ContentType.Pfx, Password));
            return X509CertificateLoader.LoadPkcs12FromFile(path, Password, X509KeyStorageFlags.DefaultKeySet);
        }
        catch (Exception problem)
        {
            // Covers failures in creation, writing and reloading alike; the caller sees only null.
            AppLog.For(LogSource.Web).Warning(problem, "Could not load or create the web host TLS certificate; remote LAN access remains disabled.");
            return null;
        }
    }

    private static bool CoversAll(X509Certificate2 certificate, IReadOnlyList<IPAddress> lanAddresses)
    {
        // With no LAN addresses there is nothing to cover, so any certificate passes this check.
        if (lanAddresses.Count == 0)
        {
            return true;
        }

        // Looks for the subject alternative name extension. A certificate without it can't name
        // the LAN addresses.
        var extension = certificate.Extensions.FirstOrDefault(e => e.Oid?.Value == "2.5.29.17");
        if (extension is null)
        {
            return false;
        }

        // Only IP entries are compared. Extra addresses in the certificate are fine; any LAN
        // address missing from it forces regeneration.
        var present = new HashSet<IPAddress>(new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical).EnumerateIPAddresses());
        foreach (var address in lanAddresses)
        {
            if (!present.Contains(address))
            {
                return false;
            }
        }

        return true;
    }

    private static X509Certificate2 Create(IReadOnlyList<IPAddress> lanAddresses)
    {
        // Generates a 2048-bit RSA key signed with SHA-256. The certificate is marked as not a
        // certificate authority and is limited to signature and key-encipherment use plus the
        // single enhanced usage listed.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Fentatia Lab Dashboard", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, critical: false));
        var names = new SubjectAlternativeNameBuilder();
        // Names localhost and IPv4 loopback alongside every LAN address, so a certificate made now
        // passes CoversAll for the same address list.
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        foreach (var address in lanAddresses)
        {
            names.AddIpAddress(address);
        }

        request.CertificateExtensions.Add(names.Build(critical: false));
        // Validity starts one day back, so NotBefore is already past when the load path checks it,
        // and runs five years forward.
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    }
}
