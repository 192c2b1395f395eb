// Stand-in for QuestPDF: what a layout pass knows (the graphics it measures and draws with, the page number), the
// fonts and images it has opened, and the font lookup PDFsharp is given.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class RenderContext
{
    private readonly Dictionary<(string, float, bool, bool), XFont> _fonts = [];
    private readonly Dictionary<ImageElement, XImage> _images = [];

    static RenderContext() => SystemFontResolver.Install();

    public RenderContext(XGraphics graphics) => Graphics = graphics;

    public XGraphics Graphics { get; set; }

    public int PageNumber { get; set; } = 1;

    public int TotalPages { get; set; } = 1;

    public XFont Font(TextStyle style)
    {
        string family = SystemFontResolver.FamilyFor(style.Families);
        var key = (family, style.Size, style.Bold, style.Italic);
        if (!_fonts.TryGetValue(key, out var font))
        {
            var fontStyle = (style.Bold, style.Italic) switch
            {
                (true, true) => XFontStyleEx.BoldItalic,
                (true, false) => XFontStyleEx.Bold,
                (false, true) => XFontStyleEx.Italic,
                _ => XFontStyleEx.Regular,
            };
            font = new XFont(family, style.Size, fontStyle);
            _fonts[key] = font;
        }

        return font;
    }

    /// <summary>
    /// Widths here come from PDFsharp's MeasureString. QuestPDF itself lays text out with
    /// SkiaSharp, so measured widths, and with them the places where lines wrap, can differ from
    /// the library's.
    /// </summary>
    public double Measure(string text, XFont font) => text.Length == 0 ? 0 : Graphics.MeasureString(text, font).Width;

    public double LineHeight(XFont font) => font.GetHeight();

    public double Ascent(XFont font) =>
        font.Size * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);

    public XImage Image(ImageElement element, byte[] bytes)
    {
        if (!_images.TryGetValue(element, out var image))
        {
            image = XImage.FromStream(new MemoryStream(bytes, writable: false));
            _images[element] = image;
        }

        return image;
    }

    public static XBrush Brush(Color color) => new XSolidBrush(ToXColor(color));

    public static XPen Pen(Color color, double width) => new(ToXColor(color), width);

    private static XColor ToXColor(Color color)
    {
        string hex = ((string)color).TrimStart('#');
        uint value = Convert.ToUInt32(hex, 16);
        return hex.Length == 8 ? XColor.FromArgb((int)(value >> 24), (int)(value >> 16 & 0xFF), (int)(value >> 8 & 0xFF), (int)(value & 0xFF))
            : XColor.FromArgb((int)(value >> 16 & 0xFF), (int)(value >> 8 & 0xFF), (int)(value & 0xFF));
    }
}

/// <summary>
/// Finds TrueType fonts in the system's font folders by file name: the families a style names first, then common sans
/// families. A weight or slant without its own file is simulated from the regular face.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly string[] Fallbacks = ["DejaVu Sans", "Liberation Sans", "Arial", "Segoe UI", "Noto Sans", "FreeSans"];
    private static readonly Lazy<Dictionary<string, string>> Files = new(FindFiles);
    private static readonly object Gate = new();

    public static void Install()
    {
        lock (Gate)
        {
            GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        }
    }

    /// <summary>The first of the families (or of the common ones) that has a regular face here.</summary>
    public static string FamilyFor(string[] families) =>
        families.Concat(Fallbacks).FirstOrDefault(family => Face(family, false, false) is not null)
        ?? throw new InvalidOperationException("No TrueType font was found in the system's font folders to write the PDF with.");

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (Face(familyName, isBold, isItalic) is { } exact)
        {
            return new FontResolverInfo(exact);
        }

        if (isBold && isItalic && Face(familyName, true, false) is { } bold)
        {
            return new FontResolverInfo(bold, false, true);
        }

        if (isItalic && Face(familyName, false, true) is { } italic)
        {
            return new FontResolverInfo(italic, isBold, false);
        }

        return Face(familyName, false, false) is { } regular ? new FontResolverInfo(regular, isBold, isItalic) : null;
    }

    public byte[]? GetFont(string faceName) => Files.Value.TryGetValue(faceName, out var path) ? File.ReadAllBytes(path) : null;

    private static string? Face(string family, bool bold, bool italic)
    {
        string name = Normalize(family);
        string[] suffixes = (bold, italic) switch
        {
            (false, false) => ["", "regular", "book"],
            (true, false) => ["bold", "bd", "b"],
            (false, true) => ["italic", "oblique", "i"],
            _ => ["bolditalic", "boldoblique", "bi", "z"],
        };
        return suffixes.Select(suffix => name + suffix).FirstOrDefault(Files.Value.ContainsKey);
    }

    private static string Normalize(string name) => new(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static Dictionary<string, string> FindFiles()
    {
        string[] folders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "/usr/share/fonts",
            "/usr/local/share/fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/fonts"),
            "/Library/Fonts",
            "/System/Library/Fonts",
        ];
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string folder in folders.Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder)))
        {
            foreach (string file in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
            {
                files.TryAdd(Normalize(Path.GetFileNameWithoutExtension(file)), file);
            }
        }

        return files;
    }
}
