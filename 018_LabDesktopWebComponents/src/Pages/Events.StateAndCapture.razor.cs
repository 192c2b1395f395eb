/*
 * Drives the Events page's live diagnostic console and its event-history export text. Log entries
 * enter from the diagnostic log service, either as a full rebuild from its buffer or one appended
 * entry at a time. They are held in a capped row list, then filtered by area, component, search
 * text and severity into the shown list, while the severity badge counts ignore the severity
 * toggles. Capture state, permission checks and a one-second countdown timer feed the toolbar.
 * JavaScript interop attaches scroll tracking after the first render and reports back through
 * SetFollowTail, which together with _unseenCount decides whether new entries scroll into view or
 * are announced.
 */
using System.Collections.Concurrent;
using System.Text;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Components.Diagnostics.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Logs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Timer = System.Timers.Timer;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Events : ComponentBase, IAsyncDisposable
{
    [Inject] private IDiagnosticLogService DiagnosticLogs { get; set; } = default!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    [Inject] private WebCommandGate Gate { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IActionFeed Feed { get; set; } = default!;
    [Inject] private ILocalizationService Localization { get; set; } = default!;
    [Inject] private WebHostOptions Host { get; set; } = default!;
    [Inject] private IStringLocalizer<EventsStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;
    [Inject] private IStringLocalizer<ProcessStrings> OccurrenceText { get; set; } = default!;

    /// <summary>
    /// Builds one pipe-separated export line, for example "time | kind | level | name | summary",
    /// then the message only when it is not blank, then identifiers and details specific to alarm,
    /// occurrence or stop-interlock entries; any other entry type stops after the common fields.
    /// </summary>
    internal static string HistoryEntryText(IEventJournalEntry entry, ILocalizationService localization, IStringLocalizer vocabulary)
    {
        var text = new StringBuilder()
            .Append(ExportTimestamp(entry.At, localization))
            .Append(" | ").Append(entry.Kind)
            .Append(" | ").Append(HistoryLevel(entry))
            .Append(" | ").Append(entry.Name)
            .Append(" | ").Append(HistorySummary(entry, vocabulary));
        if (!string.IsNullOrWhiteSpace(entry.Message)) text.Append(" | ").Append(entry.Message);

        switch (entry)
        {
            case AlarmEvent alarm:
                text.Append(" | EventId=").Append(alarm.Id)
                    .Append(" | AlarmId=").Append(alarm.AlarmId);
                break;
            case OccurrenceEvent occurrence:
                text.Append(" | EventId=").Append(occurrence.Id)
                    .Append(" | OccurrenceId=").Append(occurrence.OccurrenceId)
                    .Append(" | ObservationId=").Append(occurrence.ObservationId)
                    .Append(" | ObservationSequence=").Append(occurrence.ObservationSequence)
                    .Append(" | ObservationStartedAt=").Append(ExportTimestamp(occurrence.ObservationStartedAt, localization))
                    .Append(" | ObservationReason=").Append(occurrence.ObservationReason)
                    .Append(" | Condition=").Append(occurrence.Condition)
                    .Append(" | OnDelayMs=").Append(occurrence.OnDelayMs)
                    .Append(" | OffDelayMs=").Append(occurrence.OffDelayMs)
                    .Append(" | ReferencedChannelIds=").Append(ReferencedChannelIdsText(occurrence));
                break;
            case StopInterlockEvent interlock:
                text.Append(" | EventId=").Append(interlock.Id)
                    .Append(" | ModelId=").Append(interlock.ModelId)
                    .Append(" | UnitId=").Append(interlock.UnitId)
                    .Append(" | SourceKey=").Append(interlock.SourceKey)
                    .Append(" | SourceName=").Append(interlock.SourceName)
                    .Append(" | TripWhenTrue=").Append(interlock.TripWhenTrue)
                    .Append(" | QualityGood=").Append(interlock.QualityGood)
                    .Append(" | ObservedValue=").Append(interlock.ObservedValue?.ToString() ?? string.Empty)
                    .Append(" | Author=").Append(interlock.Author ?? string.Empty);
                break;
        }

        return text.ToString();
    }

    /// <summary>
    /// Channel ids are joined with semicolons so that the list cannot be confused with the pipe
    /// separators of the surrounding line.
    /// </summary>
    private static string ReferencedChannelIdsText(OccurrenceEvent occurrence)
        => string.Join(";", occurrence.ReferencedChannelIds);

    /// <summary>
    /// Invariant English wording of the three-state observed value, with null read as
    /// "Unavailable"; ObservedValueText below is the localized counterpart for display.
    /// </summary>
    private static string ObservedValue(StopInterlockEvent interlock) => interlock.ObservedValue switch
    {
        true => "True",
        false => "False",
        null => "Unavailable"
    };

    private string ObservedValueText(StopInterlockEvent interlock) => (interlock.ObservedValue switch
    {
        true => L["Value_True"],
        false => L["Value_False"],
        null => L["Quality_Unavailable"]
    }).Value;

    private string TripPolarityText(StopInterlockEvent interlock) => interlock.TripWhenTrue
        ? L["TripPolarity_WhenTrue"]
        : L["TripPolarity_WhenFalse"];

    /// <summary>
    /// Maps an entry to a tone keyword: alarms defer to their priority, warning and critical
    /// occurrences map to caution and critical, a tripped interlock is critical, a source-safe
    /// interlock is caution, and everything else is neutral.
    /// </summary>
    private static string HistoryTone(IEventJournalEntry entry) => entry switch
    {
        AlarmEvent alarm => AlarmSeverity.Tone(alarm.Priority),
        OccurrenceEvent { Severity: OccurrenceSeverity.Warning } => "caution",
        OccurrenceEvent { Severity: OccurrenceSeverity.Critical } => "critical",
        StopInterlockEvent { EventKind: StopInterlockEventKind.Tripped } => "critical",
        StopInterlockEvent { EventKind: StopInterlockEventKind.SourceSafe } => "caution",
        _ => "neutral"
    };

    /// <summary>
    /// Translates the tone keyword into a dot state; any keyword not listed, including "neutral",
    /// falls through to Neutral.
    /// </summary>
    private static StateDot.DotState HistoryDot(IEventJournalEntry entry) => HistoryTone(entry) switch
    {
        "critical" => StateDot.DotState.Critical,
        "caution" => StateDot.DotState.Caution,
        "attention" => StateDot.DotState.Attention,
        _ => StateDot.DotState.Neutral
    };

    /// <summary>
    /// The console is offered on every host except the visitor showcase, and that choice also gates
    /// the JavaScript wiring in OnAfterRenderAsync.
    /// </summary>
    internal static bool ConsoleOffered(WebHostOptions host) => !host.IsVisitorShowcase;

    private bool OffersConsole => ConsoleOffered(Host);

    private string PageSubtitle => OffersConsole ? L["Page_DescriptionWithConsole"] : L["Page_Description"];

    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>
    /// Lowercase "true"/"false" strings, the form an aria-pressed style attribute value takes.
    /// </summary>
    internal static string PressedState(bool on) => on ? "true" : "false";

    /// <summary>
    /// These counts cover rows that pass the area, component and search filters only, not the
    /// severity toggles, so a hidden level still shows how many entries it would reveal.
    /// </summary>
    private int InfoCount { get; set; }
    private int WarningCount { get; set; }
    private int ErrorCount { get; set; }

    private int ShownCount => _filtered.Count;
    private int BufferCount => _bufferCount;
    private string StatusText => L["Status_Shown", ShownCount, BufferCount];

    private bool StationReadOnly => StationMutations.IsReadOnly;
    private string ExportDeniedMessage => L["Export_Denied"];
    private bool CanExportEvents => Gate.Can(LocalPermission.EventsView);

    /// <summary>
    /// Returns true when the export must not proceed, after posting the denial to the action feed;
    /// callers stop on true.
    /// </summary>
    private bool ExportRefused()
    {
        if (CanExportEvents) return false;
        Feed.Report(ExportDeniedMessage, true);
        return true;
    }
    private string CaptureDeniedMessage => L["Capture_Denied"];
    private bool CanToggleCapture => Gate.Can(LocalPermission.EventsView);

    private string ClearViewDeniedMessage => L["ClearView_Denied"];
    private bool CanClearView => Gate.Can(LocalPermission.EventsView);

    /// <summary>
    /// Permission is checked first, so a user without the permission sees the permission message
    /// rather than a write-mode refusal.
    /// </summary>
    private bool ClearViewRefused()
    {
        if (!CanClearView)
        {
            Feed.Report(ClearViewDeniedMessage, true);
            return true;
        }
        return ConnectionDispatch.RefusesWrite(StationMutations, Feed);
    }

    /// <summary>
    /// Same order as ClearViewRefused, but the second check concerns the device rather than station
    /// write access.
    /// </summary>
    private bool CaptureRefused()
    {
        if (!CanToggleCapture)
        {
            Feed.Report(CaptureDeniedMessage, true);
            return true;
        }
        return ConnectionDispatch.RefusesOnDevice(Gate, Feed);
    }

    /// <summary>
    /// True when any filter narrows the view: non-empty search, a specific area or component, or
    /// any severity switched off.
    /// </summary>
    private bool IsFiltered =>
        _searchText.Length > 0
        || _selectedArea != AllAreas
        || _selectedComponent != AllComponents
        || !_showInfo || !_showWarning || !_showError;

    private string ClearViewTitle =>
        StationReadOnly ? Gate.DeviceRefusal ?? L["Tool_ClearViewPaused"] : L["Tool_ClearView"];

    private string ConsoleExportTitle => ShownCount == 0
        ? L["Console_ExportNothingShown"]
        : L["Console_ExportTitle"];
    private string HistoryExportTitle(HistoryViewState history) => history.Rows.Count == 0
        ? L["History_ExportNothingListed"]
        : L["History_ExportTitle"];

    /// <summary>
    /// The disposed flag is set before anything is cancelled so that work already under way can
    /// notice it. Each token source is cancelled before being disposed; the refresh source is not
    /// null-checked, so it must exist by this point.
    /// </summary>
    private void DisposeHistory()
    {
        _historyDisposed = true;
        EventJournal.Changed -= OnEventJournalChanged;
        _historyLoadCts?.Cancel();
        _historyLoadCts?.Dispose();
        _historySearchCts?.Cancel();
        _historySearchCts?.Dispose();
        _historyRefreshCts.Cancel();
        _historyRefreshCts.Dispose();
    }

    // The dropdown's sentinel value must not be what an operator sees.
    private string AreaFilterLabel(string value) => value == AllAreas ? L["Filter_AllAreas"] : value;
    private string ComponentFilterLabel(string value) => value == AllComponents ? L["Filter_AllComponents"] : value;

    /// <summary>
    /// Unseen entries are only announced while the operator has scrolled away; when following the
    /// tail they are already in view.
    /// </summary>
    private bool HasUnseen => _unseenCount > 0 && !_followTail;
    private string UnseenText => _unseenCount == 1
        ? L["Console_NewEntry", _unseenCount]
        : L["Console_NewEntries", _unseenCount];

    private bool CaptureActive => DiagnosticLogs.Capture.IsActive;
    private string CaptureButtonTitle => Gate.DeviceRefusal ?? CaptureToggleTitle;
    private string CaptureToggleTitle => CaptureActive
        ? L["Capture_StopTitleStarted", CaptureStartedText]
        : L["Capture_StartTitle"];
    private string CaptureStartedText => (DiagnosticLogs.Capture.StartedAtUtc is { } startedAt
        ? L["Capture_StartedAt", DateTimeReadout.Time(startedAt, Localization)]
        : L["Capture_Noun"]).Value;

    /// <summary>
    /// Subscribes to every change source first, then builds history and the console rows, so no
    /// change raised after this point is missed. Capture state is synced last so the countdown
    /// reflects the current session.
    /// </summary>
    protected override void OnInitialized()
    {
        DiagnosticLogs.Changed += OnDiagnosticLogsChanged;
        DiagnosticLogs.CaptureChanged += OnCaptureChanged;
        StationMutations.Changed += OnStationMutationBoundaryChanged;
        Gate.Changed += OnGateChanged;
        InitializeHistory();
        RebuildFromBuffer();
        RefreshCaptureClock();
    }

    /// <summary>
    /// Service events may arrive on other threads, so each handler marshals back to the renderer
    /// through InvokeAsync.
    /// </summary>
    private void OnStationMutationBoundaryChanged(object? sender, EventArgs e)
        => InvokeAsync(StateHasChanged);

    private void OnGateChanged(object? sender, EventArgs e)
        => InvokeAsync(StateHasChanged);

    private void OnCaptureChanged(object? sender, EventArgs e)
        => InvokeAsync(() =>
        {
            RefreshCaptureClock();
            StateHasChanged();
        });

    /// <summary>
    /// With an active capture that has an end time, the countdown is refreshed immediately and a
    /// repeating one-second timer is created once and reused. Otherwise the timer stops and the
    /// readout resets to "15:00".
    /// </summary>
    private void RefreshCaptureClock()
    {
        if (DiagnosticLogs.Capture is { IsActive: true, EndsAtUtc: { } endsAt })
        {
            UpdateCaptureCountdown(endsAt);
            _captureTimer ??= new Timer(1000)
            {
                AutoReset = true
            };
            // Removing the handler before adding it keeps a single subscription when this method
            // runs again for a later capture change.
            _captureTimer.Elapsed -= OnCaptureTimerElapsed;
            _captureTimer.Elapsed += OnCaptureTimerElapsed;
            _captureTimer.Start();
            return;
        }

        _captureTimer?.Stop();
        _captureCountdown = "15:00";
    }

    private void OnCaptureTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        => InvokeAsync(() =>
        {
            // Ticks after the capture loses its end time change nothing and trigger no render.
            if (DiagnosticLogs.Capture.EndsAtUtc is { } endsAt)
            {
                UpdateCaptureCountdown(endsAt);
                StateHasChanged();
            }
        });

    /// <summary>
    /// Rounds up so the readout never shows zero while time remains: 125.3 seconds left becomes
    /// 126, shown as "02:06". A past end time clamps to 0, shows "00:00" and stops the timer.
    /// </summary>
    private void UpdateCaptureCountdown(DateTimeOffset endsAt)
    {
        var remaining = Math.Max(
            0,
            (int)Math.Ceiling((endsAt - DateTimeOffset.UtcNow).TotalSeconds));
        _captureCountdown = $"{remaining / 60:00}:{remaining % 60:00}";
        if (remaining == 0) _captureTimer?.Stop();
    }

    /// <summary>
    /// Interop only works once the element exists, so scroll tracking is attached on the first
    /// render, and only when the console is offered. History loading waits until then as well.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            if (OffersConsole)
            {
                _selfRef = DotNetObjectReference.Create(this);
                await _interop.WiringAsync("fentatiaEvents.attach",
                    "the console stops noticing the operator's scroll, so follow-tail never lets go",
                    () => JS.InvokeVoidAsync("fentatiaEvents.attach", _listEl, _selfRef).AsTask());
                if (_followTail) await ScrollToTailAsync();
            }
            await LoadOpeningHistoryAsync();
        }
        else if (_consoleNeedsTail)
        {
            // The flag is cleared before awaiting so that a render started during the scroll does
            // not scroll a second time.
            _consoleNeedsTail = false;
            await ScrollToTailAsync();
        }
    }

    private Task ScrollToTailAsync()
        => _interop.WiringAsync("fentatiaEvents.scrollToTail",
            "the console stays where it is instead of travelling to the newest entry",
            () => JS.InvokeVoidAsync("fentatiaEvents.scrollToTail", _listEl).AsTask());

    /// <summary>
    /// Rebuilds all console state from the service buffer: rows, the held-entry set, the
    /// last-updated time, the buffer count, component choices, severity counts, and the shown list,
    /// in that order, because the counts and the view read the refreshed rows.
    /// </summary>
    private void RebuildFromBuffer()
    {
        _rows = DiagnosticLogs.Entries.Select(l => new LogRow(l, Localization)).ToList();
        _held.Clear();
        foreach (var r in _rows) _held.Add(r.Entry);
        _lastUpdated = _rows.Count > 0 ? DateTimeReadout.Time(_rows[^1].Entry.TimestampUtc, Localization) : null;
        _bufferCount = _rows.Count;
        RefreshComponentFilters();
        RecomputeCounts();
        RefreshView();
    }

    private bool AppendEntry(Log entry)
    {
        // An entry already held is ignored, so the same log delivered twice adds nothing and is
        // not counted as unseen.
        if (!_held.Add(entry)) return false;
        var row = new LogRow(entry, Localization);
        _rows.Add(row);
        CountRow(row, +1);
        // Returns whether the new row is actually shown, which is what decides if the unseen
        // counter grows.
        var accepted = MatchesAllFilters(row);
        if (accepted) _filtered.Add(row);
        TrimToBufferCapacity();
        _bufferCount = _rows.Count;
        return accepted;
    }

    /// <summary>
    /// Drops the oldest rows beyond HistoryPageSize. Because _filtered keeps the same order as
    /// _rows, discarded rows that were shown form a prefix of _filtered. For example, with capacity
    /// 200 and 205 rows, 5 are discarded, and if 3 of them were shown, the first 3 shown rows are
    /// removed too.
    /// </summary>
    private void TrimToBufferCapacity()
    {
        var discard = _rows.Count - HistoryPageSize;
        if (discard <= 0) return;

        var removedFiltered = 0;
        for (var i = 0; i < discard; i++)
        {
            var row = _rows[i];
            _held.Remove(row.Entry);
            CountRow(row, -1);
            if (removedFiltered < _filtered.Count && ReferenceEquals(_filtered[removedFiltered], row)) removedFiltered++;
            // The selection is cleared when its entry is trimmed, so details are never shown for a
            // row that is no longer held.
            if (_selectedRow is not null && ReferenceEquals(_selectedRow.Entry, row.Entry)) _selectedRow = null;
        }

        _rows.RemoveRange(0, discard);
        if (removedFiltered > 0) _filtered.RemoveRange(0, removedFiltered);
    }

    /// <summary>
    /// Adjusts the badge counts incrementally with delta +1 or -1, applying the same rule as
    /// RecomputeCounts, so that appending and trimming stay consistent with a full recount.
    /// </summary>
    private void CountRow(LogRow row, int delta)
    {
        if (!MatchesAreaComponentSearch(row)) return;

        switch (row.Severity)
        {
            case LogSeverity.Information: InfoCount += delta; break;
            case LogSeverity.Warning: WarningCount += delta; break;
            case LogSeverity.Error: ErrorCount += delta; break;
        }
    }

    /// <summary>
    /// Severities outside the three toggles are always shown.
    /// </summary>
    private bool LevelEnabled(LogSeverity severity) => severity switch
    {
        LogSeverity.Information => _showInfo,
        LogSeverity.Warning => _showWarning,
        LogSeverity.Error => _showError,
        _ => true
    };

    /// <summary>
    /// Area filtering compares the origin's enum name with the selected text; the all-areas
    /// sentinel matches every row.
    /// </summary>
    private bool MatchesArea(LogRow row) => _selectedArea == AllAreas || row.Origin.ToString() == _selectedArea;

    private bool MatchesAreaComponentSearch(LogRow row) =>
        MatchesArea(row)
        && (_selectedComponent == AllComponents || string.Equals(row.Component, _selectedComponent, StringComparison.OrdinalIgnoreCase))
        && row.MatchesSearch(_searchText);

    private bool MatchesAllFilters(LogRow row) => LevelEnabled(row.Severity) && MatchesAreaComponentSearch(row);

    /// <summary>
    /// Full recount over the held rows, used whenever a filter changes, because the incremental
    /// counts were computed under the previous filters.
    /// </summary>
    private void RecomputeCounts()
    {
        var info = 0;
        var warning = 0;
        var error = 0;

        foreach (var row in _rows)
        {
            if (!MatchesAreaComponentSearch(row)) continue;

            switch (row.Severity)
            {
                case LogSeverity.Information:
                    info++;
                    break;
                case LogSeverity.Warning:
                    warning++;
                    break;
                case LogSeverity.Error:
                    error++;
                    break;
            }
        }

        InfoCount = info;
        WarningCount = warning;
        ErrorCount = error;
    }

    private void RefreshView() => _filtered = _rows.Where(MatchesAllFilters).ToList();

    private void SetFilter()
    {
        RecomputeCounts();
        RefreshView();
    }

    private void OnSearchInput(string text)
    {
        _searchText = text;
        SetFilter();
    }

    /// <summary>
    /// Changing the area also rebuilds the component choices, since they list only components seen
    /// within the selected area.
    /// </summary>
    private void OnAreaChanged(string area)
    {
        _selectedArea = area;
        RefreshComponentFilters();
        SetFilter();
    }

    private void OnComponentChanged(string component)
    {
        _selectedComponent = component;
        SetFilter();
    }

    /// <summary>
    /// Builds a case-insensitive, sorted, de-duplicated list of non-blank components in the
    /// selected area, with the all-components sentinel first.
    /// </summary>
    private void RefreshComponentFilters()
    {
        var components = _rows
            .Where(MatchesArea)
            .Select(row => row.Component)
            .Where(component => !string.IsNullOrWhiteSpace(component))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(component => component, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A selected component that is absent from the list is added back, so the dropdown keeps
        // showing the current selection instead of silently dropping it.
        if (_selectedComponent != AllComponents && !components.Contains(_selectedComponent, StringComparer.OrdinalIgnoreCase))
            components = components.Append(_selectedComponent).OrderBy(component => component, StringComparer.OrdinalIgnoreCase).ToArray();

        _componentFilters = [AllComponents, .. components];
    }

    private void ToggleLevel(LogSeverity severity)
    {
        // The discard assignment exists only so the switch expression can flip the matching
        // toggle; an unknown severity changes nothing but still refilters.
        _ = severity switch
        {
            LogSeverity.Information => _showInfo = !_showInfo,
            LogSeverity.Warning => _showWarning = !_showWarning,
            LogSeverity.Error => _showError = !_showError,
            _ => false
        };
        SetFilter();
    }

    private void OnDiagnosticLogsChanged(object? sender, DiagnosticLogChangedEventArgs e)
        => InvokeAsync(async () =>
        {
            // A buffer clear resets the unseen count and the selection and rebuilds from the
            // now-empty buffer right away.
            if (e.Kind == DiagnosticLogChangeKind.Clear)
            {
                _unseenCount = 0;
                _selectedRow = null;
                RebuildFromBuffer();
                StateHasChanged();
                return;
            }

            if (e.Entry is { } appended)
            {
                _lastUpdated = DateTimeReadout.Time(appended.TimestampUtc, Localization);
                if (AppendEntry(appended) && !_followTail) _unseenCount++;
            }

            // Coalesces bursts of entries: the first one schedules a single follow-up, and
            // Task.Yield lets queued appends run first. Later events append their rows and return
            // early, and the one refresh then renders them all together.
            if (_rebuildScheduled) return;
            _rebuildScheduled = true;
            await Task.Yield();
            _rebuildScheduled = false;
            try
            {
                RefreshComponentFilters();
                StateHasChanged();
                if (_followTail) await ScrollToTailAsync();
            }
            catch (ObjectDisposedException)
            {
            }
        });

    // Reported by the console itself as the operator scrolls, so the latest line in view is the definition of following along.
    [JSInvokable]
    public void SetFollowTail(bool atBottom)
    {
        if (atBottom)
        {
            // Already following with nothing unseen means nothing changes, so no render is
            // requested.
            if (_followTail && _unseenCount == 0) return;

            _followTail = true;
            _unseenCount = 0;
            StateHasChanged();
        }
        else if (_followTail)
        {
            _followTail = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Turning following off only flips the flag; turning it on also clears the unseen count and
    /// scrolls to the newest entry.
    /// </summary>
    private async Task ToggleFollowTail()
    {
        _followTail = !_followTail;
        if (_followTail)
        {
            _unseenCount = 0;
            await ScrollToTailAsync();
        }
    }

    /// <summary>
    /// Unlike ToggleFollowTail, this always ends in following mode, whatever the current state.
    /// </summary>
    private async Task JumpToTail()
    {
        _unseenCount = 0;
        _followTail = true;
        await ScrollToTailAsync();
    }

}
