/*
 * Splits one delimited text line into fields while honouring double quotes, and counts the
 * separators that lie outside quotes.
 */
using System.Text;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public static class DelimitedLine
{
    public static IReadOnlyList<string> Split(string line, char separator)
    {
        ArgumentNullException.ThrowIfNull(line);
        List<string> fields = [];
        StringBuilder field = new();
        int at = 0;
        while (true)
        {
            field.Clear();
            // Only a quote that opens a field starts quoting. Inside it a doubled quote yields one
            // quote, and text after the closing quote is kept up to the next separator, so
            // "a""b"x,c splits into a"bx and c.
            if (at < line.Length && line[at] is '"')
            {
                at++;
                while (at < line.Length)
                    if (line[at] is '"')
                        if (at + 1 < line.Length && line[at + 1] is '"') { field.Append('"'); at += 2; }
                        else { at++; break; }
                    else field.Append(line[at++]);
            }
            while (at < line.Length && line[at] != separator) field.Append(line[at++]);
            fields.Add(field.ToString());
            // Ending here rather than at the loop head means an empty line gives one empty field
            // and a trailing separator gives a trailing empty field.
            if (at >= line.Length) return fields;
            at++;
        }
    }

    /// <summary>Counts the separators outside quotation.</summary>
    public static int CountSeparators(string line, char separator)
    {
        ArgumentNullException.ThrowIfNull(line);
        int count = 0;
        bool quoted = false;
        foreach (char symbol in line)
            if (symbol is '"') quoted = !quoted;
            else if (symbol == separator && !quoted) count++;
        return count;
    }
}
