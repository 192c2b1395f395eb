using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Shell;

/// The identity the shell labels itself with — the window title and the strip above every page.
/// A stored name that names nothing falls back to the product's own name rather than to a blank
/// title bar.
public sealed record ShellBrand(string Name, byte[]? Icon)
{
    /// <summary>
    /// This is the fallback whenever the stored name is blank or whitespace.
    /// </summary>
    public const string ProductName = "Fentatia Lab";

    /// <summary>
    /// Has no icon, so a brand built from it always draws without a picture.
    /// </summary>
    public static ShellBrand Product { get; } = new(ProductName, null);

    /// What the page says: the stored name when there is one, else the product's own.
    public static string NameOf(StationBranding branding) =>
        string.IsNullOrWhiteSpace(branding.Name)
            ? ProductName
            : branding.Name.Trim();

    /// The identity as it stands: the stored name and the station's icon picture. A picture that
    /// is not an accepted image stays out of the brand (ImportedImageFile.AcceptsContent).
    public static ShellBrand Of(IStationBrandingService branding) =>
        new(
            NameOf(branding.Branding),
            IconImage(ReadFile(branding.ResolvePath(BrandingImage.Icon))));

    /// <summary>
    /// An empty or null array never reaches the content check; anything the importer rejects also
    /// yields null.
    /// </summary>
    public static byte[]? IconImage(byte[]? content) =>
        content is not null && content.Length > 0 && ImportedImageFile.AcceptsContent(content)
            ? content
            : null;

    /// Where an icon of this size sits once it is FIT into a square box rather than stretched to
    /// one — centred, whichever axis has the room left over.
    public static ShellIconPlacement Fit(int width, int height, double box)
    {
        // A degenerate size gives a placement filling the box at the origin, with a negative box
        // clamped to 0.
        if (width <= 0 || height <= 0 || box <= 0)
            return new ShellIconPlacement(0, 0, Math.Max(box, 0), Math.Max(box, 0));

        // The smaller ratio keeps both sides inside the box and preserves the aspect ratio.
        var scale = Math.Min(box / width, box / height);
        var drawnWidth = width * scale;
        var drawnHeight = height * scale;
        // For example, 200×100 in a 50 box gives scale 0.25, drawn as 50×25, at X 0 and Y 12.5.
        return new ShellIconPlacement(
            X: (box - drawnWidth) / 2,
            Y: (box - drawnHeight) / 2,
            Width: drawnWidth,
            Height: drawnHeight);
    }

    /// The slot that is drawn for the station's picture in this theme: the dark one when the
    /// theme is dark and the station keeps one, else the light slot — <c>null</c> where there is
    /// no picture at all.
    public static BrandingImage? LogoFor(StationBranding branding, bool dark) =>
        string.IsNullOrEmpty(branding.LogoFile)
            ? null
            : dark && !string.IsNullOrEmpty(branding.DarkLogoFile)
                ? BrandingImage.DarkLogo
                : BrandingImage.Logo;

    /// The file's content, or null where there is no path or it cannot be read.
    private static byte[]? ReadFile(string? path)
    {
        // An unresolved path means there is no icon, rather than an error.
        if (path is null) return null;
        // Only I/O and access failures are swallowed; any other exception propagates to the
        // caller.
        try { return File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable picture leaves the brand without an icon.
            return null;
        }
    }
}
