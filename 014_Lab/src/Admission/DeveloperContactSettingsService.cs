using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Admission;

/// <summary>
///     The in-memory view of the station's developer-diagnostics contact and integrator
///     identity. Changes are saved through <see cref="UpdateAsync" />, which runs inside the
///     station mutation boundary and raises <see cref="Changed" /> once the save succeeds.
///     <para />
///     The <see cref="IDeveloperContactSettingsRepository" /> is resolved from a fresh service
///     scope on every call rather than captured at construction, so this long-lived service
///     never holds on to a scoped repository.
/// </summary>
internal sealed class DeveloperContactSettingsService : IDeveloperContactSettingsService
{
    private readonly IServiceScopeFactory scopes;
    private readonly IStationMutationBoundary stationMutations;

    public DeveloperContactSettingsService(
        IServiceScopeFactory scopeFactory,
        IStationMutationBoundary stationMutations)
    {
        scopes = scopeFactory;
        this.stationMutations = stationMutations;
        // Starts as empty settings so readers get a non-null value before InitializeAsync has
        // loaded the stored ones.
        Settings = new DeveloperContactSettings();
    }

    public DeveloperContactSettings Settings { get; private set; }

    public event EventHandler Changed;

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        Settings = await scope.ServiceProvider.GetRequiredService<IDeveloperContactSettingsRepository>()
            .GetAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task UpdateAsync(string? contact = null, string? integratorId = null,
        CancellationToken cancellationToken = default)
    {
        // All saves pass through the station mutation boundary, so UpdateCoreAsync reads Settings
        // and writes them back inside it rather than beside another station update.
        return stationMutations.RunStationMutationAsync(
            () => UpdateCoreAsync(contact, integratorId, cancellationToken),
            cancellationToken);
    }

    /// <remarks>
    ///     Whitespace-only input normalizes to <c>null</c> — "clear the field." <c>null</c>
    ///     leaves that field's current value untouched.
    /// </remarks>
    private async Task UpdateCoreAsync(string? contact, string? integratorId,
        CancellationToken cancellationToken)
    {
        // A new object is built instead of editing Settings, so a failed save leaves the current
        // in-memory value untouched.
        var updated = new DeveloperContactSettings
        {
            Contact = contact is null ? Settings.Contact : NormalizeBlank(contact),
            IntegratorId = integratorId is null ? Settings.IntegratorId : NormalizeBlank(integratorId)
        };

        await using var scope = scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IDeveloperContactSettingsRepository>()
            .SaveAsync(updated, cancellationToken);
        // Settings is replaced and Changed raised only after SaveAsync returns; if the save
        // throws, neither happens.
        Settings = updated;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string? NormalizeBlank(string value)
    {
        var trimmed = value.Trim();
        // For example "  ops@lab " becomes "ops@lab", while "   " becomes null and clears the
        // field.
        return trimmed.Length == 0 ? null : trimmed;
    }
}
