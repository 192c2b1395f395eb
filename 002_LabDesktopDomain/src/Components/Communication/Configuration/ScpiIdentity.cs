namespace Lab.Desktop.Domain.Components.Communication.Configuration;

using System;
using System.Linq;

/// <summary>
/// The answer of a SCPI instrument to the <c>*IDN?</c> identification query: the four
/// comma-separated fields of IEEE&#160;488.2 section 10.14.
/// </summary>
public sealed record ScpiIdentity(string Answer, string Manufacturer, string Model, string SerialNumber, string Firmware)
{
    /// <summary>The query that identifies a SCPI instrument, IEEE&#160;488.2 section 10.14.</summary>
    public const string Query = "*IDN?";

    /// <summary>
    /// Reads <paramref name="answer"/> as four comma-separated fields.
    /// </summary>
    public static ScpiIdentity Parse(string answer)
    {
        // A quoted answer is unquoted before splitting, so the quotes never reach the manufacturer
        // or firmware field.
        var text = ScpiAnswer.Unquoted(answer?.Trim() ?? string.Empty);
        // At most four fields: commas inside the firmware field stay in it, so "A,B,C,1.2,beta"
        // gives firmware "1.2,beta".
        var fields = text.Split(',', 4, StringSplitOptions.TrimEntries);

        // A short answer leaves the missing fields empty rather than failing; "ACME" alone gives
        // manufacturer "ACME" and the rest empty.
        string Field(int index)
            => index < fields.Length ? fields[index] : string.Empty;

        return new ScpiIdentity(text, Field(0), Field(1), Field(2), Field(3));
    }

    /// <summary>Manufacturer and model, or else the whole answer.</summary>
    public string? SuggestedName
    {
        get
        {
            var parts = new[] { Manufacturer, Model }.Where(part => part.Length > 0);
            var name = string.Join(' ', parts);
            // The joined name counts only when a model is known; a manufacturer alone falls back
            // to the whole answer, and an empty answer gives null.
            return Model.Length > 0 ? name : Answer.Length > 0 ? Answer : null;
        }
    }
}
