namespace Lab.Desktop.Application.Services.Update;

using Admission;

/// <summary>
/// One update session over a feed and channel (see <see cref="VelopackAppUpdateService"/>): checks for a release,
/// downloads the release the last check resolved, and stages it to apply on exit.
/// </summary>
internal interface IUpdateInstaller {

    /// <summary>Whether the running program is an installed package that can update itself.</summary>
    bool IsInstalled { get; }

    /// <summary>The version of the package staged to apply on the next restart; null when none is staged.</summary>
    string? PendingRestartVersion { get; }

    /// <summary>Removes the staged package, so it is not applied on the next restart.</summary>
    void ScheduleRestart();

    /// <summary>Checks the feed; the release found, or null when nothing newer is offered.</summary>
    Task<AppUpdateCandidate?> CheckForUpdateAsync();

    /// <summary>Downloads the release the last check resolved.</summary>
    Task DownloadAsync(CancellationToken cancellationToken);

    /// <summary>Applies the downloaded release once the program exits, restarting it when asked.</summary>
    void SetAutoUpdate(bool restart);
}
