using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// Turns the server-provided logo bytes into native Avalonia resources such as window icons.
/// </summary>
internal static class NativeBrandIcon
{
    private const int WindowIconSize = 256;

    /// <summary>Decodes embedded image bytes. Invalid or missing bytes deliberately leave the caller with
    /// the fixed application marks rather than turning a cosmetic image defect into a startup failure.</summary>
    public static Bitmap? Decode(byte[]? picture)
    {
        // A null or undecodable image yields null, and callers fall back to the fixed marks.
        if (picture is null) return null;
        try
        {
            using MemoryStream stream = new(picture, false);
            // The decoder reads the stream inside the using block, so the stream can be disposed
            // afterwards.
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void DrawFitted(DrawingContext context, Bitmap picture, double size)
    {
        // The image is fitted into a square of the given size; the placement decides the
        // destination rectangle.
        ShellIconPlacement placement = ShellBrand.Fit(picture.PixelSize.Width, picture.PixelSize.Height, size);
        context.DrawImage(
            picture,
            new Avalonia.Rect(0, 0, picture.PixelSize.Width, picture.PixelSize.Height),
            new Avalonia.Rect(placement.X, placement.Y, placement.Width, placement.Height));
    }

    public static WindowIcon? ForWindow(byte[]? picture)
    {
        using Bitmap? custom = Decode(picture);
        if (custom is null) return BrandIcon.TryLoad();
        // 256 by 256 pixels at 96 DPI.
        RenderTargetBitmap target = new(
            new PixelSize(WindowIconSize, WindowIconSize), new Vector(96, 96));
        try
        {
            using (DrawingContext context = target.CreateDrawingContext())
                DrawFitted(context, custom, WindowIconSize);
            // The stream is left undisposed because the returned WindowIcon is built from it.
            MemoryStream stream = new();
            target.Save(stream);
            // Rewinds after saving so the icon reads from the start of the stream.
            stream.Position = 0;
            return new WindowIcon(stream);
        }
        finally
        {
            target.Dispose();
        }
    }
}
