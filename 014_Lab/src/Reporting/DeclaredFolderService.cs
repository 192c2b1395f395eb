using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using ILogger = Serilog.ILogger;
using System.Collections.Generic;
using System.Linq;

namespace Reporting;

/// <summary>
/// Implementation of <see cref="IDeclaredFolderService"/>. The service is a singleton, so
/// every call opens (and disposes) its own <see cref="AsyncServiceScope"/> to resolve the
/// scoped repository, and every write runs through the shared configuration mutation gate.
/// A declaration is stored whether or not the path exists yet.
/// </summary>
internal sealed class DeclaredFolderService(
    IServiceScopeFactory scopeFactory,
    ConfigurationMutationGate configurationMutations) : IDeclaredFolderService
{
    // The label carried by every refusal this service throws.
    private const string Kind = "Folder";

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> ListAsync(DeclaredFolderArea area, string? scope = null, CancellationToken cancellationToken = default)
    {
        var folders = await QueryAsync(area, ScopeOrNull(scope), cancellationToken).ConfigureAwait(false);

        // The same folder may be declared more than once; it is reported once, in the
        // area's own ordering.
        var comparer = DeclaredFolderPath.Comparer(area);
        // Duplicates are removed before sorting, both with the area's comparer, so paths that
        // differ only in ways the comparer ignores are listed once, in whichever form the query
        // returned first.
        return [.. folders.Select(static folder => folder.Path).Distinct(comparer).Order(comparer)];
    }

    /// <inheritdoc/>
    public Task<string> DeclareAsync(DeclaredFolderArea area, string? scope, string path, CancellationToken cancellationToken = default)
        => configurationMutations.RunSerializedAsync(() => DeclareCoreAsync(area, scope, path, cancellationToken), cancellationToken);

    private async Task<string> DeclareCoreAsync(DeclaredFolderArea area, string? scope, string path, CancellationToken cancellationToken)
    {
        // Normalize returns null only for an empty path, which declaring refuses; a path that
        // cannot be normalized is already refused inside Normalize.
        var normalized = Normalize(area, path)
            ?? throw ValidationRules.CreateException(ConfigurationNameRefusalReason.NameRequired, Kind);

        var normalizedScope = ScopeOrNull(scope);

        // An existing declaration keeps the casing it was stored with.
        var comparer = DeclaredFolderPath.Comparer(area);
        // The lookup and the save below run inside the serialized mutation, so no other
        // configuration edit can declare the same path between them.
        var declared = (await QueryAsync(area, normalizedScope, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(folder => comparer.Equals(folder.Path, normalized));

        // Declaring the same folder again stores nothing new.
        if (declared is not null)
        {
            return declared.Path;
        }

        var entity = new DeclaredFolder
        {
            Area = area,
            Scope = normalizedScope,
            Path = normalized
        };
        await SaveAsync(entity, cancellationToken).ConfigureAwait(false);

        // A null scope is the unscoped case and is logged as "all".
        Log(area).Information("Declared the empty folder {Folder} in {Area} ({Scope})", normalized, area, normalizedScope ?? "all");
        return normalized;
    }

    /// <inheritdoc/>
    public Task<int> WithdrawAsync(DeclaredFolderArea area, string? scope, string path, CancellationToken cancellationToken = default)
        => configurationMutations.RunSerializedAsync(() => WithdrawCoreAsync(area, scope, path, cancellationToken), cancellationToken);

    /// <summary>
    /// Returns how many stored declarations were removed. Zero covers an empty path and a path with
    /// nothing declared at or below it.
    /// </summary>
    private async Task<int> WithdrawCoreAsync(DeclaredFolderArea area, string? scope, string path, CancellationToken cancellationToken)
    {
        // An empty path withdraws nothing.
        if (Normalize(area, path) is not { } normalized)
        {
            return 0;
        }

        var normalizedScope = ScopeOrNull(scope);
        var folders = await QueryAsync(area, normalizedScope, cancellationToken).ConfigureAwait(false);
        // IsWithin matches the folder itself and every declaration nested under it, so withdrawing
        // a parent also removes its children.
        if (folders.Where(folder => DeclaredFolderPath.IsWithin(area, folder.Path, normalized)).ToArray() is not { Length: > 0 } withdrawn)
        {
            return 0;
        }

        foreach (var folder in withdrawn)
        {
            // Each delete resolves its own repository scope, so declarations are removed one at a
            // time rather than as a single batch.
            await DeleteAsync(folder.Id, cancellationToken).ConfigureAwait(false);
        }

        Log(area).Information("Withdrew {Count} folder declaration(s) under {Folder} in {Area} ({Scope})", withdrawn.Length, normalized, area, normalizedScope ?? "all");
        return withdrawn.Length;
    }

    /// <inheritdoc/>
    public Task<int> RebaseAsync(DeclaredFolderArea area, string? scope, string path, string? destination, CancellationToken cancellationToken = default)
        => configurationMutations.RunSerializedAsync(() => RebaseCoreAsync(area, scope, path, destination, cancellationToken), cancellationToken);

    private async Task<int> RebaseCoreAsync(DeclaredFolderArea area, string? scope, string path, string? destination, CancellationToken cancellationToken)
    {
        // Empty moves nothing for the same reason empty withdraws nothing.
        if (Normalize(area, path) is not { } normalized)
        {
            return 0;
        }

        // An empty destination is the area's own level; only a destination that cannot be
        // normalized is refused.
        if (!DeclaredFolderPath.TryNormalize(area, destination, out var normalizedDestination))
        {
            throw ValidationRules.CreateException(ConfigurationNameRefusalReason.FolderTooDeep, Kind);
        }

        var comparer = DeclaredFolderPath.Comparer(area);

        // Moving a folder onto itself changes nothing.
        if (normalizedDestination is not null && string.Equals(normalizedDestination, normalized, StringComparison.Ordinal))
        {
            return 0;
        }

        var normalizedScope = ScopeOrNull(scope);

        var folders = await QueryAsync(area, normalizedScope, cancellationToken).ConfigureAwait(false);
        var moving = folders.Where(folder => DeclaredFolderPath.IsWithin(area, folder.Path, normalized)).ToArray();
        if (moving.Length == 0)
        {
            return 0;
        }

        // Every declaration that stays where it is: a moved one may not land on any of them.
        var staging = folders.Where(folder => !moving.Contains(folder)).Select(static folder => folder.Path).ToHashSet(comparer);

        var moved = 0;
        foreach (var folder in moving)
        {
            var rebased = DeclaredFolderPath.Rebase(area, folder.Path, normalized, normalizedDestination);
            // Add both tests and reserves the new path. When two moved declarations rebase to the
            // same path, the first is kept and the second is deleted.
            if (rebased is null || !staging.Add(rebased))
            {
                // A declaration that cannot be placed, or that would land on one already
                // there, is dropped rather than moved.
                await DeleteAsync(folder.Id, cancellationToken).ConfigureAwait(false);
                // Dropped declarations count toward the returned total, so the result is the
                // number of declarations affected, not the number relocated.
                moved++;
                continue;
            }

            // The copy keeps the other stored fields of the original and takes only the new path.
            var entity = new DeclaredFolder { Id = folder.Id, Path = folder.Path };
            entity.CopyStateFrom(folder);
            entity.Path = rebased;
            await SaveAsync(entity, cancellationToken).ConfigureAwait(false);
            moved++;
        }

        Log(area).Information("Re-pointed {Count} folder declaration(s) from {Folder} to {Destination} in {Area} ({Scope})", moved, normalized, normalizedDestination ?? "the area's own level", area, normalizedScope ?? "all");
        return moved;
    }

    /// <summary>
    /// Returns null for an empty path and throws FolderTooDeep for one that cannot be normalized.
    /// Callers decide what empty means.
    /// </summary>
    private static string? Normalize(DeclaredFolderArea area, string? path)
    {
        if (!DeclaredFolderPath.TryNormalize(area, path, out var normalized))
        {
            throw ValidationRules.CreateException(ConfigurationNameRefusalReason.FolderTooDeep, Kind);
        }

        return normalized;
    }

    /// <summary>
    /// A blank or whitespace scope becomes null, meaning all scopes. Otherwise it is trimmed, so "
    /// lab " is stored and queried as "lab".
    /// </summary>
    private static string? ScopeOrNull(string? scope)
        => string.IsNullOrWhiteSpace(scope) ? null : scope.Trim();

    private async Task<IReadOnlyList<DeclaredFolder>> QueryAsync(DeclaredFolderArea area, string? scope, CancellationToken cancellationToken)
    {
        // The service is a singleton, so the scoped repository has to come from a scope that lives
        // only for this call.
        await using var serviceScope = scopeFactory.CreateAsyncScope();
        var repository = serviceScope.ServiceProvider.GetRequiredService<IDeclaredFolderRepository>();
        return await repository.GetAsync(area, scope, cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveAsync(DeclaredFolder entity, CancellationToken cancellationToken)
    {
        await using var serviceScope = scopeFactory.CreateAsyncScope();
        var repository = serviceScope.ServiceProvider.GetRequiredService<IDeclaredFolderRepository>();
        await entity.SaveAsync(repository, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var serviceScope = scopeFactory.CreateAsyncScope();
        var repository = serviceScope.ServiceProvider.GetRequiredService<IDeclaredFolderRepository>();
        await DeclaredFolder.DeleteAsync(id, repository, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every area logs under the application's source.
    /// </summary>
    private static ILogger Log(DeclaredFolderArea area) => AppLog.For(area switch
    {
        DeclaredFolderArea.ProcessLabels => LogSource.App,
        _                                      => LogSource.App
    });
}
