namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// How far a drawn string reaches, estimated from a fixed table of character widths, for
/// sizing a box to hold a label without measuring it.
/// </summary>
public static class TextAdvance
{
    /// <summary>
    /// The widest advance: M, W, m, w, @ and any character outside the table.
    /// </summary>
    public const double Widest = 0.98;

    /// <summary>
    /// Digits all advance alike, which is how a figure stays put while it counts.
    /// </summary>
    public const double Digit = 0.58;

    private const double Narrow = 0.32;

    /// <summary>
    /// Medium equals Digit, so lowercase letters and digits advance alike.
    /// </summary>
    private const double Medium = 0.58;

    private const double Wide = 0.72;

    /// <summary>
    /// How wide one character is, in ems of its font.
    /// </summary>
    public static double Em(char c) => c switch
    {
        ' ' or '\u00A0' => Narrow,
        '!' or '\'' or ',' or '-' or '.' or '|' or ':' or ';' or 'I' or 'f' or 'i' or 'j' or 'l'
            or 'r' or 't' => Narrow,
        '@' or 'M' or 'W' or 'm' or 'w' => Widest,
        '+' or '−' or >= '0' and <= '9' => Digit,
        >= 'A' and <= 'Z' => Wide,
        >= 'a' and <= 'z' => Medium,

        // Anything outside the catalogue might be as wide as the widest mark in it.
        _ => Widest,
    };

    /// <summary>
    /// The width a string of text would reach, in ems: the sum of its characters' advances.
    /// </summary>
    public static double Em(string? s)
    {
        // Null and empty both measure as zero.
        if (string.IsNullOrEmpty(s))
            return 0;

        var width = 0d;

        // Each UTF-16 unit counts separately, so a surrogate pair falls outside the table twice
        // and adds 2 × Widest.
        foreach (var c in s)
            width += Em(c);

        return width;
    }
}
