using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Owns the station name and one image per <see cref="BrandingImage"/> slot.
/// </summary>
public interface IStationBrandingService
{
    /// <summary>
    /// Changed fires when the name or an image moves.
    /// </summary>
    StationBranding Branding { get; }
    event EventHandler? Changed;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task SetNameAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports the file at sourcePath into the slot.
    /// </summary>
    Task SetImageAsync(BrandingImage image, string sourcePath, CancellationToken cancellationToken = default);

    Task ClearImageAsync(BrandingImage image, CancellationToken cancellationToken = default);

    /// <summary>Null when the slot has no imported image.</summary>
    string? ResolvePath(BrandingImage image);
}
