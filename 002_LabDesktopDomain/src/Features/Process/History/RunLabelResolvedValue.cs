namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>One value a label marker resolved against, frozen at generation time.</summary>
/// <remarks>
/// Kept per artifact rather than globally-deduplicated: "same day" ignores time of one
/// day, two markers asking for the same source at the same moment may still want
/// different formats, and independent frozenness is what makes the per-run record unique.
/// </remarks>
public sealed class RunLabelResolvedValue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Each value belongs to exactly one artifact; the same value is never shared across artifacts.
    /// </summary>
    public Guid ArtifactId { get; set; }
    public RunLabelArtifact? Artifact { get; set; }

    /// <summary>The marker name as written in the template, e.g. <c>SERIAL</c> or <c>HMI1</c>.</summary>
    public required string Marker { get; set; }

    /// <summary>Human-readable origin, frozen at resolution (e.g. "Request: PartSerial").</summary>
    public required string SourceDescription { get; set; }

    public required string Value { get; set; }
    /// <summary>
    /// Display order of the values within the artifact.
    /// </summary>
    public int Order { get; set; }
}
