using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// Where a Unit's home surface is filed in the Catalog: the Unit, the surface, and the folder.
/// </summary>
public sealed class UnitHomeFiling
{
    /// <summary>
    /// Needed for construction without a source; FolderPath stays null until it is set.
    /// </summary>
    public UnitHomeFiling()
    {
    }

    /// <summary>A copy, for a buffered row save: a value that shares no instance with the record it came from.</summary>
    public UnitHomeFiling(UnitHomeFiling source)
    {
        // Copies only the filed values; the copy keeps its own Id, which stays empty until it is
        // set.
        CopyStateFrom(source);
    }

    /// <summary>The row's own identity. It is not the <see cref="UnitId"/>, which names what is filed.</summary>
    public Guid Id { get; set; }

    /// <summary>The Unit's stable identity. Never the name, which a rename changes.</summary>
    public Guid UnitId { get; set; }

    /// <summary>The rendering that becomes the Unit's home when it is filed.</summary>
    public Guid SurfaceId { get; set; }

    /// <summary>Explicit <c>/</c>-joined segments, at most two; empty is the Catalog root.</summary>
    public string FolderPath { get; set; }

    /// <summary>Saves this one row through the repository.</summary>
    public Task SaveAsync(IUnitHomeFilingRepository repository, CancellationToken cancellationToken = default)
    {
        // Saves this instance itself, not a copy; a caller that must not share the record passes a
        // copy made by the copying constructor.
        return repository.SaveAsync(this, cancellationToken);
    }

    public static Task<IReadOnlyList<UnitHomeFiling>> LoadAllAsync(
        IUnitHomeFilingRepository repository, CancellationToken cancellationToken = default)
    {
        return repository.GetAllAsync(cancellationToken);
    }

    public static Task DeleteAsync(Guid id, IUnitHomeFilingRepository repository, CancellationToken cancellationToken = default)
    {
        return repository.DeleteAsync(id, cancellationToken);
    }

    /// <summary>
    /// Id is left alone on purpose, so copying never moves a row's identity onto another row. The
    /// folder string is shared, which is harmless because strings are immutable.
    /// </summary>
    public void CopyStateFrom(UnitHomeFiling source)
    {
        // A null source throws here, before any field is overwritten.
        ArgumentNullException.ThrowIfNull(source);
        UnitId = source.UnitId;
        SurfaceId = source.SurfaceId;
        FolderPath = source.FolderPath;
    }
}
