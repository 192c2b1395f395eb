using System;
using System.Security.Cryptography;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// Opaque secrets held by the station, stored salted and hashed so a copied
/// database cannot sign anyone in: the PIN a user signs in with, and the
/// recovery key that resets it.
///
/// <para>
/// PBKDF2-SHA256 rather than a bare hash: a PIN is four to six digits, so
/// without the slow, salted derivation a stolen file is trivial to invert.
/// </para>
/// </summary>
public static class SecretHasher
{
    /// <summary>
    /// Verify reuses this algorithm and Iterations, and stored records keep neither. Changing
    /// either one stops every existing hash from verifying.
    /// </summary>
    private static readonly HashAlgorithmName Algorithm = HashAlgorithmName.SHA256;

    /// <summary>The salt's length in bytes.</summary>
    private const int SaltBytes = 16;

    /// <summary>The length in bytes of a newly derived hash.</summary>
    private const int HashBytes = 32;

    /// <summary>
    /// The PBKDF2 iteration count. A sign-in tolerates the cost; an attacker
    /// with the file pays it on every guess.
    /// </summary>
    private const int Iterations = 100_000;

    /// <summary>
    /// The length in bytes of a sealed credential.
    /// </summary>
    private const int SealedCredentialBytes = 32;

    /// <summary>
    /// A fresh salt is drawn on every call, so the same secret hashes differently each time, and
    /// both outputs must be stored together. The hash is 44 base64 characters and the salt 24.
    /// </summary>
    public static (string Hash, string Salt) Hash(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);

        return (
            Convert.ToBase64String(
                Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, Algorithm, HashBytes)),
            Convert.ToBase64String(salt));
    }

    public static bool Verify(string secret, string? hash, string? salt)
    {
        // With nothing stored there is nothing to match, so the result is a refusal, not an
        // exception.
        if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt))
        {
            return false;
        }

        byte[] saltBytes;
        byte[] hashBytes;

        try
        {
            saltBytes = Convert.FromBase64String(salt);
            hashBytes = Convert.FromBase64String(hash);
        }
        catch (FormatException)
        {
            // Stored text that is not valid base64 counts as a mismatch.
            return false;
        }

        // The candidate hash is derived at the stored hash's own length, so a
        // record written under a different digest size still compares cleanly.
        var candidate = Rfc2898DeriveBytes.Pbkdf2(
            secret, saltBytes, Iterations, Algorithm, hashBytes.Length);

        // The comparison time does not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(candidate, hashBytes);
    }

    /// <summary>
    /// A recovery key of three dash-separated groups of four characters, drawn
    /// from a 31-character alphabet that leaves out I, L, O, 0 and 1, which
    /// read alike.
    /// </summary>
    private const string RecoveryAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string GenerateRecoveryKey()
    {
        // 14 = three groups of 4 characters plus 2 dashes.
        Span<char> characters = stackalloc char[14];
        var position = 0;

        for (var group = 0; group < 3; group++)
        {
            if (group > 0)
            {
                characters[position++] = '-';
            }

            for (var digit = 0; digit < 4; digit++)
            {
                // GetInt32 draws each index uniformly. At about 4.95 bits a character, 12
                // characters give about 59 bits.
                characters[position++] = RecoveryAlphabet[
                    RandomNumberGenerator.GetInt32(RecoveryAlphabet.Length)];
            }
        }

        return new string(characters);
    }

    /// <summary>A fresh 32-byte random token, base64-encoded (256 bits of entropy).</summary>
    public static string GenerateSealedCredential() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(SealedCredentialBytes));
}
