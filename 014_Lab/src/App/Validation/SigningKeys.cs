using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System.Security.Cryptography;

namespace App.Validation;

/// <summary>
/// A public key the desktop holds for checking the signed station license.
/// </summary>
/// <remarks>
/// The private key never reaches this process. It signs only on the Backend; the desktop's
/// public key here exists to confirm that a received license was issued by that
/// signer and not altered. <see cref="Kid"/> is the client's identifier
/// for what it knows; whether the license being verified names one it knows is the decision
/// <see cref="LicenseVerifier"/> makes.
/// </remarks>
internal sealed class VerificationKey
{
    private const string PublicKeyLabel = "PUBLIC KEY";

    private readonly byte[] _subjectPublicKeyInfo;
    private readonly string _kid;

    private VerificationKey(byte[] subjectPublicKeyInfo)
    {
        _subjectPublicKeyInfo = subjectPublicKeyInfo;
        // The kid is derived from the re-exported DER, not from the PEM text, so whitespace or
        // line breaks in the PEM do not change it.
        _kid = ComputeKid(subjectPublicKeyInfo);
    }

    /// <summary>The identifier of this key: the first eight SHA-256 bytes of its DER, lower-case hex.</summary>
    public string Kid => _kid;

    /// <summary>
    /// Reads a key from its PEM text; a portable route for reading a key whether it was stored
    /// as a PEM file or embedded as a string. Rejects a PEM block that is not a P-256 public
    /// key.
    /// </summary>
    public static VerificationKey FromPem(string pem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pem);

        PemFields fields = PemEncoding.Find(pem);
        ReadOnlySpan<char> label = pem.AsSpan(fields.Label);

        // The label must be exactly "PUBLIC KEY", compared ordinally. A certificate or private-key
        // block is refused before any bytes are decoded.
        if (!MemoryExtensions.Equals(label, PublicKeyLabel, StringComparison.Ordinal))
        {
            throw new ArgumentException("A license signing key is a PEM PUBLIC KEY block.", nameof(pem));
        }

        using ECDsa key = ECDsa.Create();
        // FromBase64String throws FormatException on malformed data, and the import throws
        // CryptographicException on data that is not a key. AddKey catches both.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pem[fields.Base64Data]), out _);

        // A 256-bit size check admits only P-256 among the curves ECDsa imports here. Keys on
        // other curves are rejected rather than trusted.
        if (key.KeySize != 256)
        {
            throw new CryptographicException("A license signing key is an ECDSA P-256 key.");
        }

        // The key is stored as exported SubjectPublicKeyInfo bytes and re-imported for each
        // verification, so no ECDsa object outlives a single call.
        return new VerificationKey(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Verifies an IEEE-P1363 r‖s signature over its exact bytes — the form the .NET ECDsa does
    /// not use by default but <see cref="ECDsa.VerifyData(byte[], byte[], System.Security.Cryptography.HashAlgorithmName, DSASignatureFormat)"/> does.
    /// A malformed key or signature is a false, not an exception, since a license file can be corrupt on
    /// purpose.
    /// </summary>
    public bool VerifySignature(byte[] data, byte[] signature)
    {
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(_subjectPublicKeyInfo, out _);

            // P1363 means a fixed-width r‖s pair, 64 bytes for P-256. A DER-encoded signature of
            // the same pair does not verify with this format.
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>The client's identifier for a key: the first eight SHA-256 bytes of its DER, in lower-case hex.</summary>
    internal static string ComputeKid(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        // Eight hash bytes become 16 lower-case hex characters. For example, bytes 0A 1B … give
        // "0a1b…".
        return Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo), 0, 8).ToLowerInvariant();
    }
}

/// <summary>
/// The public keys a build accepts for the signed station license: the
/// production key compiled into the desktop.
/// </summary>
internal static class TrustedKeys
{
    /// <summary>
    /// The production public key, SubjectPublicKeyInfo in PEM — compiled in, because every other
    /// trust anchor this client holds (the serving certificate, the sign-in provider's discovery
    /// document) arrives through a channel the appliance cannot validate before it can speak, and
    /// this one would be strictly worse. Private part never lives in this repository: it is
    /// generated in the Backend's runtime secret stores and exists only there.
    /// </summary>
    internal const string ProductionKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQnZHudhXnguc5cZnjF79GJDNQKIn
        Rn+W8Bocx606t9qjGHvAAvgfQwJzOdJ9g7HDzKd+7oZgKWDARUlt8nCc4A==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// The keys are loaded once, on first use of the class. A key that fails to parse is logged and
    /// omitted, so the list can be empty, and then no license verifies.
    /// </summary>
    private static readonly IReadOnlyList<VerificationKey> AcceptedKeys = LoadAccepted();

    /// <summary>The keys a license signature is checked against.</summary>
    internal static IReadOnlyList<VerificationKey> Accepted => AcceptedKeys;

    private static IReadOnlyList<VerificationKey> LoadAccepted()
    {
        List<VerificationKey> keys = new();

        AddKey(keys, ProductionKeyPem, "production");

        return keys;
    }

    private static void AddKey(List<VerificationKey> keys, string? pem, string which)
    {
        // A blank PEM adds no key and writes no log entry.
        if (string.IsNullOrWhiteSpace(pem))
        {
            return;
        }

        try
        {
            keys.Add(VerificationKey.FromPem(pem));
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException or FormatException)
        {
            AppLog.For(LogSource.App).Error(exception, "The {Which} license signing key compiled into this build could not be read; no license it signs is accepted.", which);
        }
    }
}
