using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Domain.Features.Configuration.Abstractions;

/// <summary>How the declared-folder seam is reached: its list, its adding and removing, and its relocating when a page's folder moves.</summary>
public interface IDeclaredFolderService
{
    /// <param name="area">Which kind of page's declared folders to list.</param>
    /// <param name="scope">
    /// Which profile's folders to list for a user area (<see cref="DeclaredFolderArea.Dashboards"/>); <c>null</c>
    /// means every profile's — what the page browser shows. The manage dialog passes the profile it edits; it
    /// is ignored for <see cref="DeclaredFolderArea.Projects"/>, which live in the one shared scope.
    /// </param>
    Task<IReadOnlyList<string>> ListAsync(
        DeclaredFolderArea area,
        string? scope = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Declares a folder and returns it as a string.
    /// </summary>
    Task<string> DeclareAsync(
        DeclaredFolderArea area,
        string? scope,
        string path,
        CancellationToken cancellationToken = default);

    /// <returns>How many existing pages are filed in the folder after removing it.</returns>
    Task<int> WithdrawAsync(
        DeclaredFolderArea area,
        string? scope,
        string path,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Declares <paramref name="destination"/> and withdraws <paramref name="path"/> in one step, returning
    /// how many page rows were refiled — 0 when <paramref name="path"/> held no folder of its own, which then
    /// takes its whole subtree under the new name.
    /// </summary>
    Task<int> RebaseAsync(DeclaredFolderArea area, string? scope, string path, string destination, CancellationToken cancellationToken = default);
}
