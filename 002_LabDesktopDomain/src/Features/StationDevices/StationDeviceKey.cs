using System.Security.Cryptography;
using System.Text;

namespace Lab.Desktop.Domain.Features.StationDevices;

/// <summary>A station device's trust token: 32 cryptographically random bytes as unpadded URL-safe Base64 (43 characters), stored as its SHA-256 hash.</summary>
public static class StationDeviceKey
{
    /// <summary>The number of random bytes behind a key.</summary>
    private const int KeyBytes = 32;

    /// <summary>The character length of every key.</summary>
    public const int KeyLength = 43;

    /// <summary>A fresh key with the hash the device record stores.</summary>
    public static (string Key, string KeyHash) Create()
    {
        string key = Base64Url(RandomNumberGenerator.GetBytes(KeyBytes));
        return (key, HashOf(key));
    }

    /// <summary>The stored form of a key: Base64 of its SHA-256.</summary>
    public static string HashOf(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(key)));
    }

    /// <summary>True when a presented key has the shape a key is created in.</summary>
    public static bool IsWellFormed(string? presented)
        => presented is { Length: KeyLength } && presented.All(IsUnpaddedBase64UrlCharacter);

    /// <summary>True when the presented key's hash is this record's hash, compared without revealing where they differ.</summary>
    public static bool Matches(string? presented, string? hash)
    {
        if (!IsWellFormed(presented) || string.IsNullOrEmpty(hash))
        {
            return false;
        }
        byte[] presentedHash = SHA256.HashData(Encoding.ASCII.GetBytes(presented!));
        byte[] storedHash;
        try
        {
            storedHash = Convert.FromBase64String(hash);
        }
        catch (FormatException)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(presentedHash, storedHash);
    }

    private static bool IsUnpaddedBase64UrlCharacter(char character)
        => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
