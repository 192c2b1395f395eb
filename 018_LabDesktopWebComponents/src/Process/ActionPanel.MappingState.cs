/*
 * Copies the five source and format settings of a label field mapping into an immutable snapshot
 * that can later be written back onto a mapping.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Process;

public partial class ActionPanel : ComponentBase, IDisposable
{
    private sealed partial record CriterionEntry;

    /// <summary>
    /// Being a record, two snapshots are equal exactly when all five values match.
    /// </summary>
    private sealed record MappingState(
        LabelFieldSourceKind SourceKind, Guid? SourceId, int? SourceCycleIndex,
        LabelValueFormat ValueFormat, int? DecimalPlaces)
    {
        public static MappingState From(LabelFieldMapping mapping) => new(
            mapping.SourceKind, mapping.SourceId, mapping.SourceCycleIndex,
            mapping.ValueFormat, mapping.DecimalPlaces);

        /// <summary>
        /// Overwrites all five properties, nulls included, so the target ends up matching the
        /// snapshot.
        /// </summary>
        public void ApplyTo(LabelFieldMapping mapping)
        {
            mapping.SourceKind = SourceKind;
            mapping.SourceId = SourceId;
            mapping.SourceCycleIndex = SourceCycleIndex;
            mapping.ValueFormat = ValueFormat;
            mapping.DecimalPlaces = DecimalPlaces;
        }
    }
}
