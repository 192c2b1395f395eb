using Avalonia.Controls;
using Avalonia.Platform;

namespace Lab.Desktop.Launcher.Core;

/// <summary>The product's fixed window mark, shipped as an Avalonia resource.</summary>
internal static class BrandIcon
{
    private static readonly Uri Source = new("avares://Lab.Desktop.Launcher/Assets/FentatiaLab.ico");

    /// <summary>The mark as a window icon; null when the resource cannot be read, so a window opens without it.</summary>
    public static WindowIcon? TryLoad()
    {
        try
        {
            using var stream = AssetLoader.Open(Source);
            return new WindowIcon(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
