using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// The station's branding pictures as the page addresses them. The pictures live under the data
/// root, outside the web root, so each is carried inline as a data address read from the slot's
/// file: a re-import shows on the next render without any cache to outwait.
/// </summary>
public static class BrandingFiles
{
    private const string Png = "image/png";
    private const string Jpeg = "image/jpeg";

    /// <summary>The slot's picture as a data address, or null when the slot is empty, unreadable or not an accepted image.</summary>
    public static string? UrlOf(IStationBrandingService branding, BrandingImage image)
    {
        ArgumentNullException.ThrowIfNull(branding);
        if (branding.ResolvePath(image) is not { } path)
        {
            return null;
        }

        byte[] content;
        try
        {
            content = File.ReadAllBytes(path);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        if (content.Length == 0 || !ImportedImageFile.AcceptsContent(content))
        {
            return null;
        }

        var mediaType = content[0] == 0x89 ? Png : Jpeg;
        return $"data:{mediaType};base64,{Convert.ToBase64String(content)}";
    }

    /// <summary>The media type an address from <see cref="UrlOf"/> carries; by extension for any other address.</summary>
    public static string MediaTypeOf(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (url.StartsWith("data:", StringComparison.Ordinal))
        {
            var end = url.IndexOf(';');
            return end > 5 ? url[5..end] : Png;
        }

        return Path.GetExtension(url).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => Jpeg,
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            _ => Png,
        };
    }
}
