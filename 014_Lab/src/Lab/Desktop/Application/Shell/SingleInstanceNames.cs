using System.Security.Cryptography;
using System.Text;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The names of the single-instance mutex and of the signal that asks the running copy to show
/// its window, so a second launch brings that window forward instead of stacking a second copy.
/// </summary>
/// <remarks>
/// Both names are keyed to the data folder, so folders run side by side do not collide, and may
/// live in this session only or in every session on the machine.
/// </remarks>
public static class SingleInstanceNames
{
    /// <summary>``Global\`` — every session on the machine, ``Local\`` — this session only.</summary>
    private const string EverySession = @"Global\";
    private const string ThisSession = @"Local\";
    /// <summary>
    /// Shared by both names; only the middle word differs, so the mutex and the signal never
    /// collide.
    /// </summary>
    private const string Prefix = "FentatiaLab.Desktop.";

    /// <summary>
    /// Defaults to this session only; passing true makes a copy in another session also count as
    /// running.
    /// </summary>
    public static string MutexFor(string dataRoot, bool everySession = false) =>
        Namespace(everySession) + Prefix + "SingleInstance." + Key(dataRoot);

    public static string ShowSignalFor(string dataRoot, bool everySession = false) =>
        Namespace(everySession) + Prefix + "ShowRequest." + Key(dataRoot);

    private static string Namespace(bool everySession) => everySession ? EverySession : ThisSession;
    
    /// <summary>A stable, name-safe key for a data folder: the SHA-256 of its full path with
    /// trailing separators trimmed and case folded, so two spellings of the same folder give
    /// one key.</summary>
    private static string Key(string dataRoot)
    {
        // GetFullPath resolves relative paths against the current directory, so the same relative
        // argument from different working folders gives different keys.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot)).ToLowerInvariant();
        // UTF-8 bytes of the folded path are hashed, so the key does not depend on the machine's
        // code page.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        // Keeps 16 hex characters, which is the first 8 bytes of the hash, short enough for object
        // names.
        return Convert.ToHexString(hash)[..16];
    }
}
