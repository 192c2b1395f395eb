/*
 * Edits the logic folder tree: folders are created in a section with an optional parent and id,
 * then renamed, moved or deleted, and items are moved between folders. Rename, move, delete and
 * item moves return an int, and a null parent or folder id is accepted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicFolderService
{
    Task<LogicFolder> CreateFolderAsync(
        LogicSection section, string name, Guid? parentId = null,
        Guid? id = null, CancellationToken cancellationToken = default);

    Task<int> RenameFolderAsync(
        Guid id, string newName, CancellationToken cancellationToken = default);

    Task<int> MoveFolderAsync(
        Guid id, Guid? newParentId, CancellationToken cancellationToken = default);

    Task<int> DeleteFolderAsync(Guid id, CancellationToken cancellationToken = default);

    Task<int> MoveItemAsync(
        LogicSection section, Guid id, Guid? folderId, CancellationToken cancellationToken = default);
}
