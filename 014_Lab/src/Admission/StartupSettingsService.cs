/*
 * Keeps an in-memory copy of the startup settings in step with a repository that is resolved from
 * a new DI scope for each load or save. InitializeAsync replaces the copy with the stored
 * settings. UpdateAsync lays the non-null arguments over the current copy, saves the result and
 * then swaps it in. Both raise Changed once the copy has been replaced. Calling InitializeAsync
 * first makes updates merge over stored values instead of a default-constructed instance.
 */
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Admission;

/// <summary>
/// Startup settings service backed by the persisted local store.
/// </summary>
internal sealed class StartupSettingsService(IServiceScopeFactory scopeFactory, IStationMutationBoundary stationMutations) : IStartupSettingsService
{
    private readonly IServiceScopeFactory serviceScopeFactory = scopeFactory;
    private readonly IStationMutationBoundary stationMutationBoundary = stationMutations;
    /// <summary>
    /// Holds a default-constructed instance until InitializeAsync or an update assigns a new one;
    /// the object is replaced on each change and is never modified in place.
    /// </summary>
    public StartupSettings Settings { get; private set; } = new();

    /// <summary>
    /// Raised synchronously on the calling thread after a successful load or save, so handlers that
    /// read Settings see the new value.
    /// </summary>
    public event EventHandler Changed;

    /// <summary>
    /// Initializes startup settings from the persisted local store.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Each call gets its own scope, so the repository and any scoped services it uses are
        // disposed when the method returns.
        await using var scope = serviceScopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IStartupSettingsRepository>();
        Settings = await repository.GetAsync(cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Updates startup settings and persists them.
    /// </summary>
    public Task UpdateAsync(
        bool? closeToTray = null,
        bool? trayHintShown = null,
        bool? autoSendCrashReports = null,
        bool? receivePreviewUpdates = null,
        bool? automaticUpdates = null,
        string termsAcceptedVersion = null,
        string privacyAcknowledgedVersion = null,
        DateTimeOffset? legalAcceptedAtUtc = null,
        bool? showWelcomePage = null,
        string ignoredUpdateVersion = null,
        CancellationToken cancellationToken = default)
    {
        // When trayHintShown is the only non-null argument, the update skips the station mutation
        // boundary and saves directly. Every other combination, including a call with all
        // arguments null, goes through the boundary.
        if (trayHintShown is not null && closeToTray is null && autoSendCrashReports is null
            && receivePreviewUpdates is null && automaticUpdates is null && termsAcceptedVersion is null
            && privacyAcknowledgedVersion is null && legalAcceptedAtUtc is null && showWelcomePage is null
            && ignoredUpdateVersion is null)
        {
            return UpdateCoreAsync(
                closeToTray, trayHintShown, autoSendCrashReports, receivePreviewUpdates, automaticUpdates,
                termsAcceptedVersion, privacyAcknowledgedVersion, legalAcceptedAtUtc, showWelcomePage, ignoredUpdateVersion, cancellationToken);
        }

        // Wraps the same save in a deferred delegate, so UpdateCoreAsync runs only when the
        // boundary invokes it.
        return stationMutationBoundary.RunStationMutationAsync(
            () => UpdateCoreAsync(
                closeToTray, trayHintShown, autoSendCrashReports, receivePreviewUpdates, automaticUpdates,
                termsAcceptedVersion, privacyAcknowledgedVersion, legalAcceptedAtUtc, showWelcomePage, ignoredUpdateVersion, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Persists startup settings and notifies observers.
    /// </summary>
    private async Task UpdateCoreAsync(
        bool? closeToTray,
        bool? trayHintShown,
        bool? autoSendCrashReports,
        bool? receivePreviewUpdates,
        bool? automaticUpdates,
        string termsAcceptedVersion,
        string privacyAcknowledgedVersion,
        DateTimeOffset? legalAcceptedAtUtc,
        bool? showWelcomePage,
        string ignoredUpdateVersion,
        CancellationToken cancellationToken)
    {
        // A null argument keeps the current value, so no field can be cleared through this method.
        // For example, passing only closeToTray: true with a stored ShowWelcomePage of false saves
        // CloseToTray true and ShowWelcomePage false.
        var settings = new StartupSettings
        {
            CloseToTray = closeToTray ?? Settings.CloseToTray,
            TrayHintShown = trayHintShown ?? Settings.TrayHintShown,
            AutoSendCrashReports = autoSendCrashReports ?? Settings.AutoSendCrashReports,
            ReceivePreviewUpdates = receivePreviewUpdates ?? Settings.ReceivePreviewUpdates,
            AutomaticUpdates = automaticUpdates ?? Settings.AutomaticUpdates,
            TermsAcceptedVersion = termsAcceptedVersion ?? Settings.TermsAcceptedVersion,
            PrivacyAcknowledgedVersion = privacyAcknowledgedVersion ?? Settings.PrivacyAcknowledgedVersion,
            LegalAcceptedAtUtc = legalAcceptedAtUtc ?? Settings.LegalAcceptedAtUtc,
            ShowWelcomePage = showWelcomePage ?? Settings.ShowWelcomePage,
            IgnoredUpdateVersion = ignoredUpdateVersion ?? Settings.IgnoredUpdateVersion
        };

        await using var scope = serviceScopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IStartupSettingsRepository>();
        // Settings is assigned only after SaveAsync completes. If the save throws, the in-memory
        // copy stays unchanged and Changed is not raised.
        await repository.SaveAsync(settings, cancellationToken);
        Settings = settings;

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
