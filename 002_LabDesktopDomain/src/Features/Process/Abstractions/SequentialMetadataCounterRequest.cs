namespace Lab.Desktop.Domain.Features.Process.Abstractions;

/// <summary>
/// A request to draw the next value of a sequential metadata-field counter.
/// </summary>
/// <param name="MetadataFieldId">The metadata-field entity identifier.</param>
/// <param name="ScopeKey">
/// The tenant scope key ((DatabaseAlias, TenantName), <c>""</c> for the application level) — the
/// boundary a <c>META_DATA_FIELD</c> row does not carry itself.
/// </param>
/// <param name="InitialValue">
/// The first value a counter that does not exist yet draws — the metadata field's <c>INITIAL_VALUE</c>.
/// </param>
/// <param name="MaximumValue">The highest representable value — the largest of the column's signed range.</param>
public sealed record SequentialMetadataCounterRequest(
    Guid MetadataFieldId,
    string ScopeKey,
    long InitialValue,
    long MaximumValue);
