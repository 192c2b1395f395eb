// Stands in for the OPC UA .NET SDK: certificate stores (a folder of .der files), certificate
// identifiers, the certificate validator and the X.509 helpers. Certificates are plain
// System.Security.Cryptography X509Certificate2 objects; no chain building is done: a certificate is
// trusted when its thumbprint is in the configured trust lists (or it is one of the application's own).
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua;

/// <summary>Where the SDK writes its logs and metrics; the application supplies it.</summary>
public interface ITelemetryContext
{
}

/// <summary>A folder of certificates: public certificates as DER files under "certs", private keys as PFX under "private".</summary>
public class DirectoryCertificateStore : IDisposable
{
    private string? _location;
    private bool _noPrivateKeys;

    public DirectoryCertificateStore(ITelemetryContext? telemetry = null) { }

    public string? Directory => _location;

    public void Open(string location, bool noPrivateKeys = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(location);
        _location = Path.GetFullPath(location);
        _noPrivateKeys = noPrivateKeys;
    }

    public void Close() => _location = null;

    public void Dispose()
    {
        Close();
        GC.SuppressFinalize(this);
    }

    private string Location => _location ?? throw new InvalidOperationException("The certificate store is not open.");
    private string CertsFolder => Path.Combine(Location, "certs");
    private string PrivateFolder => Path.Combine(Location, "private");

    /// <summary>Every certificate of the store, read from its DER files.</summary>
    public Task<X509Certificate2Collection> EnumerateAsync(CancellationToken ct = default)
    {
        var result = new X509Certificate2Collection();
        if (System.IO.Directory.Exists(CertsFolder))
        {
            foreach (string file in System.IO.Directory.EnumerateFiles(CertsFolder).Where(IsCertificateFile).Order(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    result.Add(X509CertificateLoader.LoadCertificateFromFile(file));
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // A file that is not a certificate is not part of the store.
                }
            }
        }
        return Task.FromResult(result);
    }

    /// <summary>Writes the certificate as "certs/&lt;name&gt; [&lt;thumbprint&gt;].der", its private key (if any) beside it under "private".</summary>
    public Task AddAsync(X509Certificate2 certificate, char[]? password = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        System.IO.Directory.CreateDirectory(CertsFolder);
        string baseName = FileBaseName(certificate);
        File.WriteAllBytes(Path.Combine(CertsFolder, baseName + ".der"), certificate.RawData);
        if (certificate.HasPrivateKey && !_noPrivateKeys)
        {
            System.IO.Directory.CreateDirectory(PrivateFolder);
            string? secret = password is null ? null : new string(password);
            File.WriteAllBytes(Path.Combine(PrivateFolder, baseName + ".pfx"), certificate.Export(X509ContentType.Pfx, secret));
        }
        return Task.CompletedTask;
    }

    /// <summary>Deletes every file of the certificate with this thumbprint; false when there was none.</summary>
    public Task<bool> DeleteAsync(string thumbprint, CancellationToken ct = default)
    {
        bool deleted = false;
        foreach (string folder in new[] { CertsFolder, PrivateFolder })
        {
            if (!System.IO.Directory.Exists(folder))
                continue;
            foreach (string file in System.IO.Directory.EnumerateFiles(folder))
            {
                if (!string.Equals(ThumbprintOf(file), thumbprint, StringComparison.OrdinalIgnoreCase))
                    continue;
                File.Delete(file);
                deleted = true;
            }
        }
        return Task.FromResult(deleted);
    }

    /// <summary>The certificate with this thumbprint and its private key, or null.</summary>
    internal X509Certificate2? LoadPrivateKey(string thumbprint, char[]? password)
    {
        if (_noPrivateKeys || !System.IO.Directory.Exists(PrivateFolder))
            return null;
        foreach (string file in System.IO.Directory.EnumerateFiles(PrivateFolder, "*.pfx"))
        {
            if (!string.Equals(ThumbprintOf(file), thumbprint, StringComparison.OrdinalIgnoreCase))
                continue;
            return X509CertificateLoader.LoadPkcs12FromFile(file, password is null ? null : new string(password),
                X509KeyStorageFlags.Exportable);
        }
        return null;
    }

    private static bool IsCertificateFile(string file) =>
        file.EndsWith(".der", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".cer", StringComparison.OrdinalIgnoreCase);

    private static string FileBaseName(X509Certificate2 certificate)
    {
        string name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        foreach (char invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return (string.IsNullOrWhiteSpace(name) ? string.Empty : name + " ") + "[" + certificate.Thumbprint + "]";
    }

    private static string? ThumbprintOf(string file)
    {
        string name = Path.GetFileNameWithoutExtension(file);
        int open = name.LastIndexOf('[');
        if (open >= 0 && name.EndsWith(']'))
            return name[(open + 1)..^1];
        if (!IsCertificateFile(file))
            return null;
        try
        {
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificateFromFile(file);
            return certificate.Thumbprint;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}

/// <summary>Names a certificate store by its folder.</summary>
public class CertificateStoreIdentifier
{
    public string StoreType { get; set; } = "Directory";
    public string? StorePath { get; set; }
}

/// <summary>A store whose certificates are trusted.</summary>
public class CertificateTrustList : CertificateStoreIdentifier
{
}

/// <summary>Names one certificate: a store and the subject or thumbprint to find there, or the certificate itself.</summary>
public class CertificateIdentifier
{
    public string StoreType { get; set; } = "Directory";
    public string? StorePath { get; set; }
    public string? SubjectName { get; set; }
    public string? Thumbprint { get; set; }
    public X509Certificate2? Certificate { get; set; }

    /// <summary>
    /// The certificate this identifier names: the loaded one, else the store's certificate matching
    /// the thumbprint, else the subject's common name, else the application URI. Null when none matches.
    /// </summary>
    public async Task<X509Certificate2?> FindAsync(
        bool needPrivateKey,
        string? applicationUri = null,
        ITelemetryContext? telemetry = null,
        CancellationToken ct = default)
    {
        if (Certificate is not null && (!needPrivateKey || Certificate.HasPrivateKey))
            return Certificate;
        if (string.IsNullOrWhiteSpace(StorePath))
            return null;

        using var store = new DirectoryCertificateStore(telemetry);
        store.Open(StorePath, noPrivateKeys: !needPrivateKey);
        X509Certificate2Collection certificates = await store.EnumerateAsync(ct).ConfigureAwait(false);
        X509Certificate2? match = certificates.FirstOrDefault(c => Matches(c, applicationUri));
        if (match is null)
            return null;
        if (!needPrivateKey)
            return match;
        X509Certificate2? withKey = store.LoadPrivateKey(match.Thumbprint, null);
        if (withKey is not null)
            Certificate = withKey;
        return withKey;
    }

    private bool Matches(X509Certificate2 certificate, string? applicationUri)
    {
        if (!string.IsNullOrEmpty(Thumbprint))
            return string.Equals(certificate.Thumbprint, Thumbprint, StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(SubjectName))
        {
            string wanted = CommonNameOf(SubjectName);
            return string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), wanted, StringComparison.Ordinal)
                || string.Equals(certificate.Subject, SubjectName, StringComparison.Ordinal);
        }
        if (!string.IsNullOrEmpty(applicationUri))
            return X509Utils.GetApplicationUrisFromCertificate(certificate).Contains(applicationUri, StringComparer.Ordinal);
        return true;
    }

    private static string CommonNameOf(string subjectName)
    {
        foreach (string part in subjectName.Split(','))
        {
            string trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..];
        }
        return subjectName;
    }
}

public class CertificateIdentifierCollection : List<CertificateIdentifier>
{
    public CertificateIdentifierCollection() { }
    public CertificateIdentifierCollection(IEnumerable<CertificateIdentifier> collection) : base(collection) { }
}

/// <summary>Checks a certificate against the trust lists, or decides for an untrusted one.</summary>
public interface ICertificateValidator
{
    Task ValidateAsync(X509Certificate2Collection certificateChain, CancellationToken ct = default);
}

/// <summary>Tells the handlers of <see cref="CertificateValidator.CertificateValidation"/> why a certificate failed.</summary>
public class CertificateValidationEventArgs : EventArgs
{
    public CertificateValidationEventArgs(ServiceResult error, X509Certificate2 certificate)
    {
        Error = error;
        Certificate = certificate;
    }

    public ServiceResult Error { get; }
    public X509Certificate2 Certificate { get; }

    /// <summary>Set by a handler to accept the certificate anyway.</summary>
    public bool Accept { get; set; }
}

public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

/// <summary>
/// Trusts a certificate whose thumbprint is in the configuration's trusted peer or issuer store, or
/// that is one of the application's own certificates. Any other certificate is untrusted: the
/// <see cref="CertificateValidation"/> handlers may accept it (remembered until
/// <see cref="ResetValidatedCertificates"/>); otherwise it is written to the rejected store and the
/// validation fails with BadCertificateUntrusted.
/// </summary>
public class CertificateValidator : ICertificateValidator
{
    private readonly Lock _gate = new();
    private readonly ITelemetryContext? _telemetry;
    private HashSet<string> _trusted = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _accepted = new(StringComparer.OrdinalIgnoreCase);
    private string? _rejectedStorePath;
    private bool _autoAccept;

    public CertificateValidator(ITelemetryContext? telemetry = null) => _telemetry = telemetry;

    public event CertificateValidationEventHandler? CertificateValidation;

    /// <summary>Reads the trust lists named by the configuration.</summary>
    public virtual async Task UpdateAsync(ApplicationConfiguration configuration, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        SecurityConfiguration security = configuration.SecurityConfiguration ?? new SecurityConfiguration();
        var trusted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string? storePath in new[] { security.TrustedPeerCertificates?.StorePath, security.TrustedIssuerCertificates?.StorePath })
        {
            if (string.IsNullOrWhiteSpace(storePath))
                continue;
            using var store = new DirectoryCertificateStore(_telemetry);
            store.Open(storePath, noPrivateKeys: true);
            foreach (X509Certificate2 certificate in await store.EnumerateAsync(ct).ConfigureAwait(false))
            {
                using (certificate)
                    trusted.Add(certificate.Thumbprint);
            }
        }
        foreach (CertificateIdentifier identifier in security.ApplicationCertificates ?? [])
        {
            X509Certificate2? own = await identifier.FindAsync(false, configuration.ApplicationUri, _telemetry, ct).ConfigureAwait(false);
            if (own is not null)
                trusted.Add(own.Thumbprint);
        }

        lock (_gate)
        {
            _trusted = trusted;
            _rejectedStorePath = security.RejectedCertificateStore?.StorePath;
            _autoAccept = security.AutoAcceptUntrustedCertificates;
        }
    }

    /// <summary>Forgets the certificates the handlers accepted, so they are asked again.</summary>
    public void ResetValidatedCertificates()
    {
        lock (_gate)
            _accepted.Clear();
    }

    public virtual Task ValidateAsync(X509Certificate2Collection certificateChain, CancellationToken ct = default) =>
        ValidateAsync(certificateChain, null!, ct);

    public virtual async Task ValidateAsync(X509Certificate2Collection chain, ConfiguredEndpoint endpoint, CancellationToken ct = default)
    {
        if (chain is null || chain.Count == 0)
            throw new ServiceResultException(StatusCodes.BadCertificateUntrusted, "No certificate was given.");

        X509Certificate2 certificate = chain[0];
        bool autoAccept;
        string? rejectedStorePath;
        lock (_gate)
        {
            if (_trusted.Contains(certificate.Thumbprint) || _accepted.Contains(certificate.Thumbprint))
                return;
            autoAccept = _autoAccept;
            rejectedStorePath = _rejectedStorePath;
        }

        var args = new CertificateValidationEventArgs(
            new ServiceResult(StatusCodes.BadCertificateUntrusted, "Certificate is not trusted."),
            certificate)
        {
            Accept = autoAccept,
        };
        CertificateValidation?.Invoke(this, args);
        if (args.Accept)
        {
            lock (_gate)
                _accepted.Add(certificate.Thumbprint);
            return;
        }

        if (!string.IsNullOrWhiteSpace(rejectedStorePath))
        {
            using var store = new DirectoryCertificateStore(_telemetry);
            store.Open(rejectedStorePath, noPrivateKeys: true);
            using X509Certificate2 publicPart = X509CertificateLoader.LoadCertificate(certificate.RawData);
            await store.AddAsync(publicPart, null, ct).ConfigureAwait(false);
        }

        throw new ServiceResultException(StatusCodes.BadCertificateUntrusted,
            "Certificate is not trusted: " + certificate.Subject);
    }
}

/// <summary>Reads the OPC UA names out of a certificate's subject alternative name.</summary>
public static class X509Utils
{
    private const string SubjectAltNameOid = "2.5.29.17";
    private static readonly Asn1Tag UriTag = new(TagClass.ContextSpecific, 6);
    private static readonly Asn1Tag DnsTag = new(TagClass.ContextSpecific, 2);
    private static readonly Asn1Tag IpTag = new(TagClass.ContextSpecific, 7);

    /// <summary>The URIs of the subject alternative name (an OPC UA application URI is one of them).</summary>
    public static IReadOnlyList<string> GetApplicationUrisFromCertificate(X509Certificate2 certificate) =>
        ReadAlternativeNames(certificate).Where(n => n.Tag == UriTag).Select(n => n.Value).ToList();

    /// <summary>The DNS names and IP addresses of the subject alternative name.</summary>
    public static IList<string> GetDomainsFromCertificate(X509Certificate2 certificate) =>
        ReadAlternativeNames(certificate).Where(n => n.Tag == DnsTag || n.Tag == IpTag).Select(n => n.Value).ToList();

    private static List<(Asn1Tag Tag, string Value)> ReadAlternativeNames(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var names = new List<(Asn1Tag, string)>();
        X509Extension? extension = certificate.Extensions[SubjectAltNameOid];
        if (extension is null)
            return names;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        AsnReader sequence = reader.ReadSequence();
        while (sequence.HasData)
        {
            Asn1Tag tag = sequence.PeekTag();
            if (tag == UriTag || tag == DnsTag)
            {
                names.Add((tag, sequence.ReadCharacterString(UniversalTagNumber.IA5String, tag)));
            }
            else if (tag == IpTag)
            {
                names.Add((tag, new System.Net.IPAddress(sequence.ReadOctetString(tag)).ToString()));
            }
            else
            {
                sequence.ReadEncodedValue();
            }
        }
        return names;
    }
}
