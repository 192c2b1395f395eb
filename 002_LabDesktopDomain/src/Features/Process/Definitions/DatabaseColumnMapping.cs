namespace Lab.Desktop.Domain.Features.Process.Definitions;

using System.Diagnostics.CodeAnalysis;
using Primitives;

/// <summary>
/// One column of a process's database action.
///
/// Unlike a label marker there is no lexical discovery step: the authored column is
/// already a stored entity. Template reconcile is keyed on
/// (SourceKind, SourceId, Column).
/// </summary>
public sealed class DatabaseColumnMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid CommandId { get; set; }
    public ProcessActionCommand? Command { get; set; }

    /// <summary>
    /// Together with SourceKind and SourceId, this forms the reconcile key.
    /// </summary>
    public required string Column { get; set; }
    public int Order { get; set; }

    /// <summary>Portable type name ("Text","Integer","Real","Boolean","DateTime"); provider-resolved at persistence.</summary>
    public string? TypeName { get; set; }

    public bool Required { get; set; }

    public DatabaseColumnSourceKind SourceKind { get; set; }
    public Guid? SourceId { get; set; }
    public string? FixedText { get; set; }

    public DatabaseColumnMapping()
    {
    }

    /// <summary>
    /// SourceId and CommandId are not copied, so a copy needs its source re-pointed before it
    /// matches by reconcile key.
    /// </summary>
    [SetsRequiredMembers]
    public DatabaseColumnMapping(DatabaseColumnMapping source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Column = source.Column;
        Order = source.Order;
        TypeName = source.TypeName;
        Required = source.Required;
        SourceKind = source.SourceKind;
        FixedText = source.FixedText;
    }
}
