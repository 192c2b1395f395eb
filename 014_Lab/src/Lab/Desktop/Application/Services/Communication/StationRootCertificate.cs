using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Communication;

// The one root of trust this station puts in front of what devices dial: every
// server certificate StationServerCertificate issues is signed by it. It is
// self-signed and its key never leaves the station; what does leave is the
// public PEM file, which charge points and gateways install.
//
// Created once. An existing root is returned as is, so a device installs the
// public file once and never again.
public static class StationRootCertificate
{
    // the start of the root's validity; it runs to InboundServerCertificate.NoExpiry
    internal static readonly DateTime ValidFrom = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // stem of everything published for charge points: FentatiaLabConnector-<name>.pem.
    public const string FileStem = "FentatiaLabConnector";
    /// <summary>
    /// StationNameOf depends on this exact prefix; changing it makes every existing root read back
    /// under its whole subject.
    /// </summary>
    public const string SubjectPrefix = "Fentatia Lab Connector";

    private const string EquipmentAccessFile = "equipment-access.json";

    // Entropy for DPAPI. Not secret -- the protection itself is bound to the current user.
    private static readonly byte[] ProtectionEntropy =
        Encoding.UTF8.GetBytes("FentatiaLab.Desktop.ConnectorRootKey.v1");

    /// <summary>
    /// Serialises Resolve so two callers cannot both mint a root and overwrite each other's key and
    /// password files.
    /// </summary>
    private static readonly object Gate = new();

    public static string Pkcs12Path(string workingDirectory) =>
        Path.Combine(InboundServerCertificate.Directory(workingDirectory), "FentatiaLabConnector.pfx");

    public static string PasswordPath(string workingDirectory) => Pkcs12Path(workingDirectory) + ".dpapi";

    public static string PublicDirectory(string workingDirectory) =>
        Path.Combine(workingDirectory, "pki", "station");

    // the file name carries the station name, with every character a file name
    // cannot hold replaced by '-'.
    // trimmed like CommonNameFor: a name that reaches this with stray whitespace must
    // not publish a file of a different name than the subject its certificates carry
    public static string PublicFileName(string stationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationName);
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new StringBuilder(stationName.Length);
        // Checked for blank before trimming, so a name of only whitespace throws rather than
        // giving "FentatiaLabConnector-.pem".
        var name = stationName.Trim();
        foreach (var character in name)
            safe.Append(Array.IndexOf(invalid, character) >= 0 ? '-' : character);
        return FileStem + "-" + safe + ".pem";
    }

    // the subject this station names itself: the prefix with the station name as a
    // suffix. StationNameOf below reads it back, and any certificate that carries no
    // suffix keeps the bare name it was minted as.
    public static string CommonNameFor(string stationName) => $"{SubjectPrefix} ({stationName.Trim()})";

    // marker written when a new root takes the place of an earlier one or of earlier
    // certificates: the public file is what every device installs, so it cannot also
    // carry the news each of them needs
    public static string ReplacementMarkPath(string workingDirectory) =>
        Path.Combine(InboundServerCertificate.Directory(workingDirectory), FileStem + ".replaced");

    // The single file to hand over: the newest FentatiaLabConnector-<name>.pem under
    // PublicDirectory, and nothing when there is none -- legacy material keeps its
    // old filenames, and showing that as "the station root" would hand a charge
    // point a certificate nothing is signed with.
    //
    // Newest by write time, not by name: one station republished under a renamed
    // root leaves two files here, and the newest is the one written last.
    public static string? PublicFile(string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory))
            return null;
        try
        {
            var directory = PublicDirectory(workingDirectory);
            if (!Directory.Exists(directory))
                return null;
            // The pattern needs the dash, so a file named only by the stem is never picked.
            return new DirectoryInfo(directory).EnumerateFiles(FileStem + "-*.pem")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => file.FullName)
                .FirstOrDefault();
        }
        // a directory we may admit in name but cannot read and one that vanished
        // between the two calls mean the same operator position: nothing is
        // published as yet
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // the report the desk shows. A public file that cannot be read or parsed reads
    // the same as none: there is no root here to publish
    public static StationRootReport? Read(string workingDirectory)
    {
        var file = PublicFile(workingDirectory);
        if (file == null)
            return null;
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificateFromFile(file);
            // ValidUntil is the NotAfter of the published file, which may differ from the stored
            // root if the file was replaced by hand.
            return new StationRootReport(file, certificate.NotAfter, WasReplacedThisRun(workingDirectory));
        }
        catch (Exception exception) when (exception is CryptographicException or IOException
            or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // whether the root was freshly minted since this process started: the mark's
    // mtime is the date, and "this run" is this process's start time.
    public static bool WasReplacedThisRun(string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory))
            return false;
        var mark = ReplacementMarkPath(workingDirectory);
        try
        {
            // A mark written by an earlier run is older than this process's start and reads as
            // false.
            return File.Exists(mark) && File.GetLastWriteTimeUtc(mark) >= ProcessStartTimeUtc();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    // The station's root. Creates it on first use, renews nothing later: an existing
    // root is returned as is, because a new one orphans every certificate already
    // handed out.
    public static X509Certificate2 Resolve(string workingDirectory, string stationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationName);

        lock (Gate)
        {
            var path = Pkcs12Path(workingDirectory);
            var replaced = false;
            // A key file with no readable password file also ends in Load returning null, and so
            // in a new root.
            if (File.Exists(path))
            {
                var existing = Load(workingDirectory);
                if (existing != null)
                {
                    // republished if the public file went missing
                    PublishPublicFile(workingDirectory, existing);
                    return existing;
                }
                // A damaged or un-openable root is replaced, and everything signed with it
                // orphaned -- accepted for the same reason a missing one is: the station
                // must answer again.
                replaced = true;
                Log.Error("The stored station root could not be opened and was replaced; every charge point and gateway needs the new file once");
            }

            // a station that already handed out certificates before it had a root counts
            // as a replacement too: the devices that trusted those need the new file once
            var replacesEarlier = replaced || HasLegacyMaterial(workingDirectory);
            // The stationName argument only matters here; an existing root keeps the name it was
            // minted with.
            return Mint(workingDirectory, stationName, replacesEarlier);
        }
    }

    // DPAPI for the current user where the platform has it; elsewhere the bytes are
    // stored as they are.
    private static byte[] Protect(string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        if (!OperatingSystem.IsWindows())
            return bytes;
        // Only the same Windows user can unprotect this, so running under another account makes
        // Load fail and a new root be minted.
        return ProtectedData.Protect(bytes, ProtectionEntropy, DataProtectionScope.CurrentUser);
    }

    private static Serilog.ILogger Log => AppLog.For(LogSource.App, "Station root certificate");

    private static X509Certificate2? Load(string workingDirectory)
    {
        try
        {
            var stored = File.ReadAllBytes(PasswordPath(workingDirectory));
            // Must mirror Protect: on Windows the stored bytes are DPAPI output, elsewhere plain
            // UTF-8.
            var password = Encoding.UTF8.GetString(OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(stored, ProtectionEntropy, DataProtectionScope.CurrentUser)
                : stored);
            // Exportable so the key can be exported later, matching the instance Mint returns.
            return X509CertificateLoader.LoadPkcs12FromFile(Pkcs12Path(workingDirectory), password, X509KeyStorageFlags.Exportable);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    private static X509Certificate2 Mint(string workingDirectory, string stationName,
        bool replacesEarlier)
    {
        using var key = RSA.Create(2048);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(CommonNameFor(stationName));

        // SHA-256 with RSA for the root's own self-signature, to match the RSA-2048
        // certificates beneath it.
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(certificateAuthority: true,
            hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature,
            critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        using var created = request.CreateSelfSigned(ValidFrom, InboundServerCertificate.NoExpiry);
        // 32 random bytes give a 44-character base64 password that exists only inside the
        // protected password file.
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var pkcs12 = created.Export(X509ContentType.Pfx, password);

        Directory.CreateDirectory(InboundServerCertificate.Directory(workingDirectory));
        // The password goes down before the PKCS#12: a crash between the two leaves no key file,
        // so the next start mints again rather than finding a key file it cannot open.
        File.WriteAllBytes(PasswordPath(workingDirectory), Protect(password));
        File.WriteAllBytes(Pkcs12Path(workingDirectory), pkcs12);

        // The instance that is returned is loaded from the exported PKCS#12, not the
        // one built in memory, so it carries an exportable key just like a root that
        // is loaded from disk on a later start.
        var certificate = X509CertificateLoader.LoadPkcs12(pkcs12, password, X509KeyStorageFlags.Exportable);

        // the public file is retired before the new one is written: exactly one answer may stand
        Retire(workingDirectory);
        PublishPublicFile(workingDirectory, certificate);
        if (replacesEarlier)
            File.WriteAllText(ReplacementMarkPath(workingDirectory),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        Log.Information("The station root {Subject} was created; charge points and gateways install {PublicFile}",
            certificate.Subject, PublicFileName(stationName));
        return certificate;
    }

    // writes the public file under the station name the certificate carries, unless
    // it is already there
    private static void PublishPublicFile(string workingDirectory, X509Certificate2 certificate)
    {
        var name = StationNameOf(certificate);
        var file = Path.Combine(PublicDirectory(workingDirectory), PublicFileName(name));
        if (File.Exists(file))
            return;
        Directory.CreateDirectory(PublicDirectory(workingDirectory));
        // Only the certificate is exported as PEM; the private key stays in the PKCS#12.
        File.WriteAllText(file, certificate.ExportCertificatePem());
    }

    // only the name-bound public files; legacy files under other names are left untouched
    private static void Retire(string workingDirectory)
    {
        var directory = PublicDirectory(workingDirectory);
        if (!Directory.Exists(directory))
            return;
        foreach (var file in Directory.EnumerateFiles(directory, FileStem + "-*.pem"))
            File.Delete(file);
    }

    // the station name back out of a certificate minted under the current scheme;
    // anything else -- including every certificate that carries the bare prefix --
    // is returned whole, so a foreign certificate is named as it names itself
    internal static string StationNameOf(X509Certificate2 certificate)
    {
        var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        var prefix = SubjectPrefix + " (";
        // For example "Fentatia Lab Connector (Bay 3)" gives "Bay 3"; "Fentatia Lab Connector" alone
        // is returned whole.
        return name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(')')
            ? name[prefix.Length..^1]
            : name;
    }

    // whether this station already handed out certificates before it had a root
    private static bool HasLegacyMaterial(string workingDirectory)
    {
        try
        {
            return File.Exists(InboundServerCertificate.LegacyPublicPath(workingDirectory))
                || File.Exists(Path.Combine(workingDirectory, "pki", "ocpp", EquipmentAccessFile))
                || File.Exists(Path.Combine(workingDirectory, "pki", "lorawan", EquipmentAccessFile));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // This process's own start time in UTC.
    internal static DateTime ProcessStartTimeUtc()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return process.StartTime.ToUniversalTime();
    }
}
