namespace Lab.Desktop.Domain.Features.Process.Interlocks;

/// <summary>
/// Immutable value object that describes the emergency-stop interlock source of a unit. The
/// source is either a symbol-table tag or a model variable, together with the polarity of the
/// trip.
/// </summary>
/// <param name="TagId">Guid of the symbol-table tag the interlock reads, or <c>null</c>.</param>
/// <param name="VariableId">Guid of the model variable the interlock reads, or <c>null</c>.</param>
/// <param name="TripWhenTrue">
/// Polarity of the trip: <c>true</c> = trips when the attached value is TRUE;
/// <c>false</c> = trips when the attached value is FALSE.
/// </param>
/// <param name="FromModel">Marks a source that is derived from the model.</param>
public readonly record struct StopInterlockSource(
    Guid? TagId,
    Guid? VariableId,
    bool TripWhenTrue,
    bool FromModel)
{
    /// <summary>The tag this interlock reads, or <c>null</c> when no tag is bound.</summary>
    public Guid? TagId { get; init; } = TagId;
    /// <summary>The variable this interlock reads, or <c>null</c> when no variable is bound.</summary>
    public Guid? VariableId { get; init; } = VariableId;
    /// <summary>Polarity of the trip.</summary>
    public bool TripWhenTrue { get; init; } = TripWhenTrue;
    /// <summary>Marks a source that is derived from the model.</summary>
    public bool FromModel { get; init; } = FromModel;

    /// <summary>True when the interlock is bound to a symbol-table tag.</summary>
    public bool BindsToTag => TagId is { } id && id != Guid.Empty;

    /// <summary>True when the interlock is bound to a model variable.</summary>
    public bool BindsToVariable => VariableId is { } id && id != Guid.Empty;

    /// <summary>True when the interlock has a live source.</summary>
    public bool HasSource => BindsToTag || BindsToVariable;

    /// <summary>
    /// False when <c>TagId</c> or <c>VariableId</c> is an explicit <see cref="Guid.Empty"/>, or when
    /// both are bound at once: exactly one source may be latched.
    /// </summary>
    public bool IsWellFormed =>
        TagId != Guid.Empty
        && VariableId != Guid.Empty
        && (!BindsToTag || !BindsToVariable);

    /// <summary>
    /// Stable key of the bound source (<c>tag:{id}</c> or <c>var:{id}</c>);
    /// <c>null</c> when the source is neither bound shape.
    /// </summary>
    public string? Key => BindsToTag ? $"tag:{TagId}" : BindsToVariable ? $"var:{VariableId}" : null;

    /// <summary>
    /// True when <paramref name="other"/> reads the same tag and variable with the same polarity.
    /// </summary>
    public bool SameObservation(StopInterlockSource other) => TagId == other.TagId
        && VariableId == other.VariableId && TripWhenTrue == other.TripWhenTrue;
}
