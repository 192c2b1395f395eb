using Lab.Desktop.Web.Hosting;
namespace Lab.Desktop.Web.Components.Tour;

/// <summary>Stop-clip resolution and discovery: maps a <c>TourStop.Clip</c> name to its
/// served .webm and answers whether the file is present under the web root.</summary>

internal static class TourClips
{
    /// <summary>The relative URL the page plays for <c>clip</c> (string concat, not
    /// Path.Combine: a URL is '/'-joined on every platform).</summary>
    public static string UrlOf(string clip) => "tour/clips/" + clip + ".webm";

    /// <summary>Whether <c>clip</c>'s .webm ships under the web root.</summary>
    public static bool Exists(string clip) => File.Exists(
        Path.Combine(EmbeddedWebHost.StaticRoot, "tour", "clips", clip + ".webm"));
}
