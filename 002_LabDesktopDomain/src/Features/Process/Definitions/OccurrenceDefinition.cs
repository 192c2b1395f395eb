/*
 * Defines a named occurrence of a process model: a condition string with a severity, an armed
 * mode, on and off delays in milliseconds and an enabled flag. Procedures refer to it through
 * `ProcedureOccurrence` links.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class OccurrenceDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }
    public required string Name { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Condition { get; set; } = string.Empty;
    public OccurrenceSeverity Severity { get; set; } = OccurrenceSeverity.Warning;
    public OccurrenceArmedMode ArmedMode { get; set; }
    public int OnDelayMs { get; set; }
    public int OffDelayMs { get; set; }
    public bool Enabled { get; set; } = true;
    public OccurrenceDefinition() { }
    /// <summary>
    /// Copies every setting but gives the copy a fresh `Id` and leaves `ModelId` and `Model` unset.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public OccurrenceDefinition(OccurrenceDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name; Message = source.Message; Condition = source.Condition; Severity = source.Severity;
        ArmedMode = source.ArmedMode; OnDelayMs = source.OnDelayMs; OffDelayMs = source.OffDelayMs; Enabled = source.Enabled;
    }
}
