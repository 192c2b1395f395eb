namespace Lab.Desktop.Domain.Features.Settings.Primitives;

/// <summary>
/// The three station-branding image slots (company logo, dark-theme logo,
/// application icon).
/// </summary>
public enum BrandingImage
{
    /// <summary>
    /// Each slot holds only one image.
    /// </summary>
    Logo,
    DarkLogo,
    Icon,
}
