using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Definitions;

/// <summary>
/// The durable transport for one retained variable's value — Id and value text plus the
/// timestamp it captured. The kind is NOT stored: it travels as a SQL argument so the read
/// wraps the cell in the variable's kind-typed affinity (ADR-0014 step 4), walked by the
/// checkpoint worker (ADR-0027). Strictly primitives — the deps are injected by the host
/// (ADR-0010): the repository persists only this shape.
/// </summary>
public sealed class RetainedVariableValue
{
    /// <summary>
    /// The kind is absent by design; a reader must supply it to interpret ValueText.
    /// </summary>
    public Guid VariableId { get; set; }
    /// <summary>
    /// Null stands for a variable with no retained value text.
    /// </summary>
    public string? ValueText { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public RetainedVariableValue() { }
}
