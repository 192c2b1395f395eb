using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lab.Desktop.Application.Services.Communication;

// The station's own server certificate, signed by its root. It is not something a
// device installs -- the root is what gets installed, once, and never again.
//
// Subject Alternative Name is what clients check the host against: it names the
// station's own name, "localhost", and every address the identity carries.
public static class StationServerCertificate
{
    private static readonly Oid ServerAuthentication = new("1.3.6.1.5.5.7.3.1");

    public const string LocalHostName = "localhost";

    public static X509Certificate2 Issue(X509Certificate2 root, InboundServerIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(identity);

        // Disposed at the end of the method; the signed certificate keeps only the signature, not
        // this key.
        using var signing = root.GetRSAPrivateKey() ?? throw new InvalidOperationException(
            "The station root carries no private key to sign the server certificate with.");

        using var key = RSA.Create(2048);
        var subject = new X500DistinguishedNameBuilder();
        // Without a name, the subject falls back to "localhost".
        subject.AddCommonName(identity.Name ?? LocalHostName);

        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var names = new SubjectAlternativeNameBuilder();
        // Tracks names already added, ignoring case, so "localhost" given as the identity name is
        // not written twice.
        var seen = new List<string>();
        if (identity.Name is { } named)
            AddName(named, ref names, ref seen);
        AddName(LocalHostName, ref names, ref seen);
        foreach (var address in identity.Addresses)
        {
            // Each address is added both as an IP entry and as a DNS-name entry, for clients that
            // match the host as text.
            names.AddIpAddress(address);
            AddName(address.ToString(), ref names, ref seen);
        }
        request.CertificateExtensions.Add(names.Build(critical: false));

        // A server certificate in its own right, not a root of anything
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(certificateAuthority: false,
            hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature,
            critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([ServerAuthentication], critical: false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        // Names the root's key identifier so clients can link this certificate to the root they
        // installed.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root,
            includeKeyIdentifier: true, includeIssuerAndSerial: false));

        // a random 16-byte serial with the top bit clear, so it encodes as a
        // positive DER integer
        var serial = RandomNumberGenerator.GetBytes(16);
        // For example a first byte of 0xC3 becomes 0x43; the serial stays 16 bytes with 127 random
        // bits.
        serial[0] &= 0x7F;

        var signer = X509SignatureGenerator.CreateForRSA(signing, RSASignaturePadding.Pkcs1);
        // The issuer name is copied from the root's subject, which is what chain building matches
        // on.
        using var signed = request.Create(root.SubjectName, signer, StationRootCertificate.ValidFrom,
            InboundServerCertificate.NoExpiry, serial);
        // The key is combined after signing; the request only carried its public half.
        return signed.CopyWithPrivateKey(key);
    }

    private static void AddName(string name, ref SubjectAlternativeNameBuilder names, ref List<string> seen)
    {
        if (seen.Contains(name, StringComparer.OrdinalIgnoreCase))
            return;
        seen.Add(name);
        names.AddDnsName(name);
    }
}
