/*
 * Enforces running-time limits while the license is not Licensed. A background loop ticks each
 * second and computes the remaining time from a monotonic clock. It warns the user as the limit
 * nears, and at zero it stops the runtime through `_runtime`, retrying with a growing delay. The
 * tick loop and `RestartAsync` share the state fields, and a semaphore serializes the start and
 * stop steps. `Start` must be called before anything is counted, `StopAsync` ends the loop, and a
 * `RuntimeStopException` latches a failure that blocks any further stop or restart.
 */
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace App.Validation;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Resources;

/// <summary>
/// Turns the license into a runtime lifecycle. An unlicensed install may run for <see cref="FreeWindow"/>
/// and a trial install for <see cref="GraceWindow"/> of running time. The user is warned
/// <see cref="WarningLead"/> before the limit; once it is reached the runtime is stopped and the user is
/// told. When a license becomes active the runtime is started again.
/// </summary>
internal sealed class LicenseRuntimeLimiter : IRuntimeLimiter, IDisposable
{
    /// <summary>
    /// Limit for the Anonymous state, as mapped in GetLimitFor.
    /// </summary>
    public static readonly TimeSpan FreeWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// How long a trial install may run.
    /// </summary>
    public static readonly TimeSpan GraceWindow = TimeSpan.FromHours(2);

    /// <summary>
    /// How far ahead of the limit the warning is raised.
    /// </summary>
    private static readonly TimeSpan WarningLead = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Retry delays after a failed stop double from this floor up to the ceiling below.
    /// </summary>
    private static readonly TimeSpan FailureRetryFloor = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FailureRetryCeiling = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Key under which the failure tracker groups repeated stop failures, so a later success can be
    /// reported as a recovery.
    /// </summary>
    private static readonly RepeatedFailureOperation RuntimeStopOperation = new("Runtime limiter", null, null, "Stop runtime");

    private readonly ILicenseService _license;
    private readonly ILicenseRenewal _runtime;
    private readonly INotificationService _notifications;
    private readonly SystemNotificationBridge _systemNotifications;
    private readonly IStringLocalizer<AccountStrings> _text;
    /// <summary>
    /// Serializes StartRuntimeAsync and StopRuntimeAsync so a tick and RestartAsync cannot start
    /// and stop the runtime at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TimeProvider _timeProvider;
    private readonly RepeatedFailureTracker _failureTracker;
    private readonly DateTimeOffset _startedAt;
    private readonly long _startedTimestamp;

    private PeriodicTimer? _timer;
    private Task? _loop;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Moment the current running-time window began; it is reset on Start, after a restart, on
    /// leaving Licensed, and when the limit shrinks.
    /// </summary>
    private DateTimeOffset _timelineStart;
    /// <summary>
    /// Limit used on the previous counting tick, kept to detect a switch to a shorter limit.
    /// </summary>
    private TimeSpan? _lastLimit;
    private bool _wasLicensed;
    private bool _limitWarned;
    private bool _runtimeStopped;
    private bool _runtimeStopping;
    private bool _started;
    /// <summary>
    /// Id of the runtime-stopped notification, so StartRuntimeAsync can dismiss it.
    /// </summary>
    private Guid? _restartNotification;
    private DateTimeOffset? _retryAt;
    private TimeSpan _retryInterval;
    /// <summary>
    /// Makes the stop reason get logged once per stop episode; it is cleared when the runtime
    /// starts again.
    /// </summary>
    private bool _tickBypassedLicenseGate;
    private RuntimeStopFailure? _stopFailure;

    public LicenseRuntimeLimiter(
        ILicenseService license,
        ILicenseRenewal runtime,
        INotificationService notifications,
        SystemNotificationBridge systemNotifications,
        IStringLocalizer<AccountStrings> text,
        TimeProvider? timeProvider = null)
    {
        _license = license;
        _runtime = runtime;
        _notifications = notifications;
        _systemNotifications = systemNotifications;
        _text = text;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _failureTracker = new RepeatedFailureTracker(_timeProvider, null);
        // The wall-clock start and the monotonic timestamp together anchor GetCurrentTime.
        _startedAt = DateTimeOffset.UtcNow;
        _startedTimestamp = _timeProvider.GetTimestamp();
        _timelineStart = GetCurrentTime();
    }

    public event EventHandler? Changed;

    /// <summary>Remaining time, or <c>null</c> when the license is not bounded or the runtime is already stopped.</summary>
    public TimeSpan? Remaining { get; private set; }

    public LicenseState LicenseState => _license.State;
    public SignedLicenseCheck SignedLicense => _license.SignedLicense;

    public bool IsRuntimeStopped => _runtimeStopped;
    /// <summary>
    /// Why the runtime could not be stopped, or null while it can. While this is set the runtime is not
    /// started again and <see cref="RestartAsync"/> refuses.
    /// </summary>
    public RuntimeStopFailure? StopFailure => _stopFailure;

    internal bool IsCounting => _loop is not null;

    /// <summary>
    /// Adds monotonic elapsed time to the wall-clock start, so a change to the system clock after
    /// construction does not move the limiter's notion of now.
    /// </summary>
    internal DateTimeOffset GetCurrentTime() => _startedAt + _timeProvider.GetElapsedTime(_startedTimestamp);

    public void Start()
    {
        // Only the first call does anything; `_started` is never cleared, so a Start after
        // StopAsync does not resume counting.
        if (_started) return;
        _started = true;
        _timelineStart = GetCurrentTime();

        // Seeded from the current state so the first tick resets the window only on a real change
        // away from Licensed.
        _wasLicensed = _license.State == LicenseState.Licensed;
        _cts = new CancellationTokenSource();
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        _loop = RunAsync(_cts.Token);
    }

    public async Task StopAsync()
    {
        Task? loop = _loop;
        if (loop is null) return;
        // Cancelling first makes a pending WaitForNextTickAsync throw; disposing the timer makes
        // later waits return false.
        await _cts!.CancelAsync().ConfigureAwait(false);
        _timer?.Dispose();
        // Cleared before awaiting, so IsCounting turns false and a second StopAsync returns at
        // once.
        _loop = null;
        try
        {
            await loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The first tick runs immediately instead of one second after Start.
        await LimiterTickAsync().ConfigureAwait(false);
        try
        {
            // Returns false once the timer is disposed, which also ends the loop.
            while (await _timer!.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await LimiterTickAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected on shutdown
        }
    }

    private async Task LimiterTickAsync()
    {
        try
        {
            await UpdateRemainingAsync(GetCurrentTime()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The next tick recomputes everything, so one failure must not end the loop.
            AppLog.For(LogSource.Licensing)
                .Error(ex, "Runtime limiter tick failed; the limiter remains active and will retry.");
        }
    }

    /// <summary>The running-time limit for a license state, or <c>null</c> when it is not bounded.</summary>
    public static TimeSpan? GetLimitFor(LicenseState license) => license switch
    {
        LicenseState.Anonymous => FreeWindow,
        LicenseState.SignedInUnlicensed => GraceWindow,
        _ => null,
    };

    private void Stopping(RuntimeStopFailure failure)
    {
        // The failure is latched. From then on RetryStopAsync returns early, the Licensed path
        // skips restarting, and RestartAsync throws.
        if (_stopFailure is not null) return; // already failing; don't re-announce each retry
        _stopFailure = failure;
        _retryAt = null;
        _retryInterval = TimeSpan.Zero;

        AppLog.For(LogSource.Licensing).Error(
            "Runtime limiter: the runtime did not stop. {Step} did not answer within {Deadline} and is {State}. " + 
            "Nothing below it was stopped and nothing will be started over it.",
            failure.Step, failure.Deadline, failure.StepStillRunning ? "still running" : "cancelled at its deadline");

        _notifications.Show(new Notification
        {
            Severity = NotificationSeverity.Error,
            Title = "Runtime did not stop",
            Message = failure.Message,
        });
        _systemNotifications.Request("Runtime did not stop", failure.Message);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Logs what the failure tracker reports: the first occurrence in full, and later a summary naming how
    /// many times it recurred and over how long.
    /// </summary>
    private static void LogFailure(IReadOnlyList<RepeatedFailureNotice> reports, TimeSpan retryIn)
    {
        // Only Started and Summary reports are logged; other kinds pass silently.
        foreach (RepeatedFailureNotice report in reports)
            switch (report.Kind)
            {
                case RecoveryOutcome.Started:
                    AppLog.For(LogSource.Licensing).Error(
                        "Runtime limiter: the runtime could not be stopped ({Cause}). Retrying in {RetryIn}.",
                        report.Cause, retryIn);
                    break;
                case RecoveryOutcome.Summary:
                    AppLog.For(LogSource.Licensing).Error(
                        "Runtime limiter: the runtime still cannot be stopped ({Cause}); {Suppressed} further attempts in {Duration}, {Total} in all. Retrying in {RetryIn}.",
                        report.Cause, report.SuppressedCount, report.Duration, report.TotalFailures, retryIn);
                    break;
            }
    }

    /// <summary>
    /// Starts the runtime again when the limiter has stopped it; does nothing while it is running.
    /// Throws <see cref="InvalidOperationException"/> when the runtime could not be stopped.
    /// </summary>
    public async Task RestartAsync(CancellationToken cancellationToken = default)
    {
        if (_stopFailure is { } failure)
            throw new InvalidOperationException(failure.Message);

        // With the runtime neither stopped nor stopping there is nothing to restart.
        if (!_runtimeStopped && !_runtimeStopping)
            return;

        await StartRuntimeAsync().ConfigureAwait(false);
    }

    private async Task StartRuntimeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked under the gate because a concurrent tick may already have restarted it.
            if (!_runtimeStopped && !_runtimeStopping)
                return;

            AppLog.For(LogSource.Licensing).Information("Runtime limiter: starting the runtime.");
            // The flags are cleared only after this succeeds. If it throws, the runtime stays
            // marked stopped, the exception reaches the caller, and the next Licensed tick tries
            // again.
            await _runtime.RenewSilentlyAsync().ConfigureAwait(false);
            _runtimeStopped = false;
            _runtimeStopping = false;
            _limitWarned = false;
            _tickBypassedLicenseGate = false;
            _retryInterval = TimeSpan.Zero;
            _retryAt = null;

            // The running-time window starts again from now.
            _timelineStart = GetCurrentTime();

            if (_restartNotification is { } id)
            {
                _restartNotification = null;
                _notifications.Dismiss(id);
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task UpdateRemainingAsync(DateTimeOffset now)
    {
        // Snapshots used at the end to raise Changed only when something visible changed.
        TimeSpan? beforeRemaining = Remaining;
        bool beforeRuntimeStopped = _runtimeStopped;
        LicenseState state = _license.State;

        if (state == LicenseState.Licensed)
        {
            _wasLicensed = true;
            _limitWarned = false;
            Remaining = null;
            // A license arriving while stopped or mid-stop starts the runtime again, unless a stop
            // failure is latched.
            if ((_runtimeStopped || _runtimeStopping) && _stopFailure is null)
            {
                await StartRuntimeAsync().ConfigureAwait(false);
            }
        }
        else
        {
            if (_wasLicensed)
            {
                // Leaving Licensed gives a fresh full window from now.
                _timelineStart = now;
                _limitWarned = false;
            }
            _wasLicensed = false;

            if (_runtimeStopped)
            {
                Remaining = null;
            }
            else if (_runtimeStopping)
            {
                // A stop attempt failed earlier, so time stays at zero and the stop is retried
                // when its backoff allows.
                Remaining = TimeSpan.Zero;
                await RetryStopAsync(now).ConfigureAwait(false);
            }
            else
            {
                // GetLimitFor yields null only for Licensed, which is handled above, or for states
                // outside its switch; those get the grace limit.
                TimeSpan limit = GetLimitFor(state) ?? GraceWindow;
                // For example, after 90 minutes in SignedInUnlicensed (2 h limit), a switch to
                // Anonymous (1 h) would leave −30 minutes. Resetting instead gives a full hour
                // from now.
                if (_lastLimit is { } lastLimit && limit < lastLimit)
                {
                    _timelineStart = now;
                    _limitWarned = false;
                }
                _lastLimit = limit;

                // For example, with an Anonymous window that began 56 minutes ago: start + 60 min
                // − now = 4 min.
                TimeSpan remaining = _timelineStart + limit - now;
                // This re-arms the warning whenever the window is back above the lead, such as
                // after a restart.
                if (remaining > WarningLead)
                    _limitWarned = false;

                // Once the window is exhausted, Remaining stays at zero while the stop runs or is
                // retried.
                if (remaining <= TimeSpan.Zero)
                {
                    Remaining = TimeSpan.Zero;
                    await RetryStopAsync(now).ConfigureAwait(false);
                }
                else
                {
                    Remaining = remaining;
                    // The 4-minute example falls inside the 5-minute lead, so the warning is shown
                    // once and the flag suppresses repeats.
                    if (remaining <= WarningLead && !_limitWarned)
                    {
                        _limitWarned = true;
                        NotifyApproachingLimit(remaining);
                    }
                }
            }
        }

        // While counting, Remaining changes every tick, so Changed fires about once a second.
        if (Remaining != beforeRemaining || _runtimeStopped != beforeRuntimeStopped)
            Notify();
    }

    private async Task RetryStopAsync(DateTimeOffset now)
    {
        if (_stopFailure is not null)
            return;
        // A failed stop sets `_retryAt`; ticks before it skip the attempt.
        if (_retryAt is { } retryAt && now < retryAt)
            return;

        try
        {
            await StopRuntimeAsync().ConfigureAwait(false);
            _retryInterval = TimeSpan.Zero;
            _retryAt = null;
        }
        catch (RuntimeStopException ex)
        {
            Stopping(ex.Failure);
        }
        catch (Exception ex)
        {
            // Successive failures wait 5 s, 10 s, 20 s, 40 s, 80 s, 160 s, then 300 s, because 320
            // s is capped at the 5-minute ceiling.
            _retryInterval = _retryInterval <= TimeSpan.Zero
                ? FailureRetryFloor
                : TimeSpan.FromTicks(Math.Min(_retryInterval.Ticks * 2, FailureRetryCeiling.Ticks));
            _retryAt = now + _retryInterval;
            // The cause string lets the tracker tell repeats of the same failure apart from new
            // ones.
            LogFailure(_failureTracker.Observe(RuntimeStopOperation, $"{ex.GetType().Name}: {ex.Message}"), _retryInterval);
        }
    }

    internal async Task StopRuntimeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A stop that already completed is not repeated.
            if (_runtimeStopped)
                return;

            if (!_tickBypassedLicenseGate)
            {
                _tickBypassedLicenseGate = true;
                AppLog.For(LogSource.Licensing).Information("Runtime limiter: unlicensed window elapsed, stopping the runtime.");
            }

            // This is set before the await, so a throwing attempt leaves the limiter in the
            // stopping state that UpdateRemainingAsync retries.
            _runtimeStopping = true;

            // Nothing is announced as stopped until the runtime has actually stopped.
            await _runtime.RenewAsync().ConfigureAwait(false);
            // Reached only after `_runtime.RenewAsync` returned without throwing.
            _runtimeStopped = true;
            Remaining = null;

            // Non-null only if earlier attempts failed, letting the log state how many and over
            // how long.
            RepeatedFailureNotice? recovered = _failureTracker.Recover(RuntimeStopOperation);
            if (recovered is not null)
                AppLog.For(LogSource.Licensing).Information(
                    "Runtime limiter: the runtime stopped after {Total} failed attempts over {Duration}.",
                    recovered.TotalFailures, recovered.Duration);

            var notification = new Notification
            {
                Severity = NotificationSeverity.Warning,
                Title = _text["Free_RuntimeStoppedTitle"],
                Message = RuntimeStoppedMessage,
            };
            // The id is kept so that starting again removes this notice.
            _restartNotification = notification.Id;
            _notifications.Show(notification);

            _systemNotifications.Request(_text["Free_RuntimeStoppedTitle"], RuntimeStoppedMessage);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void NotifyApproachingLimit(TimeSpan remaining)
    {
        // Whole minutes, never fewer than one.
        int minutes = Math.Max(1, (int)Math.Round(remaining.TotalMinutes));
        // For example, 4 min 31 s rounds to 5 and uses the plural text, while 20 s rounds to 0, is
        // raised to 1, and uses the single-minute text.
        string message = minutes == 1
            ? _text["Free_StopsInOneMinute"]
            : _text["Free_StopsInMinutes", minutes];

        string title = _text["Free_LimitTitle"];
        _notifications.Show(new Notification
        {
            Severity = NotificationSeverity.Warning,
            Title = title,
            Message = message,
            AutoDismiss = TimeSpan.FromSeconds(12),
        });

        _systemNotifications.Request(title, message);
    }

    private string RuntimeStoppedMessage => _text["Free_RuntimeStopped"];

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        // Only cancels the loop and releases the timer, token source and semaphore. StopAsync is
        // the path that awaits the loop.
        _cts?.Cancel();
        _timer?.Dispose();
        _cts?.Dispose();
        _gate.Dispose();
    }
}
