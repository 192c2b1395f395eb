using Lab.Desktop.Domain.Features.Process.History;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// Resolves a published-report attachment to a file inside the reports directory,
/// or nothing at all — so a tampered name can never be returned or served.
/// </summary>
public static class PublishedReportFile
{
    /// <summary>True for a name that names a published report file.</summary>
    public static bool IsPublishedName(string? storedFileName)
    {
        return RunReportArtifact.NamesPublishedFile(storedFileName);
    }

    /// <summary>
    /// The absolute path of a published report, or <c>null</c> when the name is
    /// not a published one or the resolved path escapes the reports directory.
    /// </summary>
    public static string? PathOrNull(string reportsDirectory, string storedFileName)
    {
        if (!IsPublishedName(storedFileName))
        {
            return null;
        }

        try
        {
            // Trimming the trailing separator keeps root plus one separator from doubling it.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(reportsDirectory));
            var path = Path.GetFullPath(Path.Combine(root, storedFileName));

            // Appending the separator stops a sibling such as "reports2" from matching root
            // "reports"; comparison ignores case.
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? path
                : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
