namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The cell rules of the run CSV: the field separator and the quoting of cells.</summary>
internal static class CsvText
{
    /// <summary>Comma decimals need a semicolon between fields; point decimals use a comma.</summary>
    public static char SeparatorFor(bool commaDecimals) => commaDecimals ? ';' : ',';

    /// <summary>
    /// A cell the station wrote itself (a timestamp, a header it composed): quoted, with inner
    /// quotes doubled, when it holds the separator, a quote or a line break.
    /// </summary>
    public static string Value(string text, char separator)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.IndexOfAny([separator, '"', '\r', '\n']) >= 0
            ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : text;
    }

    /// <summary>
    /// A cell holding configured or recorded text: quoted like <see cref="Value"/>, and a leading
    /// =, +, - or @ is prefixed with an apostrophe so a spreadsheet shows the text instead of
    /// running it as a formula. Null becomes an empty cell.
    /// </summary>
    public static string Field(string? text, char separator)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return Value(text[0] is '=' or '+' or '-' or '@' ? "'" + text : text, separator);
    }
}
