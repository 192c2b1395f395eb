/*
 * Holds the web access settings in memory, loading and saving them through a repository taken from
 * a new scope on each call. Settings and the stored port stay at their defaults until
 * InitializeAsync runs. DeclarePort changes only the in-memory port, so updates that leave out a
 * port keep saving the stored one. Each update runs inside the station mutation boundary and
 * raises Changed after the save.
 */
namespace Admission;

using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;

using Microsoft.Extensions.DependencyInjection;

internal sealed class WebAccessSettingsService(
    IServiceScopeFactory scopeFactory,
    IStationMutationBoundary stationMutations) : IWebAccessSettingsService
{
    public WebAccessSettings Settings { get; private set; } = new();

    /// <summary>The stored port, which a port declared for one launch leaves in the store.</summary>
    private int storedWebPort = WebAccessSettings.DefaultWebPort;

    public event EventHandler? Changed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IWebAccessSettingsRepository>();

        // Both values come from one loaded object, so a port declared before this call is
        // overwritten.
        Settings = await repository.GetAsync(cancellationToken).ConfigureAwait(false);
        storedWebPort = Settings.WebPort;
    }

    public void DeclarePort(int webPort) => Settings.WebPort = webPort;

    public Task UpdateAsync(
        bool? remoteEnabled = null,
        int? webPort = null,
        bool? requireTls = null,
        string? declaredHostNames = null,
        CancellationToken cancellationToken = default) =>
        stationMutations.RunStationMutationAsync(
            () => UpdateCoreAsync(remoteEnabled, webPort, requireTls, declaredHostNames, cancellationToken),
            cancellationToken);

    private async Task UpdateCoreAsync(
        bool? remoteEnabled,
        int? webPort,
        bool? requireTls,
        string? declaredHostNames,
        CancellationToken cancellationToken)
    {
        // Omitted values fall back to the current Settings, except the port, which falls back to
        // the stored one; with 8080 stored and 9000 declared, UpdateAsync(remoteEnabled: true)
        // saves 8080.
        var settingsToSave = new WebAccessSettings
        {
            RemoteEnabled = remoteEnabled ?? Settings.RemoteEnabled,
            WebPort = webPort ?? storedWebPort,
            RequireTls = requireTls ?? Settings.RequireTls,
            DeclaredHostNames = declaredHostNames ?? Settings.DeclaredHostNames
        };

        await using var scope = scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IWebAccessSettingsRepository>();
        await repository.SaveAsync(settingsToSave, cancellationToken).ConfigureAwait(false);

        // Settings is replaced only after SaveAsync succeeds, so a failed or cancelled save leaves
        // the old values and raises no Changed event. A port declared for this launch stays in force.
        storedWebPort = settingsToSave.WebPort;
        // Settings is still the old object here, so in that example memory goes back to 9000,
        // while an explicit webPort of 8500 is both saved and used.
        settingsToSave.WebPort = webPort ?? Settings.WebPort;
        Settings = settingsToSave;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
