#pragma warning disable CS0114 // Generated Razor counterpart overrides generated ComponentBase lifecycle hooks.

using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Logs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// Monitoring console: live diagnostic logs plus archived alarm, occurrence,
/// and interlock-stop history.
/// </summary>
public partial class Events : ComponentBase, IAsyncDisposable
{
    internal const string ViewQueryKey = "view";
    internal const string AlarmsRoute = "/events?view=alarms";
    private const string AllPriorities = "all-priorities";
    private const string AllSeverities = "all-severities";
    private const string AllTransitions = "all-transitions";
    private static readonly IReadOnlyList<string> AlarmLevelFilters =
        [AllPriorities, AlarmPriority.Critical.ToString(), AlarmPriority.High.ToString(),
         AlarmPriority.Medium.ToString(), AlarmPriority.Low.ToString()];
    private static readonly IReadOnlyList<string> OccurrenceLevelFilters =
        [AllSeverities, OccurrenceSeverity.Critical.ToString(), OccurrenceSeverity.Warning.ToString(),
         OccurrenceSeverity.Info.ToString()];
    private static readonly IReadOnlyList<string> InterlockTransitionFilters =
        [AllTransitions, StopInterlockEventKind.Tripped.ToString(), StopInterlockEventKind.SourceSafe.ToString(),
         StopInterlockEventKind.Rearmed.ToString()];
    private const int HistoryPageSize = 500;
    private string? _addressedView;
    private static readonly string RefreshGlyph;
    private static readonly string ErrorGlyph;
    private static readonly string HistoryGlyph;
    private EventsView _activeView;
    private bool _historyLoading;
    private volatile bool _historyDisposed;
    private int _historyRefreshPending;
    private int _historyLoadVersion;
    private long _historyChangeGeneration;
    private CancellationTokenSource? _historyLoadCts;
    private CancellationTokenSource? _historySearchCts;
    private static readonly (string Source, string Name)[] AlarmSourceWords;
    internal const string AllAreas = "all-areas";
    internal const string AllComponents = "all-components";
    private static readonly IReadOnlyList<string> AreaFilters;
    private static readonly string SearchGlyph;
    private static readonly string WrapGlyph;
    private static readonly string FollowGlyph;
    private static readonly string ClearGlyph;
    private static readonly string OpenWindowGlyph;
    private static readonly string ExportGlyph;
    private static readonly string CopyGlyph;
    private static readonly string CloseGlyph;
    private static readonly string CaptureStartGlyph;
    private static readonly string SupportGlyph;
    private bool _wrapLines;
    private bool _consoleNeedsTail;
    private int _unseenCount;
    private string? _lastUpdated;
    private LogRow? _selectedRow;
    private bool _captureBusy;
    private bool _supportExportBusy;
    private int _bufferCount;
    private DotNetObjectReference<Events>? _selfRef;
    private ElementReference _listEl;
    private ContextMenu _exportMenu = null!;
    private ElementReference _exportButton;
    private ElementReference _historyExportButton;
    private System.Timers.Timer? _captureTimer;
    private bool _rebuildScheduled;
    private const string TimestampColumn = "Timestamp";
    private static readonly (string Header, Func<Log, ILocalizationService, string?> Value)[] ConsoleExportColumns;

    [Inject] private IEventJournalService EventJournal { get; set; } = null!;
    [SupplyParameterFromQuery(Name = ViewQueryKey)] public string? ViewName { get; set; }
    private static string TimestampHeader => $"Timestamp ({DateTimeReadout.ZoneLabel()})";
    private HistoryViewState? ActiveHistory => _activeView switch
    {
        EventsView.Alarms => _alarmHistory,
        EventsView.Occurrences => _occurrenceHistory,
        EventsView.Interlocks => _interlockHistory,
        _ => null,
    };

    private bool HasPendingHistoryChanges(HistoryViewState history) =>
        Interlocked.Read(ref _historyChangeGeneration) != Interlocked.Read(ref history.LoadedGeneration);

    private bool AutoRefreshDue(HistoryViewState history) =>
        history.Page == 0 && HasPendingHistoryChanges(history);

    private string HistoryStatusText
    {
        get
        {
            var history = ActiveHistory;
            if (history is null) return string.Empty;
            // The error text shows only when no page has ever loaded; a refresh failure over
            // loaded rows is reported elsewhere.
            if (history.Error is not null && !history.Loaded)
                return L["History_Unavailable", HistoryLabel(history)];
            if (_historyLoading && !history.Loaded)
                return L["History_LoadingTitle", HistoryItemsLabel(history)];
            return _historyLoading
                ? L["History_StatusRefreshing", history.Rows.Count]
                : L["History_Status", history.Rows.Count, history.Page + 1];
        }
    }

    /// <summary>
    /// The page's glyphs (the same code points the other pages use for the same commands), the
    /// alarm sources the station names in words, the console's areas and its export columns.
    /// </summary>
    static Events()
    {
        RefreshGlyph = G(0xE16F);
        ErrorGlyph = G(0xE86D);
        HistoryGlyph = NodeGlyphs.Histories;
        SearchGlyph = G(0xEFA3);
        WrapGlyph = G(0xE0E1);
        FollowGlyph = G(0xE0D3);
        ClearGlyph = G(0xE667);
        OpenWindowGlyph = G(0xECC8);
        ExportGlyph = G(0xE0DB);
        CopyGlyph = G(0xE5D3);
        CloseGlyph = G(0xE6CB);
        CaptureStartGlyph = G(0xEE5F);
        SupportGlyph = G(0xEED9);
        // The sources the logic runtime itself writes on an alarm transition; any other source
        // (the user or client that acknowledged) is shown as it was recorded.
        AlarmSourceWords = [("Logic", "Source_Logic"), ("Configuration", "Source_Configuration")];
        AreaFilters = [AllAreas, .. Enum.GetNames<LogSource>()];
        ConsoleExportColumns =
        [
            (TimestampColumn, (entry, localization) => DateTimeReadout.Timestamp(entry.TimestampUtc, localization)),
            ("Level", (entry, _) => entry.Severity.ToString()),
            ("Area", (entry, _) => (entry.Origin ?? LogSource.App).ToString()),
            ("Component", (entry, _) => entry.Component),
            ("Message", (entry, _) => entry.Message),
            ("Exception", (entry, _) => entry.Exception),
            ("Logger", (entry, _) => entry.Logger),
            ("Device", (entry, _) => entry.AssetName),
            ("Tag", (entry, _) => entry.TagName),
            ("Operation", (entry, _) => entry.Operation),
            ("Client", (entry, _) => entry.Client),
            ("Session", (entry, _) => entry.Session),
            ("Unit", (entry, _) => entry.Unit),
            ("Procedure", (entry, _) => entry.Procedure),
            ("Run", (entry, _) => entry.RunId),
            ("RemoteDevice", (entry, _) => entry.RemoteDevice),
        ];
    }

    /// <summary>
    /// True when a search, a level other than all, or a date range narrows the active journal tab.
    /// </summary>
    private bool IsHistoryFiltered =>
        ActiveHistory is { } history
        && (history.Search.Length > 0
            || history.Level != history.AllLevels
            || history.From is not null
            || history.To is not null);

    private string HistoryEmptyTitle
    {
        get
        {
            var history = ActiveHistory;
            if (history is null) return string.Empty;
            return IsHistoryFiltered
                ? L["History_EmptyFilteredTitle", HistoryItemsLabel(history)]
                : L["History_EmptyTitle", HistoryItemsLabel(history)];
        }
    }

    private string HistoryEmptyCopy
    {
        get
        {
            var history = ActiveHistory;
            if (history is null) return string.Empty;
            return IsHistoryFiltered
                ? L["History_EmptyFilteredCopy", HistoryLevelNoun(history)].Value
                : history.Kind switch
                {
                    EventJournalKind.Alarm => L["History_EmptyAlarms"].Value,
                    EventJournalKind.Occurrence => L["History_EmptyOccurrences"].Value,
                    _ => L["History_EmptyInterlocks"].Value,
                };
        }
    }

    private string HistoryLabel(HistoryViewState history) => history.Kind switch
    {
        EventJournalKind.Alarm => L["History_AlarmsLabel"],
        EventJournalKind.Occurrence => L["History_OccurrencesLabel"],
        _ => L["History_InterlocksLabel"],
    };

    private string HistoryItemsLabel(HistoryViewState history) => history.Kind switch
    {
        EventJournalKind.Alarm => L["History_AlarmsItems"],
        EventJournalKind.Occurrence => L["History_OccurrencesItems"],
        _ => L["History_InterlocksItems"],
    };

    private string HistorySearchPlaceholder(HistoryViewState history) => history.Kind switch
    {
        EventJournalKind.Alarm => L["History_AlarmsSearchPlaceholder"],
        EventJournalKind.Occurrence => L["History_OccurrencesSearchPlaceholder"],
        _ => L["History_InterlocksSearchPlaceholder"],
    };

    private string HistoryLevelNoun(HistoryViewState history) => history.Kind switch
    {
        EventJournalKind.Alarm => L["History_LevelNounPriority"],
        EventJournalKind.Occurrence => L["History_LevelNounSeverity"],
        _ => L["History_LevelNounTransition"],
    };

    private string HistoryLevelLabel(HistoryViewState history) => history.Kind switch
    {
        EventJournalKind.Alarm => L["History_LevelLabelPriority"],
        EventJournalKind.Occurrence => L["History_LevelLabelSeverity"],
        _ => L["History_LevelLabelTransition"],
    };

    private string HistoryLevelFilterLabel(string value) => value switch
    {
        AllPriorities => L["Filter_AllPriorities"],
        AllSeverities => L["Filter_AllSeverities"],
        AllTransitions => L["Filter_AllTransitions"],
        nameof(AlarmPriority.Critical) => L["Level_Critical"],
        nameof(AlarmPriority.High) => L["Level_High"],
        nameof(AlarmPriority.Medium) => L["Level_Medium"],
        nameof(AlarmPriority.Low) => L["Level_Low"],
        nameof(OccurrenceSeverity.Warning) => L["Level_Warning"],
        nameof(OccurrenceSeverity.Info) => L["Level_Info"],
        nameof(StopInterlockEventKind.Tripped) => L["Level_Tripped"],
        nameof(StopInterlockEventKind.SourceSafe) => L["Level_SourceSafe"],
        nameof(StopInterlockEventKind.Rearmed) => L["Level_Rearmed"],
        _ => value,
    };

    private void InitializeHistory()
    {
        // The journal asks for ordering, not synchronous rendering, because
        // third-party edit transactions legitimately commit from thread-pool
        // continuations. Marshal exactly once here and debounce the foreground
        // history/store/archive reads that follow.
        EventJournal.Changed += OnEventJournalChanged;
    }

    /// <summary>The opening view populates before the first server render.</summary>
    private async Task LoadOpeningHistoryAsync()
    {
        var history = ActiveHistory;
        // Only an unloaded history is read; a loaded one is shown as is.
        if (history is not null && !history.Loaded) await LoadHistoryAsync();
    }

    /// <summary>
    /// Applies the selected view only when the route value is new. Repeating
    /// the same query string is an ordinary browser history entry, so updating
    /// an already-shown history stream must not interrupt it.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // The comparison ignores case, so "?view=Alarms" after "?view=alarms" does not reswitch.
        if (string.Equals(_addressedView, ViewName, StringComparison.OrdinalIgnoreCase)) return;
        _addressedView = ViewName;
        // Unknown or undefined names, and a console view that is not offered, leave the current
        // view unchanged.
        if (AddressedView(ViewName) is { } view && Offers(view)) await SwitchViewAsync(view);
    }

    internal static EventsView? AddressedView(string? value) =>
        Enum.TryParse(value, ignoreCase: true, out EventsView view) && Enum.IsDefined(view) ? view : null;

    internal static bool ViewOffered(EventsView view, bool consoleOffered) =>
        view != EventsView.Console || consoleOffered;

    private bool Offers(EventsView view) => ViewOffered(view, OffersConsole);

    internal static string QueryValue(EventsView view) => view.ToString().ToLowerInvariant();

    private async Task SelectViewAsync(EventsView view)
    {
        if (_activeView == view) return;
        // This is set before navigating, so the resulting parameter pass sees an equal value and
        // does not switch again.
        _addressedView = QueryValue(view);
        // The URL is the address of the stream being shown. A fresh warm history
        // is reused by SwitchViewAsync without touching its database or archive.
        Nav.NavigateTo($"/events?view={_addressedView}", replace: true);
        await SwitchViewAsync(view);
    }

    private async Task SwitchViewAsync(EventsView view)
    {
        if (_activeView == view) return;
        // An uncommitted search draft still belongs to the departing history,
        // and its in-flight page is superseded.
        PromotePendingHistorySearch();
        CancelPendingHistorySearch();
        _historyLoadCts?.Cancel();
        _historyLoading = false;
        _activeView = view;
        // The console tails on entry only when follow mode is on.
        _consoleNeedsTail = view == EventsView.Console && _followTail;
        StateHasChanged();
        // A warm history with no counted changes is shown as cached, with no read.
        if (ActiveHistory is { } history && (!history.Loaded || HasPendingHistoryChanges(history)))
            await LoadHistoryAsync();
    }

    private Task LoadHistoryAsync() => LoadHistoryAsync(supersedeInFlight: true);

    /// <summary>
    /// Commits one immutable page from the active history. Page, committed
    /// filter, and database page size are read once at return; a change survives
    /// by causing another whole-page load rather than appending or patching rows
    /// already displayed.
    /// </summary>
    private async Task LoadHistoryAsync(bool supersedeInFlight)
    {
        if (_historyDisposed || ActiveHistory is not { } history) return;

        // Coalesced background refreshes leave an unchanged active page undisturbed
        // until it settles. Manual actions supersede the page they started earlier.
        if (_historyLoading && !supersedeInFlight) return;
        if (supersedeInFlight) _historyLoadCts?.Cancel();

        // A newer request may be reaching this synchronous transition while an
        // older one is awaiting its database read. Cancel the exact in-flight
        // read, then let only the matching request clear the overlay state.
        var loadCts = CancellationTokenSource.CreateLinkedTokenSource(_historyRefreshCts.Token);
        _historyLoadCts = loadCts;
        var cancellationToken = loadCts.Token;
        // The version is bumped before the first await so every later continuation can compare
        // against it; only the newest request may publish rows or clear the loading flag.
        var version = ++_historyLoadVersion;
        // Changes counted after this capture keep the page due for another refresh.
        var observedGeneration = Interlocked.Read(ref _historyChangeGeneration);
        var succeeded = false;
        _historyLoading = true;
        history.Error = null;
        StateHasChanged();
        try
        {
            IReadOnlyList<IEventJournalEntry> entries;
            try
            {
                // One spare row is enough to reveal that this immutable snapshot
                // has a following page, without an expensive or racy total count.
                entries = await EventJournal.QueryAsync(HistoryQuery(history,
                    history.Page * HistoryPageSize, HistoryPageSize + 1), cancellationToken);

                // A superseded or disposed command result must not publish. Only the
                // current command rewrites its replacement snapshot.
                if (version != _historyLoadVersion || cancellationToken.IsCancellationRequested ||
                    ActiveHistory != history) return;

                history.HasMore = entries.Count > HistoryPageSize;
                history.Rows = [.. entries.Take(HistoryPageSize)];
                history.Loaded = true;
                // Only the changes observed before the read are certified as loaded.
                Interlocked.Exchange(ref history.LoadedGeneration, observedGeneration);
                history.LastUpdated = DateTimeReadout.Time(DateTimeOffset.Now, Localization);
                succeeded = true;

                if (history.Selected is { } selected)
                    history.Selected = history.Rows.FirstOrDefault(entry => entry.Id == selected.Id);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The navigation/dispose path owns the page that supersedes this one.
                return;
            }
            catch (Exception)
            {
                // A failure from a superseded request, or from a view that is no longer shown, is
                // discarded without touching state.
                if (version == _historyLoadVersion && ActiveHistory == history)
                {
                    // A page that already shows rows keeps them and only reports the failed
                    // refresh; a page never loaded shows the error state instead.
                    if (history.Loaded)
                        Feed.Report(L["History_RefreshFailed", HistoryLabel(history)], isError: true);
                    else
                    {
                        // Published with the retry in one synchronous block: no
                        // await can reach the renderer between "cleared" and "failed".
                        history.Error = L["History_LoadFailedCopy"];
                        history.Rows = [];
                        history.Selected = null;
                    }
                }
                return;
            }
        }
        finally
        {
            // Only the matching request clears the field, because a newer request may already have
            // replaced it with its own source.
            if (ReferenceEquals(_historyLoadCts, loadCts)) _historyLoadCts = null;
            loadCts.Dispose();

            // A superseded request cannot clear the overlay controlled by its replacement.
            if (version == _historyLoadVersion && !_historyDisposed)
            {
                _historyLoading = false;
                StateHasChanged();
                // Changes that arrived during the read schedule one more
                // debounced refresh of the first page.
                if (succeeded && ActiveHistory == history && AutoRefreshDue(history)) QueueHistoryRefresh();
            }
        }
    }

    private async Task OnHistorySearchInput(string text)
    {
        if (ActiveHistory is not { } history)
            return;
        history.SearchDraft = text;
        _historySearchCts?.Cancel();
        _historySearchCts?.Dispose();
        var searchCts = new CancellationTokenSource();
        _historySearchCts = searchCts;
        // The draft is captured now, so the committed search is the text that settled for 250 ms.
        var draft = history.SearchDraft;
        try
        {
            await Task.Delay(250, searchCts.Token);
            // Disposal or a newer keystroke cancels this pending task. Only
            // settled input becomes the server-side committed search.
            if (_historyDisposed || !ReferenceEquals(_historySearchCts, searchCts) || ActiveHistory != history)
                return;
            history.Search = draft;
            // A new search resets to page one; the old rows belong to a different filter.
            ResetHistorySnapshot(history);
            await LoadHistoryAsync();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Only the owner clears the field; a newer keystroke's source must stay.
            if (ReferenceEquals(_historySearchCts, searchCts)) _historySearchCts = null;
            searchCts.Dispose();
        }
    }

    private async Task OnHistoryLevelChanged(string level)
    {
        if (ActiveHistory is not { } history) return;
        history.Level = level;
        await ApplyHistoryFilterAsync(history);
    }

    private async Task OnHistoryFromChanged(ChangeEventArgs e)
    {
        if (ActiveHistory is not { } history) return;
        history.From = ParseDay(e.Value?.ToString());
        await ApplyHistoryFilterAsync(history);
    }

    private async Task OnHistoryToChanged(ChangeEventArgs e)
    {
        if (ActiveHistory is not { } history) return;
        history.To = ParseDay(e.Value?.ToString());
        await ApplyHistoryFilterAsync(history);
    }

    private async Task ClearHistoryRangeAsync()
    {
        if (ActiveHistory is not { } history ||
            history.From is null && history.To is null) return;
        history.From = null;
        history.To = null;
        await ApplyHistoryFilterAsync(history);
    }

    private async Task ApplyHistoryFilterAsync(HistoryViewState history)
    {
        // An explicit refresh supersedes both a pending debounce and its old
        // result; the database page still resets to page one.
        CancelPendingHistorySearch();
        history.Search = history.SearchDraft;
        ResetHistorySnapshot(history);
        await LoadHistoryAsync();
    }

    private async Task ShowHistoryPageAsync(int page)
    {
        // Negative pages and the page already shown are ignored; an upper bound is not checked
        // here, since HasMore governs the next-page control.
        if (ActiveHistory is not { } history || page < 0 || page == history.Page) return;
        // Change only the offset. Search, level, range, and sort remain exactly
        // what produced this snapshot.
        history.Page = page;
        await LoadHistoryAsync();
    }

    private static DateTime? ParseDay(string? value) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day) ? day : null;

    private static string HistoryDayValue(DateTime? day) =>
        day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    private EventHistoryQuery HistoryQuery(HistoryViewState history, int offset, int limit) => new()
    {
        Kind = history.Kind,
        Level = history.Level == history.AllLevels ? null : history.Level,
        Search = string.IsNullOrWhiteSpace(history.Search) ? null : history.Search.Trim(),
        // Symbol-name source divergence is identity owned by the matching
        // alarms, so it resolves here; plain sources stay archived strings.
        SearchSources = AlarmSourcesNamedBy(history.Search, L),
        FromUtc = DayStart(history.From),
        ToUtc = history.To is { } day ? DayStart(day.Date.AddDays(1))!.Value.AddTicks(-1) : null,
        Offset = offset,
        Limit = limit,
    };

    private static DateTimeOffset? DayStart(DateTime? day) =>
        day is { } value ? new DateTimeOffset(DateTime.SpecifyKind(value.Date, DateTimeKind.Local)) : null;

    private static void ResetHistorySnapshot(HistoryViewState history)
    {
        history.Loaded = false;
        history.Rows = [];
        history.Selected = null;
        history.Error = null;
        history.Page = 0;
        history.HasMore = false;
    }

    private void CancelPendingHistorySearch()
    {
        _historySearchCts?.Cancel();
        _historySearchCts?.Dispose();
        _historySearchCts = null;
    }

    private void PromotePendingHistorySearch()
    {
        if (ActiveHistory is { } history && !string.Equals(history.Search, history.SearchDraft, StringComparison.Ordinal))
        {
            history.Search = history.SearchDraft;
            ResetHistorySnapshot(history);
        }
    }

    private void OnEventJournalChanged(object? sender, EventArgs e)
    {
        // The counter grows on every journal change, from any thread; comparing it with a
        // history's LoadedGeneration tells whether that history is stale.
        Interlocked.Add(ref _historyChangeGeneration, 1);
        QueueHistoryRefresh();
    }

    private void QueueHistoryRefresh()
    {
        if (_historyDisposed || ActiveHistory is null) return;

        // Only one debounce is pending at a time; changes arriving while it
        // waits are covered by the refresh it runs.
        if (Interlocked.CompareExchange(ref _historyRefreshPending, 1, 0) != 0) return;
        // The task is not awaited on purpose: this may run on a journal thread, and the debounce
        // hops to the renderer itself.
        RefreshHistoryAfterBurstAsync();
    }

    /// <summary>Coalesces chatty journal invalidations before start/refresh work.</summary>
    private async Task RefreshHistoryAfterBurstAsync()
    {
        try
        {
            await Task.Delay(200, _historyRefreshCts.Token);
            if (_historyDisposed)
            {
                Interlocked.Exchange(ref _historyRefreshPending, 0);
                return;
            }

            // The captured view may change while the debounce is pending, so
            // state is read on the renderer context instead of mutated here.
            await InvokeAsync(async () =>
            {
                // The flag is cleared before the load starts, so a change arriving during the load
                // can queue a fresh debounce.
                Interlocked.Exchange(ref _historyRefreshPending, 0);
                if (!_historyDisposed && ActiveHistory is { } history && AutoRefreshDue(history))
                    await LoadHistoryAsync(supersedeInFlight: false);
            });
        }
        catch (OperationCanceledException)
        {
            Interlocked.Exchange(ref _historyRefreshPending, 0);
        }
        catch (ObjectDisposedException)
        {
            Interlocked.Exchange(ref _historyRefreshPending, 0);
        }
        catch (InvalidOperationException) when (_historyDisposed)
        {
            Interlocked.Exchange(ref _historyRefreshPending, 0);
        }
    }

    private bool IsHistorySelected(IEventJournalEntry entry) => ActiveHistory?.Selected?.Id == entry.Id;

    private void SelectHistoryEntry(IEventJournalEntry entry)
    {
        if (ActiveHistory is { } history) history.Selected = entry;
    }

    private void CloseHistoryDetail()
    {
        if (ActiveHistory is { } history) history.Selected = null;
    }

    // ---------- clipboard ----------

    private async Task CopyHistoryEntry()
    {
        if (ActiveHistory?.Selected is not { } entry) return;
        var ok = await CopyToClipboardAsync(HistoryEntryText(entry));
        Feed.Report(ok ? L["Copy_EventCopied"] : L["Copy_Refused"], isError: !ok);
    }

    // ---------- export ----------

    private void OpenHistoryExportMenu()
    {
        if (ExportRefused())
            return;

        _exportMenu.ShowFor(_historyExportButton, BuildHistoryExportMenu());
    }

    private RenderFragment BuildHistoryExportMenu() => builder =>
    {
        builder.OpenComponent<MenuItem>(0);
        builder.AddAttribute(1, nameof(MenuItem.Label), L["Menu_ExportCsv"].Value);
        builder.AddAttribute(2, nameof(MenuItem.OnClick),
            EventCallback.Factory.Create(this, ExportHistoryCsvAsync));
        builder.CloseComponent();

        builder.OpenComponent<MenuItem>(10);
        builder.AddAttribute(11, nameof(MenuItem.Label), L["Menu_ExportJson"].Value);
        builder.AddAttribute(12, nameof(MenuItem.OnClick),
            EventCallback.Factory.Create(this, ExportHistoryJsonAsync));
        builder.CloseComponent();
    };

    private async Task ExportHistoryCsvAsync()
    {
        if (ExportRefused() || ActiveHistory is not { } history) return;

        // Download the complete committed filter, not just the currently
        // visible page.
        var entries = await ReadHistoryForExportAsync(history);
        // A null result ends the export without writing a file.
        if (entries is null) return;

        var sb = new System.Text.StringBuilder();
        if (history.Kind == EventJournalKind.Alarm)
            sb.Append(BuildAlarmHistoryCsv(entries.OfType<AlarmEvent>(), Localization, Vocabulary));
        else if (history.Kind == EventJournalKind.Occurrence)
            sb.Append(BuildOccurrenceHistoryCsv(entries.OfType<OccurrenceEvent>(), Localization));
        else
            sb.Append(BuildInterlockHistoryCsv(entries.OfType<StopInterlockEvent>(), Localization));

        // The file time stamp uses local time, matching the day range.
        var name = $"{HistoryExportPrefix(history)}-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
        await StreamHistoryToBrowserAsync(name, "text/csv", System.Text.Encoding.UTF8.GetBytes(sb.ToString()), entries.Count);
    }
}
