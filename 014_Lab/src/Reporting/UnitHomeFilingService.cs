/*
 * Load, save and delete each open their own asynchronous service scope, resolve the filing
 * repository from it, and hand that repository to UnitHomeFiling's static or instance methods. The
 * scope is disposed when the call ends, so scoped services are never shared between calls.
 */
namespace Reporting;

using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

internal sealed class UnitHomeFilingService : IUnitHomeFilingService
{
    /// <summary>
    /// The factory is held instead of a repository so that each call can create a fresh scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public UnitHomeFilingService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<UnitHomeFiling>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IUnitHomeFilingRepository>();

        return await UnitHomeFiling.LoadAllAsync(repository, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task SaveAsync(UnitHomeFiling filing, CancellationToken cancellationToken = default)
    {
        // This check runs before any scope is created, so a null filing throws without resolving
        // the repository.
        ArgumentNullException.ThrowIfNull(filing);

        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IUnitHomeFilingRepository>();

        await filing.SaveAsync(repository, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IUnitHomeFilingRepository>();

        await UnitHomeFiling.DeleteAsync(id, repository, cancellationToken);
    }
}
