using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Configuration.Definitions;

/// <summary>
/// An empty folder the user declared in one area (and, where the area has them, one scope), kept
/// so it shows before anything is filed in it. A null scope covers every scope.
/// </summary>
public sealed class DeclaredFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DeclaredFolderArea Area { get; set; }
    public string? Scope { get; set; }
    public required string Path { get; set; }

    public void CopyStateFrom(DeclaredFolder source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Area = source.Area;
        Scope = source.Scope;
        Path = source.Path;
    }

    public Task SaveAsync(IDeclaredFolderRepository repository, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        return repository.SaveAsync(this, cancellationToken);
    }

    public static Task DeleteAsync(Guid id, IDeclaredFolderRepository repository, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        return repository.DeleteAsync(id, cancellationToken);
    }
}
