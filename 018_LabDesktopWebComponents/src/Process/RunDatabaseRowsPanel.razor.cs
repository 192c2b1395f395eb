using System.Collections.Generic;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The database artifacts of one run: the SQL rows its action commands emitted, and
/// whether each reached its table.
///
/// <para>Separate from the monitored signals it extends. The two are emitted and
/// persisted by different phase rows, resent separately, and ledgered under different
/// identities — folding one list under the other's identity was the defect this panel
/// exists to remove.</para>
/// </summary>
public partial class RunDatabaseRowsPanel : ComponentBase, IDisposable
{
    [Inject] private IProcessService Processes { get; set; } = null!;
    [Inject] private Domain.Features.Configuration.Abstractions.IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private Domain.Features.Settings.Abstractions.ILocalizationService Localization { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private Lab.Desktop.Application.Shell.IActionFeed Feed { get; set; } = null!;

    [Parameter, EditorRequired] public DaqSession Session { get; set; } = null!;

    private readonly List<RunDatabaseRow> _rows = [];
    private Guid _loadedSessionId;
    private DaqSessionState _loadedSessionState;
    private DateTimeOffset? _loadedSessionFinishedAt;
    private long _readsAsked;
    private long _readShown;
    private Guid? _busyRowId;
    private bool _loading;
    private string? _loadError;
    /// <summary>
    /// Both permissions are required. Either one alone hides the resend controls.
    /// </summary>
    private bool MayResend => Gate.Can(LocalPermission.ProcessRun) && Gate.Can(LocalPermission.ProcessRun);
    /// <summary>
    /// A read-only station takes precedence over a resend in progress. When the boundary gives no
    /// reason of its own, fall back to the runtime-stopped text.
    /// </summary>
    private string? ResendBlockReason => StationMutations.IsReadOnly
        ? StationMutations.MutationBlockReason ?? StationLockRefusalText.RuntimeStopped(Vocabulary)
        : _busyRowId is null ? null : L["RunDatabase_StillSending"].Value;

    private string? Refused(Exception exception) =>
        ProcedureRefusalText.Of(exception, LayerText, Vocabulary) ?? exception.Message;

    protected override void OnInitialized()
    {
        Gate.Changed += OnGateChanged;
        StationMutations.Changed += OnGateChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reload from scratch only on a change of run or of that run's state or finish time. A
        // parameter set with the same run and state only refreshes while the run is active.
        var switchedRun = Session.Id != _loadedSessionId;
        // A first render counts as a switch, because the default Guid differs from any real
        // session id. Then runFinished stays false.
        var runFinished = !switchedRun
                          && (Session.State != _loadedSessionState
                              || Session.FinishedAt != _loadedSessionFinishedAt);
        _loadedSessionId = Session.Id;
        _loadedSessionState = Session.State;
        _loadedSessionFinishedAt = Session.FinishedAt;
        if (switchedRun || runFinished)
        {
            _rows.Clear();
            _loadError = null;
            _loading = true;
            try { await ReloadAsync(Session); }
            finally { _loading = false; }

            // The same two-read discipline as RunMonitorView: an active run is still
            // writing rows, and a refused read after Stop would otherwise say "no
            // database rows" while the next tab still located the DAQ run.
            await AwaitRowsInFlightAsync(Session);
            return;
        }

        if (Session.IsActive)
        {
            // Emission happens while running; pick up a row that completed after the
            // first read without waiting for the run to finish.
            await ReloadAsync(Session);
        }
    }

    private async Task AwaitRowsInFlightAsync(DaqSession session)
    {
        // Any failure of the wait is ignored so the second read still happens. Cancellation alone
        // propagates.
        try { await Processes.WaitForDatabaseRowsAsync(session.Id); }
        catch (Exception waitFailure) when (waitFailure is not OperationCanceledException) { }
        // The wait can be long, so recheck the run before overwriting the list.
        if (_loadedSessionId != session.Id) return;
        await ReloadAsync(session);
        // This finishes outside the lifecycle call's own render pass, so it has to ask for a
        // render itself.
        StateHasChanged();
    }

    private async Task ReloadAsync(DaqSession session)
    {
        // Each read takes a sequence number. A read that returns after a later one has been shown
        // is dropped, so an older, slower response never overwrites newer rows.
        var read = ++_readsAsked;
        try
        {
            var rows = await Processes.GetDatabaseRowsAsync(session);
            // Also drop the result when the panel has moved to another run while the read was in
            // flight. Otherwise that run's rows would appear under this one.
            if (_loadedSessionId != session.Id || read < _readShown) return;
            _readShown = read;
            _rows.Clear();
            _rows.AddRange(rows);
            _loadError = null;
        }
        catch (Exception failure)
        {
            // A failure that belongs to a run no longer shown is ignored, so it cannot put an
            // error banner over the current run.
            if (_loadedSessionId == session.Id)
                _loadError = L["RunDatabase_EvidenceFailed", Refused(failure) ?? failure.Message].Value;
        }
    }

    /// <summary>
    /// Resends one row through the station's single gated writer.
    ///
    /// <para>Name the scope on the button: this replays that action's SQL only —
    /// not the run's monitored signals, and not any other action that may have
    /// written another table.</para>
    /// </summary>
    private async Task ResendAsync(RunDatabaseRow row)
    {
        // The button is already disabled for these cases, but the check is repeated here because
        // the rendered state can lag behind a gate change.
        if (!MayResend || ResendBlockReason is not null) return;
        // Capture the run now. Session may point at another run by the time the resend returns,
        // and the reload below must not fetch the wrong run's rows.
        var session = Session;
        // Setting this makes ResendBlockReason non-null, which disables every row's resend button
        // until this one settles, not just this row's.
        _busyRowId = row.Id;
        try
        {
            var attempt = await Processes.ResendDatabaseRowAsync(session, row.Id);
            Feed.Report(attempt.Status == DatabaseRowAttemptStatus.Written
                ? L["RunDatabase_Written", row.TableName].Value
                : L["RunDatabase_NotWritten", attempt.Error ?? string.Empty].Value,
                isError: attempt.Status != DatabaseRowAttemptStatus.Written);
        }
        catch (Exception ex)
        {
            Feed.Report(L["RunDatabase_ResendFailed", Refused(ex) ?? ex.Message].Value, isError: true);
        }
        finally { _busyRowId = null; }
        // Reload so the new attempt shows up in the row's attempt list.
        if (_loadedSessionId == session.Id) await ReloadAsync(session);
    }

    /// <summary>
    /// Why this row emitted — resolved through the same localized labels action
    /// diagnostics speak, so "after the run finished" here and there agree word for
    /// word. The stored token stays stable; only its rendering localizes.
    /// </summary>
    private string TriggerText(RunDatabaseRow row) =>
        Lab.Desktop.Application.Services.Process.ActionCommandDiagnostics.TriggerLabel(row.Trigger, LayerText);

    private string CreatedText(RunDatabaseRow row) => Localization.FormatDateTime(row.CreatedAt);
    private string AttemptWindowText(RunDatabaseRowAttempt attempt) => attempt.CompletedAt is { } completedAt
        ? L["RunReport_AttemptWindow", Localization.FormatDateTime(attempt.StartedAt), Localization.FormatDateTime(completedAt)].Value
        : L["RunReport_AttemptWindowOpen", Localization.FormatDateTime(attempt.StartedAt)].Value;

    /// <summary>
    /// A null status means the row has no attempt yet, which is shown as never sent.
    /// </summary>
    private string StatusText(DatabaseRowAttemptStatus? status) => status switch
    {
        DatabaseRowAttemptStatus.Written => L["RunDatabase_StatusWritten"].Value,
        DatabaseRowAttemptStatus.Refused => L["RunDatabase_StatusRefused"].Value,
        DatabaseRowAttemptStatus.Sending => L["RunDatabase_StatusUncertain"].Value,
        _ => L["RunDatabase_StatusNeverSent"].Value
    };

    private static string StatusClass(DatabaseRowAttemptStatus? status) => status switch
    {
        DatabaseRowAttemptStatus.Written => "sent",
        DatabaseRowAttemptStatus.Refused => "failed",
        DatabaseRowAttemptStatus.Sending => "uncertain",
        _ => "neutral"
    };

    /// <summary>The carried value, dialect-free once decoded from its typed slot.</summary>
    private string ValueText(RunDatabaseRowValue value) => value.ToValue() switch
    {
        DateTime moment => Localization.FormatDateTime(new DateTimeOffset(moment, TimeZoneInfo.Local.GetUtcOffset(moment))),
        double number => Localization.FormatNumber(number),
        string text => text,
        null => L["RunDatabase_ValueNull"].Value,
        var other => Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
    };

    private string ResendEffect(RunDatabaseRow row) =>
        L["RunDatabase_ResendEffect", row.TableName, row.DeviceName].Value;

    /// <summary>
    /// Gate and mutation events can arrive off the renderer's context, so StateHasChanged is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnGateChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detach from both services so they do not keep a disposed panel alive or try to render it.
    /// </summary>
    public void Dispose()
    {
        Gate.Changed -= OnGateChanged;
        StationMutations.Changed -= OnGateChanged;
    }
}
