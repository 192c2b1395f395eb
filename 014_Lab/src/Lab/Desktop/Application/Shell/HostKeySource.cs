using System.Diagnostics.CodeAnalysis;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Where the host key comes from, decided before the key is read anywhere.
///
/// A key declared in <see cref="VariableName"/> is honoured only when three things hold:
///
///   1. The data root is overridden (an ISOLATED data root).
///   2. The host is not publicly exposed.
///   3. The value is well formed: between the minimum and maximum length and made only of ASCII
///      letters, digits, '-' and '_'.
///
/// Otherwise a fresh key is generated.
/// </summary>
public static class HostKeySource
{
    /// <summary>
    /// Overrides the host key, which is otherwise generated at start.
    /// </summary>
    public const string VariableName = "QUADATRO_HOST_KEY";

    // A UUID's 32 hexadecimal characters are the shortest accepted key.
    private const int MinimumLength = 32;
    /// <summary>
    /// 128 characters is the longest accepted key; a longer value fails IsWellFormed and a
    /// generated key is used instead.
    /// </summary>
    private const int MaximumLength = 128;

    /// <summary>
    /// The key the composition root is given at startup.
    /// </summary>
    public static string ForStart(bool publicExposure = false) =>
        Choose(Declared(), IsolatedRoot(), publicExposure);

    /// <summary>
    /// True when a declared key exists but will not be honoured. Reads the same predicate
    /// ForStart uses, so the answer cannot drift from what startup does.
    /// </summary>
    public static bool DeclaredKeyIgnored(bool publicExposure = false)
    {
        // An empty variable counts as absent, so it is never reported as ignored.
        var declared = Declared();
        return declared is not null && !Honours(declared, IsolatedRoot(), publicExposure);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so a generated key always meets the
    /// minimum length and the allowed character set.
    /// </summary>
    internal static string Choose(string? declared, bool isolatedRoot, bool publicExposure = false) =>
        Honours(declared, isolatedRoot, publicExposure) ? declared! : Guid.NewGuid().ToString("N");

    /// <summary>
    /// Whether a declared key is honoured.
    /// </summary>
    internal static bool Honours([NotNullWhen(true)] string? declared, bool isolatedRoot, bool publicExposure = false) =>
        isolatedRoot && !publicExposure && IsWellFormed(declared);

    internal static bool IsWellFormed([NotNullWhen(true)] string? value)
    {
        // Null, empty and out-of-range lengths all fail this one test. For example, a 31-character
        // value is refused and a 32-character value is accepted.
        if (value is null || value.Length < MinimumLength || value.Length > MaximumLength)
            return false;

        foreach (var character in value)
        {
            // Only ASCII counts: a non-ASCII letter or digit, a space or a dot makes the whole key
            // unusable.
            if (!char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')) return false;
        }

        return true;
    }

    private static string? Declared() =>
        Environment.GetEnvironmentVariable(VariableName) is { Length: > 0 } declared ? declared : null;

    /// <summary>
    /// Any resolved override counts as isolated; the override's value itself is not inspected here.
    /// </summary>
    private static bool IsolatedRoot() =>
        DataRootOverride.Resolve() is not null;
}
