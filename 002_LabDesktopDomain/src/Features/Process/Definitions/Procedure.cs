/*
 * Defines a procedure of a process model with optional links to a datalog, recipe, evaluation and
 * alias set, timing, cycle count and productivity settings. Computed properties clamp the raw
 * values, and `OrderedMetadataFields` merges the model's required fields with the fields linked to
 * this procedure.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class Procedure
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }
    public required string Name { get; set; }
    public string? Code { get; set; }
    public string? Notes { get; set; }
    public ProcessMode Mode { get; set; }
    public Guid? DatalogId { get; set; }
    public Datalog? Datalog { get; set; }
    public Guid? RecipeId { get; set; }
    public Recipe? Recipe { get; set; }
    public Guid? EvaluationId { get; set; }
    public EvaluationDefinition? Evaluation { get; set; }
    public int DurationMs { get; set; }
    /// <summary>
    /// Negative `DurationMs` is treated as zero.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromMilliseconds(Math.Max(0, DurationMs));
    public int CycleCount { get; set; } = 1;
    /// <summary>
    /// Zero or negative `CycleCount` counts as one cycle.
    /// </summary>
    public int EffectiveCycleCount => Math.Max(1, CycleCount);
    public ProductiveOutputMode ProductiveOutputMode { get; set; }
    public double ProductiveOutputQuantity { get; set; } = 1;
    public string? ProductiveOutputUnit { get; set; }
    public double? ReferenceOutputRate { get; set; }
    public ProductivityTimeUnit ReferenceRateTimeUnit { get; set; }
    public bool ProductivityEnabled => ProductiveOutputMode != ProductiveOutputMode.Disabled;
    /// <summary>
    /// Null unless the rate is finite and positive. A daily rate is divided by 24, e.g. 48 per day
    /// gives 2 per hour; units other than hour and day give null.
    /// </summary>
    public double? ReferenceOutputRatePerHour => ReferenceOutputRate is { } value && double.IsFinite(value) && value > 0 ? ReferenceRateTimeUnit switch { ProductivityTimeUnit.Hour => value, ProductivityTimeUnit.Day => value / 24d, _ => null } : null;
    public Guid? AliasSetId { get; set; }
    public AliasSet? AliasSet { get; set; }
    public CriterionSeverity? AbortOnNokSeverity { get; set; }
    public ICollection<ProcedureOccurrence> Occurrences { get; set; } = [];
    public ICollection<ProcedureAction> Actions { get; set; } = [];
    public ICollection<ProcedureMetadataField> MetadataFields { get; set; } = [];
    public IReadOnlyList<MetadataField> OrderedMetadataFields
    {
        get
        {
            var fields = new List<MetadataField>();
            // When `Model` is not loaded only the linked fields are used, and links whose
            // `MetadataField` is not loaded are skipped. A field both required and linked appears
            // once.
            fields.AddRange((Model?.MetadataFields.Where(f => f.Required) ?? [])
                .Concat(MetadataFields.Select(s => s.MetadataField).OfType<MetadataField>())
                .DistinctBy(f => f.Id).OrderBy(f => f.Order));
            return fields;
        }
    }
    public Procedure() { }
    /// <summary>
    /// Copies scalar settings only; the copy has a new `Id` and no model, datalog, recipe,
    /// evaluation or alias set ids, and empty link collections.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public Procedure(Procedure source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name; Code = source.Code; Notes = source.Notes; Mode = source.Mode;
        DurationMs = source.DurationMs; CycleCount = source.CycleCount; ProductiveOutputMode = source.ProductiveOutputMode;
        ProductiveOutputQuantity = source.ProductiveOutputQuantity; ProductiveOutputUnit = source.ProductiveOutputUnit;
        ReferenceOutputRate = source.ReferenceOutputRate; ReferenceRateTimeUnit = source.ReferenceRateTimeUnit;
        AbortOnNokSeverity = source.AbortOnNokSeverity;
    }
}
