namespace Lab.Desktop.Application.Services.Update;

using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Update.Abstractions;
using Lab.Desktop.Domain.Features.Update.Primitives;
using Velopack;
using Velopack.Locators;

/// <summary>
/// The Velopack implementation of <see cref="IAppUpdateService"/>. It checks the configured feed and channel,
/// downloads a release automatically or on demand, and stages it to apply on exit. A release that the station's
/// perpetual license does not cover waits until the operator confirms leaving that license.
/// </summary>
public sealed class VelopackAppUpdateService: IAppUpdateService {

    /// <summary>
    /// The marker in a release's notes that flags the release as mandatory; it is removed from the notes that are shown.
    /// </summary>
    private const string MandatoryMarker = "<!-- fentatia:mandatory -->";

    /// <summary>
    /// Null when the options give no feed; then the service never checks and reports itself as not
    /// installed.
    /// </summary>
    private readonly string? _feedUrl;
    private readonly IStartupSettingsService _startupSettings;
    private readonly Func<string, string, IUpdateInstaller> _sessionFactory;
    private readonly TimeProvider _time;
    private readonly ILicenseService? _license;
    private readonly SemaphoreSlim _operation = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// The review task of the last license change: a check waits for it on <see cref="_operation"/>, so the files
    /// the review removes are settled before a new check downloads into them.
    /// </summary>
    private Task _licenseReview = Task.CompletedTask;
    private volatile IUpdateInstaller? _session;
    /// <summary>
    /// The version the operator confirmed leaving the perpetual license for, trimmed; null until a
    /// confirmation.
    /// </summary>
    private string? _left;
    /// <summary>
    /// The session of the last check that found a release; downloads and exit staging act only
    /// through it.
    /// </summary>
    private IUpdateInstaller? _manager;
    /// <summary>
    /// Null until either a check or the first read of UpdatesItself sets it.
    /// </summary>
    private bool? _installed;

    /// <summary>
    /// Creates the service: <paramref name="options"/> is this product's feed, <paramref name="startupSettings"/>
    /// supplies the launch-time channel selection, and the update manager itself is only created when the
    /// service is actually used.
    /// </summary>
    /// <param name="license">The host's license service; its state decides whether an available update may be installed.</param>
    public VelopackAppUpdateService(
        AppUpdateOptions options,
        IStartupSettingsService startupSettings,
        ILicenseService license)
        : this(
            options,
            startupSettings,
            static (url, channel) => new VelopackUpdateSession(url, channel),
            license: license) {
    }

    internal VelopackAppUpdateService(
        AppUpdateOptions options,
        IStartupSettingsService startupSettings,
        Func<string, string, IUpdateInstaller> sessionFactory,
        TimeProvider? time = null,
        ILicenseService? license = null) {
        // A blank or whitespace feed counts as no feed at all.
        _feedUrl = string.IsNullOrWhiteSpace(options.FeedUrl) ? null : options.FeedUrl.Trim();
        _startupSettings = startupSettings;
        _sessionFactory = sessionFactory;
        _time = time ?? TimeProvider.System;
        _license = license;
        if (_license is not null) {
            _license.Changed += OnLicenseChanged;
        }
    }

    /// <inheritdoc />
    public bool UpdatesItself => _installed ??= DetectInstalled();

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public UpdateAvailability Availability { get; private set; } = UpdateAvailability.Unknown;

    /// <inheritdoc />
    public DateTimeOffset? LastCheckedAt { get; private set; }

    /// <inheritdoc />
    public string? LatestVersion { get; private set; }

    /// <inheritdoc />
    public string? LatestNotesMarkdown { get; private set; }

    /// <inheritdoc />
    public bool LatestIsMandatory { get; private set; }

    /// <inheritdoc />
    public string? LastError { get; private set; }

    /// <inheritdoc />
    public bool WaitsForPerpetualDecision => LeavesLicense(LatestVersion);

    /// <summary>The task of the running license review: the settled removal is waited for, never the check.</summary>
    internal Task LicenseReview => _licenseReview;

    /// <inheritdoc />
    public async Task CheckAsync(CancellationToken cancellationToken = default) {

        if (_feedUrl is null) {
            return;
        }

        // The channel is chosen from the current preview setting on every check, so changing it
        // affects the next check.
        var (url, channel) = UpdateFeed.Resolve(_feedUrl, _startupSettings.Settings.ReceivePreviewUpdates);

        IUpdateInstaller manager;
        try {
            manager = _sessionFactory(url, channel);
        } catch (Exception exception) {
            AppLog.For(LogSource.App).Warning(exception, "Update: could not initialize the update manager for feed {Feed}.", url);
            return;
        }

        // Caches the answer for UpdatesItself; a copy that is not installed never checks or
        // downloads.
        _installed = manager.IsInstalled;
        if (!manager.IsInstalled) {
            return;
        }

        // Checks, downloads, license reviews and exit cleanup share this lock, so at most one of
        // them touches the packages on disk at a time.
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);

        try {
            // Stored before cleaning so that a later license change reviews the packages of this
            // same session.
            _session = manager;
            // Runs under the operation lock before checking, so a forbidden package from an
            // earlier run is removed before the check can report it again.
            CleanWhatTheLicenseForbids(manager);
            var info = await manager.CheckForUpdateAsync().ConfigureAwait(false);
            LastCheckedAt = _time.GetUtcNow();

            // A check that finds nothing new keeps the staged state of an already-known pending install.
            var pending = manager.PendingRestartVersion;

            // A pending package the license forbids is treated as absent, so it can never be
            // reported as Ready below.
            if (LeavesLicense(pending)) {
                pending = null;
            }

            if (info is null) {
                // With nothing new and no usable pending package, or on the first check of this
                // run, the state becomes UpToDate; a known pending install keeps its Ready state
                // and only clears the error.
                if (string.IsNullOrEmpty(pending) || Availability == UpdateAvailability.Unknown) {
                    SetAvailability(UpdateAvailability.UpToDate, version: null, notes: null, mandatory: false);
                } else {
                    LastError = null;
                    Changed?.Invoke(this, EventArgs.Empty);
                }

                return;
            }

            _manager = manager;
            var version = info.Version;
            var notes = info.NotesMarkdown;
            var mandatory = notes is not null && notes.Contains(MandatoryMarker, StringComparison.Ordinal);
            var body = mandatory ? notes!.Replace(MandatoryMarker, string.Empty, StringComparison.Ordinal).Trim() : notes;

            // The release found is the one already downloaded and pending, so it is Ready without
            // downloading again.
            if (string.Equals(pending, version, StringComparison.OrdinalIgnoreCase)) {
                SetAvailability(UpdateAvailability.Downloaded, version: version, notes: body, mandatory: mandatory);
                return;
            }

            if (!_startupSettings.Settings.AutomaticUpdates) {
                SetAvailability(UpdateAvailability.Available, version: version, notes: body, mandatory: mandatory);
                AppLog.For(LogSource.App).Information("Update {Version} (channel {Channel}) is available; automatic updates are off, so it waits for the operator.", version, channel);
                return;
            }

            // With automatic updates on, a release outside the license is still only offered, and
            // nothing is downloaded until the operator confirms.
            if (LeavesLicense(version)) {
                SetAvailability(UpdateAvailability.Available, version: version, notes: body, mandatory: mandatory);
                AppLog.For(LogSource.App).Information("Update {Version} (channel {Channel}) is available; the perpetual license of this station does not cover it, so it waits for the operator.", version, channel);
                return;
            }

            // Offered is announced before the download so listeners see the release while it
            // downloads; Ready follows only after the download completes.
            SetAvailability(UpdateAvailability.Available, version: version, notes: body, mandatory: mandatory);
            await manager.DownloadAsync(cancellationToken).ConfigureAwait(false);
            SetAvailability(UpdateAvailability.Downloaded, version: version, notes: body, mandatory: mandatory);
            AppLog.For(LogSource.App).Information("Update {Version} (channel {Channel}) downloaded; it will be applied on the next restart.", version, channel);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Shutdown.
        } catch (Exception exception) {
            AppLog.For(LogSource.App).Warning(exception, "Update: check/download failed.");
            Fail(exception.Message);
        } finally {
            _operation.Release();
        }
    }

    /// <inheritdoc />
    public async Task DownloadAsync(CancellationToken cancellationToken = default) {
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);

        try {
            // Only an Offered release found by a check in this run can be downloaded; in any other
            // state the call does nothing.
            if (_manager is not null && Availability == UpdateAvailability.Available) {
                // The license is checked again here because the operator may not have confirmed
                // yet, or the license may have changed since the check.
                if (LeavesLicense(LatestVersion)) {
                    AppLog.For(LogSource.App).Information("Update {Version} is not downloaded: the perpetual license of this station does not cover it and the operator has not confirmed leaving it.", LatestVersion);
                } else {
                    await _manager.DownloadAsync(cancellationToken).ConfigureAwait(false);
                    SetAvailability(UpdateAvailability.Downloaded, version: LatestVersion, notes: LatestNotesMarkdown, mandatory: LatestIsMandatory);
                    AppLog.For(LogSource.App).Information("Update {Version} downloaded on demand; it will be applied on the next restart.", LatestVersion);
                }
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Shutdown.
        } catch (Exception exception) {
            AppLog.For(LogSource.App).Warning(exception, "Update: manual download failed.");
            Fail(exception.Message);
        } finally {
            _operation.Release();
        }
    }

    /// <inheritdoc />
    public void ConfirmLeavingPerpetualLicense(string version) {
        if (string.IsNullOrWhiteSpace(version)) {
            return;
        }

        // Only the last confirmed version is remembered; a new confirmation replaces it.
        _left = version.Trim();
        AppLog.For(LogSource.App).Information("Update {Version}: the operator confirmed leaving the perpetual license of this station for it.", _left);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public bool StageExitUpdate(bool restart) {
        // Nothing is staged unless a release was downloaded and is Ready in this run.
        if (_manager is null || Availability != UpdateAvailability.Downloaded) {
            return false;
        }

        if (LeavesLicense(LatestVersion)) {
            AppLog.For(LogSource.App).Information("Update {Version} is downloaded but not staged: the perpetual license of this station does not cover it, so it waits for the operator.", LatestVersion);
            // The lock is only tried, never waited for, so exit is never blocked; when a check or
            // review holds it, the cleanup is skipped and the package remains for the next check
            // to remove.
            if (_operation.Wait(0)) {
                try {
                    CleanWhatTheLicenseForbids(_manager);
                } catch (Exception exception) {
                    AppLog.For(LogSource.App).Warning(exception, "Update: removing the package the perpetual license does not cover failed at the exit.");
                } finally {
                    _operation.Release();
                }
            }

            return false;
        }

        try {
            // Applies the release resolved by the last check after the process exits, restarting
            // it when asked.
            _manager.SetAutoUpdate(restart);
            AppLog.For(LogSource.App).Information("Update {Version} staged to apply on exit.", LatestVersion);
            return true;
        } catch (Exception exception) {
            AppLog.For(LogSource.App).Warning(exception, "Update: staging the exit update failed.");
            Fail(exception.Message);
            return false;
        }
    }

    private void SetAvailability(UpdateAvailability availability, string? version, string? notes, bool mandatory) {
        Availability = availability;
        LatestVersion = version;
        // Blank notes are stored as null so the interface shows no empty notes.
        LatestNotesMarkdown = string.IsNullOrWhiteSpace(notes) ? null : notes;
        LatestIsMandatory = mandatory;
        LastError = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes the files of the downloaded-but-not-staged package the perpetual license does not cover
    /// (<see cref="IUpdateInstaller.PendingRestartVersion"/> is exactly the package <see cref="StageExitUpdate"/>
    /// would install): left there, a relaunch's check would resolve that version from disk and restore the
    /// availability without the warning. The removal loops on the value it read back, because a new download
    /// arriving meanwhile belongs to that download, not to this review.
    /// </summary>
    private void CleanWhatTheLicenseForbids(IUpdateInstaller session) {

        string? version;
        do {
            version = session.PendingRestartVersion;
            // Stops at once when nothing is pending or the pending release is covered, either by
            // the license or by the operator's confirmation, so covered packages are never
            // removed.
            if (version is null || version.Length <= 0 || !LeavesLicense(version)) {
                break;
            }

            try {
                session.ScheduleRestart();
            } catch (Exception exception) {
                AppLog.For(LogSource.App).Warning(exception, "Update {Version}: its package could not be removed from disk, although the perpetual license of this station does not cover it.", version);
                break;
            }

            AppLog.For(LogSource.App).Information("Update {Version}: its package was removed from disk, because the perpetual license of this station does not cover it and the operator has not confirmed leaving it; the release is offered again.", version);
        } while (!string.Equals(session.PendingRestartVersion, version, StringComparison.OrdinalIgnoreCase));

        // A download announced the Ready state while the package on disk was removed above: the warning
        // would otherwise survive with a package that is gone.
        if (Availability == UpdateAvailability.Downloaded && LeavesLicense(LatestVersion)) {
            SetAvailability(UpdateAvailability.Available, LatestVersion, LatestNotesMarkdown, LatestIsMandatory);
        }
    }

    /// <summary>
    /// Cleans the packages on disk after a license change. The review waits on the operation lock, so it is also
    /// ordered after a check already downloading.
    /// </summary>
    private void OnLicenseChanged(object? sender, EventArgs e) {
        // The task is kept so a later check and the tests can wait for the cleanup; each change
        // replaces the previous task.
        _licenseReview = Task.Run(ReviewAfterLicenseChangeAsync);
    }

    private async Task ReviewAfterLicenseChangeAsync() {

        // Before any successful check there is no session, so there is nothing on disk to review.
        var session = _session;
        if (session is null) {
            return;
        }

        await _operation.WaitAsync().ConfigureAwait(false);

        try {
            CleanWhatTheLicenseForbids(session);
        } catch (Exception exception) {
            AppLog.For(LogSource.App).Warning(exception, "Update: reviewing the packages on disk after a license change failed.");
        } finally {
            _operation.Release();
        }
    }

    /// <summary>
    /// Tells whether installing <paramref name="version"/> would leave the perpetual license of this station,
    /// unless the operator has confirmed leaving it for that version.
    /// </summary>
    /// <param name="version">The release to install.</param>
    private bool LeavesLicense(string? version) {
        // A release leaves the license only when a license service exists and its signed license
        // says so; a null service therefore never holds anything back. The operator's confirmation
        // counts for one version alone, compared trimmed and case-insensitively, so confirming
        // "2.1.0" does not release "2.2.0".
        return _license?.SignedLicense.IsLeftBy(version) == true
            && !string.Equals(_left, version?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void Fail(string message) {
        LastError = message;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Asks an update session over the resolved feed and channel whether this copy is an installed one that can
    /// update itself.
    /// </summary>
    private bool DetectInstalled() {

        if (_feedUrl is null) {
            return false;
        }

        // Resolves the feed the same way as a check, so both see the same installation state.
        var (url, channel) = UpdateFeed.Resolve(_feedUrl, _startupSettings.Settings.ReceivePreviewUpdates);
        try {
            return _sessionFactory(url, channel).IsInstalled;
        } catch (Exception exception) {
            AppLog.For(LogSource.App).Warning(exception, "Update: could not initialize the update manager for feed {Feed}.", url);
            return false;
        }
    }

    /// <summary>
    /// The real Velopack channel of <see cref="IUpdateInstaller"/>: one update manager over the feed and channel
    /// resolved at launch, the resolved version pinned between the check and its deferred download.
    /// </summary>
    private sealed class VelopackUpdateSession: IUpdateInstaller {

        private readonly UpdateManager _manager;
        private readonly IVelopackLocator _locator;
        /// <summary>
        /// Set by every check, including one that finds nothing; downloading and staging assume a
        /// check resolved a release first.
        /// </summary>
        private UpdateInfo? _resolved;

        public VelopackUpdateSession(string url, string channel) {
            _locator = VelopackLocator.Current;
            _manager = new UpdateManager(url, new UpdateOptions { ExplicitChannel = channel }, _locator);
        }

        public bool IsInstalled => _manager.IsInstalled;
        public string? PendingRestartVersion => _manager.UpdatePendingRestart?.Version?.ToString();

        public void ScheduleRestart() {

            var pending = _manager.UpdatePendingRestart;
            if (pending is not null) {
                var packages = _locator.PackagesDir;
                if (packages is not null && packages.Length > 0) {
                    // Only the package file of the pending release is deleted, by its file name
                    // inside the locator's packages folder; with no pending release or no packages
                    // folder nothing is touched.
                    File.Delete(Path.Combine(packages, Path.GetFileName(pending.FileName)));
                }
            }
        }

        public async Task<AppUpdateCandidate?> CheckForUpdateAsync() {

            var resolved = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            _resolved = resolved;
            return resolved is null ? null : new AppUpdateCandidate(resolved.TargetFullRelease.Version.ToString(), resolved.TargetFullRelease.NotesMarkdown);
        }

        public Task DownloadAsync(CancellationToken cancellationToken) {
            // Downloads the release the last check resolved, not a newly resolved one.
            return _manager.DownloadUpdatesAsync(_resolved!, cancelToken: cancellationToken);
        }

        public void SetAutoUpdate(bool restart) {
            _manager.WaitExitThenApplyUpdates(_resolved!, silent: true, restart: restart);
        }
    }
}
