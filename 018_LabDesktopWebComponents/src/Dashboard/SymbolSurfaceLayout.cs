/*
 * Rewrites an SVG symbol's root so it fills its container and scales by a fit mode, and derives
 * the matching CSS class and style. ApplyToSvg parses the markup, takes the requested viewBox if
 * it parses or else the root's own, and writes it back with width, height and preserveAspectRatio.
 * Unrecognised fit modes fall back to contain, and unparseable viewBox text yields no box.
 * CombineStyle adds the resolved box's aspect ratio to any presentation style.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// Applies the independent diagram stage controls to symbol document markup.
/// Parsing errors remain the caller's responsibility; invalid layout metadata is ignored.
/// </summary>
internal static class SymbolSurfaceLayout
{
    internal readonly record struct ViewBox(double X, double Y, double Width, double Height)
    {
        public string SvgValue => string.Join(' ', Format(X), Format(Y), Format(Width), Format(Height));
        public string AspectRatio => Format(Width) + " / " + Format(Height);
        /// <summary>
        /// Maps a 0..1 fraction into viewBox coordinates; with X=10 and Width=200, 0.25 gives
        /// 10+50=60.
        /// </summary>
        public double PositionX(double normalized) => X + (Width * normalized);
        public double PositionY(double normalized) => Y + (Height * normalized);
    }

    public static string ApplyToSvg(string markup, string? requestedViewBox, string fitMode, out ViewBox? resolvedViewBox)
    {
        XDocument document = XDocument.Parse(markup, LoadOptions.PreserveWhitespace);
        XElement root = document.Root ?? throw new ArgumentException("Symbol SVG must contain a root element.", nameof(markup));
        // When neither value parses, the result is null and any existing root viewBox is left
        // untouched.
        resolvedViewBox = TryParseViewBox(requestedViewBox, out ViewBox requested)
            ? requested
            : TryParseViewBox(root.Attribute("viewBox")?.Value, out ViewBox intrinsic)
                ? intrinsic
                : null;
        if (resolvedViewBox is { } viewBox)
        {
            root.SetAttributeValue("viewBox", viewBox.SvgValue);
        }

        // The size is forced to 100% so the container governs it, and the fit mode governs
        // scaling.
        root.SetAttributeValue("width", "100%");
        root.SetAttributeValue("height", "100%");
        root.SetAttributeValue("preserveAspectRatio", PreserveAspectRatio(fitMode));
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Matching trims and ignores case, so " StretchX " becomes stretch-x.
    /// </summary>
    public static string NormalizeFitMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "stretch" => "stretch",
        "stretch-x" or "stretchx" => "stretch-x",
        "stretch-y" or "stretchy" => "stretch-y",
        _ => "contain",
    };

    /// <summary>
    /// Every stretch mode gives none; stretch-x and stretch-y differ only through FitClass.
    /// </summary>
    public static string PreserveAspectRatio(string fitMode) => NormalizeFitMode(fitMode) == "contain"
        ? "xMidYMid meet"
        : "none";

    public static string FitClass(string fitMode) => "symbol-fit-" + NormalizeFitMode(fitMode);

    public static string? CombineStyle(string? presentationStyle, ViewBox? viewBox)
    {
        // Trailing semicolons are dropped so the join adds exactly one: "color:red;" with box 0 0
        // 4 3 gives "color:red;--symbol-viewbox-aspect:4 / 3".
        string? normalized = presentationStyle?.Trim().TrimEnd(';');
        string? viewBoxStyle = viewBox is { } value
            ? "--symbol-viewbox-aspect:" + value.AspectRatio
            : null;

        return normalized is { Length: > 0 }
            ? viewBoxStyle is { Length: > 0 } ? normalized + ";" + viewBoxStyle : normalized
            : viewBoxStyle is { Length: > 0 } ? viewBoxStyle : null;
    }

    public static bool TryParseViewBox(string? value, out ViewBox viewBox)
    {
        // Commas and whitespace both separate, so "0,0,100,50" parses like "0 0 100 50".
        string[]? parts = value?.Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts is not { Length: 4 })
        {
            viewBox = default;
            return false;
        }

        double[] numbers = new double[4];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])
                || !double.IsFinite(numbers[i]))
            {
                viewBox = default;
                return false;
            }
        }

        // Only width and height must be positive; negative X or Y is accepted.
        if (numbers[2] <= 0 || numbers[3] <= 0)
        {
            viewBox = default;
            return false;
        }

        viewBox = new ViewBox(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    /// <summary>
    /// G17 round-trips the double, and the invariant culture keeps '.' as the decimal point.
    /// </summary>
    public static string Format(double value) => value.ToString("G17", CultureInfo.InvariantCulture);
}
