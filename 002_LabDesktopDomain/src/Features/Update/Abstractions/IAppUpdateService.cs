/*
 * Exposes update state as read-only properties with a Changed event, plus the check, download and
 * exit-staging steps that move that state.
 */
using Lab.Desktop.Domain.Features.Update.Primitives;

namespace Lab.Desktop.Domain.Features.Update.Abstractions;

/// <summary>
/// Owns application update discovery, download and staging.
/// </summary>
public interface IAppUpdateService
{
    bool UpdatesItself { get; }
    UpdateAvailability Availability { get; }
    DateTimeOffset? LastCheckedAt { get; }
    string? LatestVersion { get; }
    string? LatestNotesMarkdown { get; }
    bool LatestIsMandatory { get; }
    string? LastError { get; }
    bool WaitsForPerpetualDecision { get; }
    event EventHandler? Changed;
    Task CheckAsync(CancellationToken cancellationToken = default);
    Task DownloadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a version string, so the confirmation is tied to one specific release.
    /// </summary>
    void ConfirmLeavingPerpetualLicense(string version);
    bool StageExitUpdate(bool restart);
}
