/*
 * Holds at most one crash left by an earlier run and resolves it by the operator's answer. Publish
 * stores the crash and raises Changed. SubmitAsync sends it as a crash feedback report and
 * DismissAsync drops it; both can first turn on automatic sending in the startup settings. Both
 * then call Withdraw, which clears the reporter's kept copy, empties Pending and raises Changed
 * again. AutoSendAsync sends a crash that never becomes Pending, and a rejected report throws,
 * which skips every clearing step.
 */
using System.Reflection;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Features.Feedback;
using Lab.Desktop.Domain.Features.Feedback.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// The crash a previous run left, held until the operator answers (CrashConsent.md): sent as a crash report
/// through the feedback service, or dismissed; either way the kept report is cleared. A standing "always send" is
/// recorded in the startup settings, after which later crashes go through <see cref="AutoSendAsync"/>.
/// </summary>
internal sealed class CrashConsentService : ICrashConsentService
{
    private readonly IErrorReporter _reporter;
    private readonly IFeedbackService _feedback;
    private readonly IStartupSettingsService _startupSettings;

    public CrashConsentService(IErrorReporter reporter, IFeedbackService feedback, IStartupSettingsService startupSettings)
    {
        _reporter = reporter;
        _feedback = feedback;
        _startupSettings = startupSettings;
    }

    public PendingCrash Pending { get; private set; } = null!;

    public event EventHandler? Changed;

    public void Publish(PendingCrash crash)
    {
        Pending = crash;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task AutoSendAsync(PendingCrash crash, CancellationToken cancellationToken = default)
    {
        // If the feedback service refuses the report, SendAsync throws here, ClearPending is not
        // reached and the reporter keeps the crash.
        await SendAsync(crash, cancellationToken);
        _reporter.ClearPending();
    }

    public async Task SubmitAsync(bool alwaysSend, CancellationToken cancellationToken = default)
    {
        if (alwaysSend)
        {
            await _startupSettings.UpdateAsync(autoSendCrashReports: true, cancellationToken: cancellationToken);
        }

        // After Withdraw, Pending is null, so a repeated submit sends nothing and only clears
        // again.
        if (Pending is { } crash)
        {
            await SendAsync(crash, cancellationToken);
        }

        // Reached only when the send succeeded or nothing was pending; a thrown send leaves both
        // Pending and the reporter's copy in place.
        Withdraw();
    }

    public async Task DismissAsync(bool alwaysSend, CancellationToken cancellationToken = default)
    {
        if (alwaysSend)
        {
            await _startupSettings.UpdateAsync(autoSendCrashReports: true, cancellationToken: cancellationToken);
        }

        Withdraw();
    }

    private async Task SendAsync(PendingCrash crash, CancellationToken cancellationToken)
    {
        // The summary reads as the exception type, a colon and the message. The time is marked UTC
        // before wrapping, so the DateTimeOffset gets a zero offset instead of the machine's local
        // one. AppVersion is null when there is no entry assembly or it has no version.
        FeedbackSendOutcome outcome = await _feedback.SubmitAsync(new FeedbackReport
        {
            Kind = FeedbackKind.Crash,
            Summary = $"{crash.ExceptionType}: {crash.Message}",
            Detail = crash.BuildDetail(),
            AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
            Source = crash.Context,
            OccurredAt = new DateTimeOffset(DateTime.SpecifyKind(crash.OccurredAtUtc, DateTimeKind.Utc))
        }, cancellationToken);
        if (!outcome.Accepted)
        {
            throw new InvalidOperationException(outcome.Error ?? "The crash report was not accepted.");
        }
    }

    private void Withdraw()
    {
        _reporter.ClearPending();
        Pending = null!;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
