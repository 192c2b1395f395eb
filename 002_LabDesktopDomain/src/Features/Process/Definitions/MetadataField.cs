/*
 * Describes one metadata field of a process model and, for sequential fields, the rules of its
 * counter. A field's value is composed from ordered sequence parts; `EnsureSequentialComposition`
 * adds the counter part if it is missing, and `ValidateSequentialConfiguration` then checks
 * digits, the initial value, the counter part count and year widths. `CounterScopeKey` turns the
 * field's scope plus a unit and procedure id into the string key that separates one counter from
 * another.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class MetadataField
{
    public const int MinimumCounterDigits = 1, MaximumCounterDigits = 18;
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }
    public required string Name { get; set; }
    public MetadataFieldKind Kind { get; set; }
    public bool Required { get; set; }
    public int Order { get; set; }
    public MetadataCounterScope CounterScope { get; set; }
    public long InitialCounterValue { get; set; } = 1;
    public int CounterDigits { get; set; } = 6;
    public bool PadCounterWithZeros { get; set; } = true;
    public ICollection<MetadataSequencePart> SequenceParts { get; set; } = [];
    /// <summary>
    /// Builds a new list on every read, sorted by `Order`; parts with equal `Order` keep their
    /// collection order because `OrderBy` is stable.
    /// </summary>
    public IReadOnlyList<MetadataSequencePart> OrderedSequenceParts { get { var parts = new List<MetadataSequencePart>(); parts.AddRange(SequenceParts.OrderBy(part => part.Order)); return parts; } }
    /// <summary>
    /// Largest value that fits in `CounterDigits` digits, e.g. 6 digits gives 10^6 - 1 = 999999.
    /// The result is -1 when the digit count is outside 1..18.
    /// </summary>
    public long MaximumCounterValue => CounterDigits is < MinimumCounterDigits or > MaximumCounterDigits ? -1 : checked((long)Math.Pow(10, CounterDigits) - 1);
    /// <summary>
    /// True when any part needs a unit code, so a caller knows it must supply one.
    /// </summary>
    public bool UsesUnitCode => SequenceParts.Any(part => part.Kind == MetadataSequencePartKind.UnitCode);
    public bool UsesProcedureCode => SequenceParts.Any(part => part.Kind == MetadataSequencePartKind.ProcedureCode);
    public MetadataField() { }
    /// <summary>
    /// Copies the scalar settings only: the copy gets a fresh `Id`, no model link and an empty
    /// `SequenceParts`.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public MetadataField(MetadataField source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name; Kind = source.Kind; Required = source.Required; Order = source.Order;
        CounterScope = source.CounterScope; InitialCounterValue = source.InitialCounterValue;
        CounterDigits = source.CounterDigits; PadCounterWithZeros = source.PadCounterWithZeros;
    }
    /// <summary>
    /// Only sequential fields without a counter part are changed. The new counter goes after the
    /// existing parts, e.g. with two parts it gets `Order` 2.
    /// </summary>
    public void EnsureSequentialComposition()
    {
        if (Kind != MetadataFieldKind.Sequential || SequenceParts.Any(part => part.Kind == MetadataSequencePartKind.Counter)) return;
        SequenceParts.Add(new MetadataSequencePart { MetadataFieldId = Id, Kind = MetadataSequencePartKind.Counter, Order = SequenceParts.Count });
    }
    /// <summary>
    /// Returns the first failed rule, or null when the field is valid or not sequential.
    /// </summary>
    public ProcedureRefusal? ValidateSequentialConfiguration()
    {
        if (Kind != MetadataFieldKind.Sequential) return null;
        // The digit range is checked first because `MaximumCounterValue` is -1 outside it, which
        // would make the next check fail every initial value under the wrong reason.
        if (CounterDigits is < MinimumCounterDigits or > MaximumCounterDigits)
            return ProcedureRefusal.For(ProcedureRefusalReason.SequentialCounterDigitsOutOfRange, Name, MinimumCounterDigits, MaximumCounterDigits);
        if (InitialCounterValue < 0 || InitialCounterValue > MaximumCounterValue)
            return ProcedureRefusal.For(ProcedureRefusalReason.SequentialInitialValueOutOfRange, Name, MaximumCounterValue);
        // Exactly one counter part is required: zero or several both refuse.
        if (SequenceParts.Count(part => part.Kind == MetadataSequencePartKind.Counter) != 1)
            return ProcedureRefusal.For(ProcedureRefusalReason.SequentialCounterPartCountInvalid, Name);
        if (SequenceParts.Any(part => part.Kind == MetadataSequencePartKind.Year && part.YearDigits is not (2 or 4)))
            return ProcedureRefusal.For(ProcedureRefusalReason.SequentialYearDigitsInvalid, Name);
        return null;
    }
    /// <summary>
    /// Model scope ignores both ids; each other scope needs its ids to be non-empty. Formatting
    /// with `N` gives 32 hex digits without dashes, e.g. a unit key is "unit:" followed by those
    /// digits. A missing id or an unknown scope throws.
    /// </summary>
    public string CounterScopeKey(Guid unitId, Guid procedureId) => CounterScope switch
    {
        MetadataCounterScope.Model => "model",
        MetadataCounterScope.Unit when unitId != Guid.Empty => $"unit:{unitId:N}",
        MetadataCounterScope.Procedure when procedureId != Guid.Empty => $"procedure:{procedureId:N}",
        MetadataCounterScope.ProcedureUnit when unitId != Guid.Empty && procedureId != Guid.Empty => $"procedure-unit:{procedureId:N}:{unitId:N}",
        _ => throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.SequentialCounterScopeUnresolved, Name))
    };
}
