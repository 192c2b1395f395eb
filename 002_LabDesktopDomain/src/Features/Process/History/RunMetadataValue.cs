namespace Lab.Desktop.Domain.Features.Process.History;

using Primitives;

/// <summary>
/// One frozen metadata value on a run. The kind travels with the run so it renders
/// without the model and survives model edits. Every value is kept on the run,
/// including ones an export template does not include (never discarded).
/// </summary>
public sealed class RunMetadataValue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Optional link to the field it came from; Kind and Name are copied so the value stays
    /// readable after that field is deleted.
    /// </summary>
    public Guid? SourceMetadataFieldId { get; set; }
    public MetadataFieldKind Kind { get; set; }
    public required string Name { get; set; }
    public string? Value { get; set; }
    public int Order { get; set; }
}
