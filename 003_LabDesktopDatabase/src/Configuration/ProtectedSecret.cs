namespace Lab.Desktop.Database.Configuration;

using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

/// <summary>
/// Converter shared by value converters wherever a secret is persisted: protects plaintext with
/// DPAPI under the current Windows user on write (a Base64 blob in the ordinary SQLite file) and
/// restores plaintext on read. On non-Windows hosts it stores and returns the value unchanged
/// purely so the layer stays buildable and testable; the station ships on Windows.
/// </summary>
internal static class ProtectedSecret
{
    /// <summary>
    /// Entropy is mixed into every protect and unprotect call; changing it makes all stored secrets
    /// unreadable, and they then read back as empty strings.
    /// </summary>
    private static readonly byte[] Entropy = "ENTROPY_PLACEHOLDER"u8.ToArray();

    /// <summary>
    /// Shared converter: plaintext on the C# side, protected text in the database. A secret that
    /// can no longer be restored reads back as an empty string.
    /// </summary>
    public static readonly ValueConverter<string, string> Converter =
        new(plain => Protect(plain), stored => Unprotect(stored) ?? string.Empty);

    /// <summary>Same converter, used for a column that always holds a secret (e.g. a key).</summary>
    public static readonly ValueConverter<string, string> RequiredConverter = Converter;

    /// <summary>Protects a plaintext secret for storage.</summary>
    internal static string Protect(string plain) {
        // An empty secret stays empty instead of becoming a protected blob, so "no secret" remains
        // an empty column value.
        if (plain.Length == 0 || !OperatingSystem.IsWindows())
        {
            return plain;
        }

        // Protection is scoped to the current Windows user, so another account opening the same
        // database file cannot restore the value.
        return Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Restores a stored secret. Returns null when the blob was protected by another Windows user
    /// (or the machine changed) so the caller can treat the secret as lost rather than crash.
    /// </summary>
    internal static string? Unprotect(string stored) {
        // Mirrors Protect: empty and non-Windows values were stored as given, so they are returned
        // as stored.
        if (stored.Length == 0 || !OperatingSystem.IsWindows())
        {
            return stored;
        }

        // Text that is not Base64 (for example, plaintext written on a non-Windows host) raises
        // FormatException and is treated the same way as a failed decryption.
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Null tells Converter the secret is lost; it then reads back as an empty string, with
            // no exception.
            return null;
        }
    }
}
