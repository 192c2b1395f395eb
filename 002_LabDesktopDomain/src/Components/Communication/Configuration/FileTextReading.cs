/*
 * Holds what was inferred about a file's text (encoding, preamble length, field separator, decimal
 * comma and line end) and maps each back to a display name or to the choice value a user picks.
 */
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>What reading or continuing a file infers about how its text is written.</summary>
public sealed record FileTextReading(Encoding Encoding, int PreambleLength, char Separator, bool DecimalComma,
                                     string LineEnd)
{
    public string EncodingName
    {
        get
        {
            // Code pages 1200 and 1201 are little- and big-endian UTF-16; any other encoding shows
            // its web name.
            return Encoding.CodePage switch
            {
                65001 => "UTF-8",
                1252 => "Windows-1252",
                1200 or 1201 => "UTF-16",
                _ => Encoding.WebName,
            };
        }
    }

    /// <summary>
    /// Any separator other than semicolon or tab maps back to Comma.
    /// </summary>
    public FileFieldSeparator SeparatorChoice => Separator switch
    {
        ';' => FileFieldSeparator.Semicolon,
        '\t' => FileFieldSeparator.Tab,
        _ => FileFieldSeparator.Comma,
    };

    public FileDecimalSeparator DecimalChoice =>
        DecimalComma ? FileDecimalSeparator.Comma : FileDecimalSeparator.Point;

    /// <summary>
    /// Any line end other than exactly "\n" reports CrLf.
    /// </summary>
    public FileLineEnd LineEndChoice => LineEnd == "\n" ? FileLineEnd.Lf : FileLineEnd.CrLf;
}
