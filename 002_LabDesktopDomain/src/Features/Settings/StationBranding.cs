using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Domain.Features.Settings;

/// <summary>The singleton row that personalizes the Client for this station.</summary>
/// <remarks>
/// <para>
/// Branding is presentation, not identity: the Client brands its own window from
/// whatever this holds, so the laboratory can see at a glance which station it is
/// driving. <see cref="Id"/> is always <see cref="SingletonId"/>.
/// </para>
/// <para>
/// <see cref="LogoFile"/> names an image in the station's branding directory, or
/// <c>null</c> for the default.
/// <see cref="Name"/> is the product name as the laboratory chose to display it.
/// </para>
/// </remarks>
public sealed class StationBranding
{
  /// <summary>The one valid <see cref="Id"/>.</summary>
  public const int SingletonId = 1;

  /// <summary>The longest a station product name may be, in characters.</summary>
  public const int NameMaxLength = 40;

  /// <summary>Always <see cref="SingletonId"/>.</summary>
  public int Id { get; set; } = SingletonId;

  /// <summary>Gets or sets the station product name, or <c>null</c> for the build's.</summary>
  public string? Name { get; set; }

  /// <summary>Gets or sets the file name of the station logotype, or <c>null</c> for the default.</summary>
  public string? LogoFile { get; set; }

  /// <summary>Gets or sets the file name of the station's logotype in its dark form, or <c>null</c>.</summary>
  public string? DarkLogoFile { get; set; }

  /// <summary>Gets or sets the file name of the station's window icon, or <c>null</c> for the default.</summary>
  public string? IconFile { get; set; }

  /// <summary>Returns the file name of <paramref name="image"/>, or <c>null</c> when the station uses the default.</summary>
  public string? FileOf(BrandingImage image)
    => image switch
    {
      BrandingImage.Logo => LogoFile,
      BrandingImage.DarkLogo => DarkLogoFile,
      BrandingImage.Icon => IconFile,
      _ => null,
    };

  /// <summary>Returns a copy naming <paramref name="fileName"/> as the station's <paramref name="image"/>.</summary>
  /// <remarks>
  /// Pure, so the caller decides when to write the branding.
  /// </remarks>
  public StationBranding WithFile(BrandingImage image, string fileName)
    => new()
    {
      Name = this.Name,
      LogoFile = image is BrandingImage.Logo ? fileName : this.LogoFile,
      DarkLogoFile = image is BrandingImage.DarkLogo ? fileName : this.DarkLogoFile,
      IconFile = image is BrandingImage.Icon ? fileName : this.IconFile,
    };

  /// <summary>Returns a copy of this branding using <paramref name="name"/> as the product name.</summary>
  /// <remarks>
  /// Pure, so the caller decides when to write the branding.
  /// </remarks>
  public StationBranding WithName(string name)
    => new() { Name = name, LogoFile = LogoFile, DarkLogoFile = DarkLogoFile, IconFile = IconFile };
}
