namespace Lab.Desktop.Application.Services.Update;

public static class UpdateFeed
{
    private const string PreviewPrefix = "preview-";

    /// <summary>
    /// Ensures the package-feed URL is the preview profile when
    /// <paramref name="preview"/> is true by prefixing its file-name segment
    /// with "preview-" (idempotent: a URL that already carries the prefix is
    /// returned unchanged).
    /// Returns the resolved URL together with the profile name the file name
    /// implies afterwards. Stable (preview false) returns the URL
    /// and profile unchanged.
    /// </summary>
    public static (string FeedUrl, string ProfileName) Resolve(string feedUrl, bool preview)
    {
        var trimmed = feedUrl.Trim().TrimEnd('/', '\\');
        var lastSeparator = trimmed.LastIndexOfAny(['/', '\\']);
        // With no separator the folder is empty and the whole input counts as the file name.
        var folder = lastSeparator < 0 ? string.Empty : trimmed[..(lastSeparator + 1)];
        var fileName = trimmed[(lastSeparator + 1)..];

        // The prefix check ignores case, so "Preview-x" is not prefixed again.
        if (preview && !fileName.StartsWith(PreviewPrefix, StringComparison.OrdinalIgnoreCase))
        {
            fileName = PreviewPrefix + fileName;
        }

        // The returned profile name is the final file name, e.g. "preview-stable".
        return (folder + fileName, fileName);
    }
}
