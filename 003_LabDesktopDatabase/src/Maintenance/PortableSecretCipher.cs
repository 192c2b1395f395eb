using System.Security.Cryptography;
using System.Text;

namespace Lab.Desktop.Database.Maintenance;

// Seals the secrets for a configuration export. Authenticated encryption is the point: a wrong password and a flipped
// bit both fail the load rather than restoring a corrupted secret quietly, which is what an unauthenticated cipher would
// do. The primitives come from the framework — AES-GCM under a PBKDF2 key.
internal static class PortableSecretCipher
{
    /// <summary>
    /// Stored in each manifest, so changing it later still lets older exports open with their own
    /// count.
    /// </summary>
    public const int Iterations = 600_000;
    private const int SaltBytes = 16;
    private const int KeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    // The manifest carries this sealed under the candidate key. Opening it is what distinguishes "wrong password" from
    // "the export is damaged", which would otherwise look identical.
    private const string VerifierPlaintext = "QuadaTro.ConfigExport.v1";

    /// <summary>
    /// A fresh salt per export means the same password yields a different key for each file.
    /// </summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltBytes);

    public static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, KeyBytes);

    public static string SealVerifier(byte[] key) => Seal(key, VerifierPlaintext);

    public static bool VerifierOpens(byte[] key, string sealedVerifier) =>
        string.Equals(Open(key, sealedVerifier), VerifierPlaintext, StringComparison.Ordinal);

    // [nonce][tag][ciphertext], all base64.
    public static string Seal(byte[] key, string plain)
    {
        // A new random nonce per call; reusing one under the same key would break AES-GCM.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var plainBytes = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[plainBytes.Length];
        var tag = new byte[TagBytes];
        using (var aesGcm = new AesGcm(key, TagBytes))
            aesGcm.Encrypt(nonce, plainBytes, cipher, tag);

        // A 5-byte secret yields 12 + 16 + 5 = 33 bytes, 44 base64 characters.
        var blob = new byte[NonceBytes + TagBytes + cipher.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, NonceBytes);
        cipher.CopyTo(blob, NonceBytes + TagBytes);
        return Convert.ToBase64String(blob);
    }

    // Null on a wrong key, a tampered block, or text that is not a sealed block.
    public static string? Open(byte[] key, string sealedText)
    {
        byte[] blob;
        try { blob = Convert.FromBase64String(sealedText); }
        catch (FormatException) { return null; }
        // Anything shorter than nonce plus tag cannot be a sealed block; an empty ciphertext is
        // still allowed.
        if (blob.Length < NonceBytes + TagBytes) return null;

        var nonce = blob.AsSpan(0, NonceBytes);
        var tag = blob.AsSpan(NonceBytes, TagBytes);
        var cipher = blob.AsSpan(NonceBytes + TagBytes);
        var plain = new byte[cipher.Length];
        try
        {
            using var aesGcm = new AesGcm(key, TagBytes);
            aesGcm.Decrypt(nonce, cipher, tag, plain);
        }
        catch (CryptographicException) { return null; }
        return Encoding.UTF8.GetString(plain);
    }
}
