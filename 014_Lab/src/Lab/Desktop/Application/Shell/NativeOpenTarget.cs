namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Decides whether a client-chosen link may be handed to the operating system.
///
/// A website client supplies the string itself, so each surface passes its own in-root
/// directories and this is the boundary rather than a reflection of one caller.
/// </summary>
public static class NativeOpenTarget
{
    /// <summary>
    /// True when <paramref name="target"/> is an HTTP(S) URL or a file path inside one of the given
    /// roots. Everything else — <c>javascript</c>, <c>ms-settings</c>, a path that names no
    /// root — is refused, because that string would otherwise run trusted code.
    /// </summary>
    public static bool IsAllowed(string? target, params string[] roots)
    {
        // Roots are not validated up front, so an empty roots array allows only http and https
        // URLs.
        if (string.IsNullOrWhiteSpace(target)) return false;

        // Any other absolute scheme returns false here, before path handling runs; a file URL
        // falls through to the path checks.
        if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && !uri.IsFile)
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;

        // A file URL is decoded to its local path before the containment test.
        var path = uri is { IsFile: true } ? uri.LocalPath : target;
        // Relative, root-like, and volume-relative strings resolve against the CURRENT directory
        // and drive, which may be outside every root, so they are refused.
        if (!Path.IsPathFullyQualified(path)) return false;

        string full;
        // GetFullPath collapses "..", so a path such as C:\root\..\other is tested as C:\other.
        try { full = Path.GetFullPath(path); }
        catch (Exception failure) when (
            failure is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        foreach (var root in roots)
        {
            // A blank root is skipped, because GetFullPath would fail on it or resolve it against
            // the current directory.
            if (string.IsNullOrWhiteSpace(root)) continue;
            if (IsInside(full, root)) return true;
        }

        return false;
    }

    private static bool IsInside(string full, string root)
    {
        string rootFull;
        try { rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); }
        catch (Exception failure) when (
            failure is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // Appending the separator keeps C:\rootX from matching root C:\root. The comparison
        // ignores case even where the file system is case-sensitive.
        return string.Equals(Path.TrimEndingDirectorySeparator(full), rootFull, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
