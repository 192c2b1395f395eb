/*
 * Holds one piece of a sequential metadata field's value, such as fixed text, a year, a code or
 * the counter, placed by `Order`.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class MetadataSequencePart
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MetadataFieldId { get; set; }
    public MetadataField? MetadataField { get; set; }
    public MetadataSequencePartKind Kind { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// A year part is valid only with 2 or 4 digits.
    /// </summary>
    public int YearDigits { get; set; } = 4;
    public int Order { get; set; }
    public MetadataSequencePart() { }
    /// <summary>
    /// `Id` is new and `MetadataFieldId` is not copied, so the caller must attach the copy to a
    /// field.
    /// </summary>
    public MetadataSequencePart(MetadataSequencePart source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Kind = source.Kind; Text = source.Text; YearDigits = source.YearDigits; Order = source.Order;
    }
}
