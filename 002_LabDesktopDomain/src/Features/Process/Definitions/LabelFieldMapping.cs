namespace Lab.Desktop.Domain.Features.Process.Definitions;

using System.Diagnostics.CodeAnalysis;
using Primitives;

/// <summary>
/// One resolution request attached to a label action command.
///
/// Keyed on the marker name so the label body's lexical markers are independent of
/// storage Ids: renaming a channel or procedure never rewrites the body, it only
/// re-points the ref.
/// </summary>
public sealed class LabelFieldMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid CommandId { get; set; }
    public ProcessActionCommand? Command { get; set; }

    /// <summary>The marker name discovered in the label body (e.g. "SERIAL", "HMI1").</summary>
    public required string Marker { get; set; }

    /// <summary>
    /// Kept as an enum on the definition entity — the yaml round trip requires it.
    /// Not converted to text on this shape (text discipline
    /// is v4's move, at persistence only).
    /// </summary>
    public LabelFieldSourceKind SourceKind { get; set; }

    /// <summary>
    /// The channel/procedure/server Guid for those kinds; null for <see cref="LabelFieldSourceKind.Now"/>.
    ///
    /// <para>
    /// <i>Granularity note.</i> The host-shape side of a label's references is revalidated behind the
    /// §3 apply gate: the label's host is a command inside a <b>declared</b> Command
    /// or Startup action (HD-3). A label stranded under Production without that host
    /// is still an <b>open</b> shape observation.
    /// </para>
    /// </summary>
    public Guid? SourceId { get; set; }

    /// <summary>1-based cycle index for <see cref="LabelFieldSourceKind.Heating"/>; ignored otherwise.</summary>
    public int? SourceCycleIndex { get; set; }

    /// <summary>
    /// Picks how the resolved value is written into the label.
    /// </summary>
    public LabelValueFormat ValueFormat { get; set; }

    /// <summary>Only meaningful for <see cref="LabelValueFormat.FixedDecimal"/>.</summary>
    public int? DecimalPlaces { get; set; }

    public LabelFieldMapping()
    {
    }

    /// <summary>
    /// Marker/SourceKind/SourceCycleIndex/ValueFormat/DecimalPlaces accompany
    /// the value into new contexts: a migration's promoted marker and a clone's
    /// discovered field are exactly those source-shaped copies.
    /// </summary>
    [SetsRequiredMembers]
    public LabelFieldMapping(LabelFieldMapping source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Marker = source.Marker;
        SourceKind = source.SourceKind;
        SourceCycleIndex = source.SourceCycleIndex;
        ValueFormat = source.ValueFormat;
        DecimalPlaces = source.DecimalPlaces;
    }
}
