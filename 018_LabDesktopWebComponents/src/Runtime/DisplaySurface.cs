using System.Globalization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The classes and inline styles a component's text and readouts are drawn with. A fitted text
/// scales with its plate and keeps its reserved width (in ems) so a changing value does not make
/// the plate jump; a stated text is drawn at the size the component states, in points.
/// </summary>
public static class DisplaySurface
{
    private static string Em(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + "em";

    /// <summary>The class of a text part: fitted or stated, and verbatim when it is not translated.</summary>
    public static string Text(string? part = null, bool stated = false, bool localized = true)
        => Join(part, "display-text", stated ? "display-stated" : "display-fitted", localized ? null : "notranslate");

    /// <summary>The class of a numeric readout; an overflowing value is marked so it shows the overflow mark's style.</summary>
    public static string Number(string part, bool sized, bool overflows)
        => Join(part, "display-number", sized ? "display-stated" : "display-fitted", overflows ? "display-overflow" : null);

    /// <summary>The class of a number that keeps the size of its surroundings (a table cell).</summary>
    public static string UnsizedNumber(string part, bool overflows)
        => Join(part, "display-number", overflows ? "display-overflow" : null);

    /// <summary>The width set aside for a text, in ems, and its count, by which a fitted text scales to its component.</summary>
    public static string Reserve(double reserve) => "--reserve:" + reserve.ToString("0.###", CultureInfo.InvariantCulture) + ";min-width:" + Em(reserve);

    /// <summary>A stated size in points.</summary>
    public static string StatedPoints(double points) => "font-size:" + points.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

    /// <summary>A stated size in pixels.</summary>
    public static string StatedPixels(int pixels) => "font-size:" + pixels.ToString(CultureInfo.InvariantCulture) + "px";

    /// <summary>A text's style: its stated size when it states one, else the width it reserves.</summary>
    public static string Size(bool stated, double points, double reserve)
        => stated ? StatedPoints(points) : Reserve(reserve);

    /// <summary>A readout's style: the number's reserve plus its unit's, or the stated size.</summary>
    public static string Size(bool stated, double points, double reserve, double unitReserve)
        => stated ? StatedPoints(points) : Reserve(reserve + unitReserve);

    /// <summary>The size a group of command keys shares, so every key of a component is drawn alike; empty when fitted.</summary>
    public static string StatedFamily(bool stated, double points)
        => stated ? "--stated-size:" + points.ToString("0.##", CultureInfo.InvariantCulture) + "pt" : string.Empty;

    /// <summary>The whole reading as words: the value and its unit.</summary>
    public static string WholeText(string value, string? unit)
        => string.IsNullOrWhiteSpace(unit) ? value : value + " " + unit.Trim();

    /// <summary>The tooltip of a readout: the whole reading when the drawn one cannot show it all (it overflows, or a stated size may clip it), else none.</summary>
    public static string? WholeReading(bool overflows, bool stated, string value, string? unit)
        => overflows || stated ? WholeText(value, unit) : null;

    private static string Join(params string?[] parts)
        => string.Join(' ', parts.Where(part => !string.IsNullOrWhiteSpace(part)));
}
