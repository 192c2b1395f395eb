namespace Lab.Desktop.Application.Services.Communication;

public static class StationApplicationCertificate
{
    /// <summary>
    /// Finds the stored file whose name ends in "[&lt;thumbprint&gt;]", matched without regard to
    /// case; null or blank inputs, a missing certs directory and no match all give null.
    /// </summary>
    public static string? FileOf(string storePath, string thumbprint, string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(storePath) || string.IsNullOrWhiteSpace(thumbprint))
            return null;

        try
        {
            // A relative store path is taken against the working directory when one is given,
            // otherwise against the process's current directory.
            var directory = Path.Combine(Path.IsPathFullyQualified(storePath) || string.IsNullOrWhiteSpace(workingDirectory)
                ? Path.GetFullPath(storePath)
                : Path.GetFullPath(Path.Combine(workingDirectory, storePath)), "certs");
            if (!Directory.Exists(directory))
                return null;

            var marker = "[" + thumbprint + "]";
            // Only the first match is returned when more than one file carries the same
            // thumbprint.
            return Directory.EnumerateFiles(directory, "*.der").FirstOrDefault(
                file => Path.GetFileNameWithoutExtension(file).EndsWith(marker, StringComparison.OrdinalIgnoreCase));
        }
        // a store path that cannot be resolved, a directory that cannot be read
        // and one that vanished between the two calls all mean the same: there
        // is no file to show
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
