using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Definitions;

/// <summary>
/// A plain folder in a logic section's tree — holds actions, alarms, and child folders; up to
/// three deep, under a mandatory root per section (ADR-0036). Empty folders are first-class;
/// moving into a subfolder is a filesystem move. Strictly data: persistence rides an injected
/// repository (ADR-0010, ADR-0011).
/// </summary>
public sealed class LogicFolder
{
    /// <summary>Maximum nesting depth.</summary>
    public const int MaxDepth = 3;

    /// <summary>
    /// Section and Name are required; use an object initializer or the copy constructor.
    /// </summary>
    public LogicFolder() { }

    [SetsRequiredMembers]
    public LogicFolder(LogicFolder source)
    {
        CopyStateFrom(source);
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public required LogicSection Section { get; set; }
    public required string Name { get; set; }

    /// <summary>Parent folder; null for the section's root folder.</summary>
    public Guid? ParentId { get; set; }

    /// <summary>
    /// Persistence goes wholly through the injected repository; the folder holds no storage state
    /// of its own.
    /// </summary>
    public Task SaveAsync(Repository.ILogicFolderRepository repository,
        CancellationToken cancellationToken = default)
        => repository.SaveAsync(this, cancellationToken);

    public static Task<IReadOnlyList<LogicFolder>> LoadAllAsync(Repository.ILogicFolderRepository repository,
        CancellationToken cancellationToken = default)
        => repository.GetAllAsync(cancellationToken);

    /// <summary>
    /// Static and keyed by id, so a folder can be deleted without loading it.
    /// </summary>
    public static Task DeleteAsync(Guid id, Repository.ILogicFolderRepository repository,
        CancellationToken cancellationToken = default)
        => repository.DeleteAsync(id, cancellationToken);

    [MemberNotNull(nameof(Name))]
    public void CopyStateFrom(LogicFolder source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Section = source.Section;
        Name = source.Name;
        ParentId = source.ParentId;
    }

    /// <summary>
    /// Keeps the original Id so the edited copy saves over the same folder.
    /// </summary>
    public LogicFolder CreateDetachedCopy()
        => new LogicFolder(this) { Id = Id };
}
