namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// A value offered to the scan core as a write to a read source — the structured outcome of
/// one script's variable assignment. The core re-checks it against every block set before the
/// write is applied; a block discards the write.
/// </summary>
/// <param name="Source">
/// The source the write would land on — an <c>IDataSourceDefinition</c>; compared by identity.
/// </param>
/// <param name="Label">A human-readable summary of the write, for the rejected diagnostic.</param>
/// <param name="AuthorizedOwnerIds">
/// Whose authority the write carries. An empty collection is script authority at the source's single
/// writer; a domain object's Id authorises that object for writes at its source. The core discards a
/// write that a block forbids and no layer authorises.
/// </param>
public sealed record SourceWriteBlock(
    object Source, string Label, IReadOnlyCollection<Guid> AuthorizedOwnerIds)
{
    /// <summary>
    /// Convenience form for a write that carries no owner authority: the empty collection stands
    /// for script authority at the source's single writer.
    /// </summary>
    public SourceWriteBlock(object source, string label) :
        this(source, label, Array.Empty<Guid>())
    { }
}
