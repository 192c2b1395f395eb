/*
 * Declares the store for close-to-tray, startup, update and legal-acceptance settings: the current
 * values are read through Settings, changed through UpdateAsync, and listeners subscribe to
 * Changed.
 */
namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Owns the close-to-tray and startup flags.
/// </summary>
public interface IStartupSettingsService
{
    StartupSettings Settings { get; }
    event EventHandler? Changed;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Every parameter defaults to null, so a caller passes by name only the flags it wants to set.
    /// </summary>
    Task UpdateAsync(
        bool? closeToTray = null,
        bool? trayHintShown = null,
        bool? autoSendCrashReports = null,
        bool? receivePreviewUpdates = null,
        bool? automaticUpdates = null,
        string? termsAcceptedVersion = null,
        string? privacyAcknowledgedVersion = null,
        DateTimeOffset? legalAcceptedAtUtc = null,
        bool? showWelcomePage = null,
        string? ignoredUpdateVersion = null,
        CancellationToken cancellationToken = default);
}
