using System.Security.Cryptography;
using System.Text;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Remembers whether a secret field (a password, a key, a token) was typed since its value was last
/// saved, without keeping the secret itself: only a digest of the saved value is held, so nothing
/// here can reveal or copy it.
/// </summary>
public sealed class UnreadableSecretMemory
{
    private byte[] _saved = Digest(null);
    private bool _typed;

    /// <summary>The value as it was loaded from, or saved to, the configuration.</summary>
    public void Loaded(string? value)
    {
        _saved = Digest(value);
        _typed = false;
    }

    /// <summary>The value as the operator typed it.</summary>
    public void Entered(string? value) => _typed = !CryptographicOperations.FixedTimeEquals(Digest(value), _saved);

    /// <summary>Whether <paramref name="current"/> was typed and differs from the saved value, so it is not saved yet.</summary>
    public bool StayedBehind(string? current) =>
        _typed && !CryptographicOperations.FixedTimeEquals(Digest(current), _saved);

    private static byte[] Digest(string? value) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(value is null ? "\0null" : "\u0001" + value));
}
