/*
 * Shows the occurrence episodes of one bound process unit as a list. The dashboard calls
 * UpdateLive repeatedly. Each call rebuilds the unit picker, finds the unit's active session and
 * resets the list when that scope changes. It re-renders cached episodes once per second so
 * durations advance, and starts a background read at most every two seconds. Read results and
 * failures come back through the dispatcher, or run inline without one, and are dropped if the
 * unit or session changed meanwhile. Edits to the unit or the row count are persisted as
 * serialized properties.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public sealed class OccurrenceListComponentViewModel : ComponentViewModel
{
    /// <summary>
    /// Minimum spacing between background reads: a read started at 10:00:00 blocks the next one
    /// until 10:00:02.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);
    private readonly IProcessService? _procedures;
    private readonly IOccurrenceEpisodeReader? _episodeReader;
    private readonly IUiDispatcher? _dispatcher;
    private readonly IStringLocalizer? _episodeText;
    /// <summary>
    /// Stops reads from overlapping; set to Running before Task.Run and reset in the task's finally
    /// on the worker thread, not through the dispatcher.
    /// </summary>
    private ProcessStatusRefreshState _state;
    private OccurrenceListProperties _properties;
    /// <summary>
    /// Null when Unit does not parse as a GUID, such as the default "{unit}", which puts the
    /// component in its template state.
    /// </summary>
    private Guid? _unitId;
    /// <summary>
    /// Scope of the current results: Guid.Empty means the unit has no active session, while null
    /// means not yet resolved, so the next UpdateLive always counts as a scope change.
    /// </summary>
    private Guid? _sessionId;
    private IReadOnlyList<OccurrenceEpisode> _episodes = [];
    private bool _isOutsideRun;
    private bool _hasRefreshError;
    /// <summary>
    /// Keeps the stale wrapper from being applied twice, which would nest the stale text around an
    /// already stale header on repeated failures.
    /// </summary>
    private bool _headerIsStale;
    /// <summary>
    /// MinValue makes the first eligible UpdateLive start a read immediately.
    /// </summary>
    private DateTimeOffset _nextRefreshAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Unix second of the last render; long.MinValue guarantees the first cached render is not
    /// skipped.
    /// </summary>
    private long _renderedSecond = long.MinValue;

    internal OccurrenceListComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        OccurrenceListProperties properties,
        IProcessService? procedures,
        IOccurrenceEpisodeReader? episodeReader,
        IUiDispatcher? dispatcher,
        IStringLocalizer? episodeText = null) : base(component, descriptor)
    {
        _procedures = procedures;
        _episodeReader = episodeReader;
        _dispatcher = dispatcher;
        _episodeText = episodeText;
        _properties = properties;
        _unitId = Guid.TryParse(properties.Unit, out var parsed) ? parsed : null;
    }

    public string Unit
    {
        get => _properties.Unit;
        set
        {
            // No-op assignments return early, so they neither clear the list nor persist again.
            if (_properties.Unit == value) return;

            _properties = _properties with { Unit = value };
            _unitId = Guid.TryParse(value, out var parsed) ? parsed : null;
            // Clearing the session makes the next UpdateLive treat the scope as changed and reset
            // again for the new unit.
            _sessionId = null;
            _episodes = [];
            _hasRefreshError = false;
            _headerIsStale = false;
            Items.Clear();
            // Lets the new unit be read on the next UpdateLive instead of waiting out the old
            // interval.
            _nextRefreshAt = DateTimeOffset.MinValue;
            Header = Say(_unitId is not null ? "Occurrences_Loading" : "Occurrences_Template");
            EmptyText = Say(_unitId is not null ? "Occurrences_LoadingEpisodes" : "Occurrences_BindAUnit");
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedUnitId));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public Guid? SelectedUnitId
    {
        get => _unitId;
        set
        {
            if (_unitId == value) return;
            // Null becomes an empty string, which fails the GUID parse and leaves the component
            // unbound.
            Unit = value?.ToString() ?? string.Empty;
        }
    }

    public ObservableCollection<ProcessRunChoice> UnitOptions { get; } = [];

    public string MaxItemsText
    {
        get => _properties.MaxItems.ToString(CultureInfo.InvariantCulture);
        set
        {
            // When the text is rejected, a change is raised without storing anything, so bound
            // views read back the stored value.
            if (!NumericField.TryTake(value, OccurrenceListComponentViewModel.MinMaxItems,
                    OccurrenceListComponentViewModel.MaxMaxItems, out var taken, out var clamped))
            {
                OnPropertyChanged();
                return;
            }
            // A clamped entry shows a notice naming the allowed range and the value taken; a clean
            // entry passes null, which clears any earlier notice.
            Clamped(clamped
                ? Say("Occurrences_RowsTaken", NumericField.Write(OccurrenceListComponentViewModel.MinMaxItems),
                    NumericField.Write(OccurrenceListComponentViewModel.MaxMaxItems), NumericField.Write(taken))
                : null);
            // An equal value still raises a change, so the field shows the stored number rather
            // than the raw text, but nothing is persisted.
            if (_properties.MaxItems == taken)
            {
                OnPropertyChanged();
                return;
            }
            _properties = _properties with { MaxItems = taken };
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    internal const int MinMaxItems = 1;
    internal const int MaxMaxItems = 50;

    private string? _editNotice;
    public string? EditNotice => _editNotice;
    public bool HasEditNotice => _editNotice is not null;
    /// <summary>
    /// Notifies only when the notice actually changes, and updates the text and its flag together.
    /// </summary>
    private void Clamped(string? notice)
    {
        if (_editNotice == notice) return;
        _editNotice = notice;
        OnPropertyChanged(nameof(EditNotice));
        OnPropertyChanged(nameof(HasEditNotice));
    }

    private string _emptyText = "Occurrences_LoadingEpisodes";
    public string EmptyText { get => _emptyText; private set => SetField(ref _emptyText, value); }

    private string _header = "Occurrences";
    public string Header { get => _header; private set => SetField(ref _header, value); }

    public ObservableCollection<OccurrenceListItem> Items { get; } = [];

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        RefreshUnitOptions();
        // Without both services, no read can run, so only the unavailable texts are shown.
        if (_procedures is null || _episodeReader is null)
        {
            Header = Say("Occurrences_Unavailable");
            EmptyText = Say("Occurrences_EpisodesUnavailable");
            return;
        }

        Guid unitId;
        if (_unitId is { } boundUnitId)
        {
            unitId = boundUnitId;
        }
        else
        {
            Header = Say("Occurrences_Template");
            EmptyText = Say("Occurrences_BindAUnit");
            return;
        }

        var activeSession = _procedures.FindActiveSession(unitId);
        // With no active session the scope is Guid.Empty, so occurrences outside a run are grouped
        // under one scope.
        var scopeId = activeSession?.Id ?? Guid.Empty;
        if (_sessionId != scopeId)
        {
            _sessionId = scopeId;
            _isOutsideRun = activeSession is null;
            _episodes = [];
            _hasRefreshError = false;
            _headerIsStale = false;
            Items.Clear();
            _nextRefreshAt = DateTimeOffset.MinValue;
            Header = Say(_isOutsideRun ? "Occurrences_OutsideRun" : "Occurrences_Loading");
            EmptyText = Say("Occurrences_LoadingEpisodes");
        }

        var renderedSecond = now.ToUnixTimeSeconds();
        // Re-renders cached episodes when the Unix second changes, so active durations computed
        // from now keep ticking between reads.
        if (_episodes.Count > 0 && renderedSecond != _renderedSecond)
            ApplyEpisodes(_episodes, now);

        // Reads are throttled by time and never overlap; the cached render above still happens on
        // skipped ticks.
        if (now < _nextRefreshAt || _state == ProcessStatusRefreshState.Running) return;

        _nextRefreshAt = now + RefreshInterval;
        _state = ProcessStatusRefreshState.Running;
        _ = Task.Run(async () =>
        {
            try
            {
                // Reads at most 500 episodes as of the tick's time, with no cancellation.
                var episodes = await _episodeReader.GetUnitOccurrenceEpisodesAsync(unitId, now, 500, default);
                if (_dispatcher is null)
                    ApplyRefreshResult();
                else
                    _dispatcher.Post(ApplyRefreshResult);

                void ApplyRefreshResult()
                {
                    // Discards results that belong to a unit or session no longer shown, for
                    // example when the user rebinds while a read is in flight.
                    if (_unitId != unitId || _sessionId != scopeId)
                        return;
                    _hasRefreshError = false;
                    // Clears the error before rendering, so a successful read removes the stale
                    // wrapper from the header.
                    ApplyEpisodes(episodes, DateTimeOffset.Now);
                }
            }
            catch
            {
                if (_dispatcher is null)
                    ApplyStaleState();
                else
                    _dispatcher.Post(ApplyStaleState);

                void ApplyStaleState()
                {
                    if (_unitId != unitId || _sessionId != scopeId)
                        return;
                    // A failure keeps the rows already shown and only changes the texts.
                    _hasRefreshError = true;
                    EmptyText = Say("Occurrences_RetryPending");
                    if (_headerIsStale)
                        return;
                    _headerIsStale = true;
                    // With rows present the current header is wrapped as stale; with none, an
                    // unavailable message replaces it.
                    Header = Items.Count > 0
                        ? Say("Occurrences_Stale", Header)
                        : Say(_isOutsideRun ? "Occurrences_OutsideRunUnavailable" : "Occurrences_Unavailable");
                }
            }
            finally
            {
                _state = ProcessStatusRefreshState.Idle;
            }
        });
    }

    /// <summary>
    /// Sorts active episodes first, then by end time, falling back to start time. Episodes with
    /// neither time sort last. It then takes the clamped row count, so a value of 0 yields 1 row
    /// and 80 yields 50.
    /// </summary>
    internal static IReadOnlyList<OccurrenceListItem> BuildItems(IReadOnlyList<OccurrenceEpisode> episodes,
        DateTimeOffset now, int maxItems, IStringLocalizer? text) =>
        [
            .. episodes
                .OrderByDescending(episode => episode.Status == OccurrenceEpisodeStatus.Active)
                .ThenByDescending(episode => episode.EndedAt ?? episode.StartedAt ?? DateTimeOffset.MinValue)
                .Take(Math.Clamp(maxItems, MinMaxItems, MaxMaxItems))
                .Select(episode => new OccurrenceListItem(
                    episode.OccurrenceName,
                    episode.Message,
                    episode.Severity,
                    Lab.Desktop.Application.Presentation.Process.OccurrenceEpisodePresentation.StatusText(episode.Status, text),
                    Lab.Desktop.Application.Presentation.Process.OccurrenceEpisodePresentation.ActiveDurationText(episode, text, now),
                    Lab.Desktop.Application.Presentation.Process.OccurrenceEpisodePresentation.UnavailableDurationText(episode, text),
                    episode.Status == OccurrenceEpisodeStatus.Active,
                    episode.HadSignalLoss,
                    episode.HasIncompleteSignalCoverage,
                    episode.IsCurrentlyUnavailable))
        ];

    private enum ProcessStatusRefreshState
    {
        Idle,
        Running
    }

    /// <summary>
    /// Flattens every cached model's units in their Order into labelled choices. The list is
    /// rebuilt only when it differs from the current one.
    /// </summary>
    private void RefreshUnitOptions()
    {
        if (_procedures is null) return;
        var options = _procedures.GetCachedModels()
            .SelectMany(model => model.Units.OrderBy(static unit => unit.Order)
                .Select(unit => new ProcessRunChoice(unit.Id, $"{model.Name} · {unit.Name}")))
            .ToList();
        if (options.SequenceEqual(UnitOptions)) return;
        UnitOptions.Clear();
        foreach (var option in options) UnitOptions.Add(option);
        // Raised after the options are replaced, so a picker bound to SelectedUnitId can select
        // its item again.
        OnPropertyChanged(nameof(SelectedUnitId));
    }

    private void ApplyEpisodes(IReadOnlyList<OccurrenceEpisode> episodes, DateTimeOffset now)
    {
        // Cached for the once-per-second re-render in UpdateLive.
        _episodes = episodes;
        _renderedSecond = now.ToUnixTimeSeconds();
        var items = BuildItems(episodes, now, _properties.MaxItems, _episodeText);
        Items.Clear();
        foreach (var item in items) Items.Add(item);

        var activeCount = episodes.Count(episode => episode.Status == OccurrenceEpisodeStatus.Active);
        EmptyText = Say(_isOutsideRun ? "Occurrences_NoneOutsideRun" : "Occurrences_NoneInRun");
        var presentation = activeCount > 0
            ? Say("Occurrences_ActiveCount", activeCount)
            : Say(_isOutsideRun ? "Occurrences_OutsideRun" : "Occurrences_Title");
        // On a per-second re-render after a failed read, the error flag is still set, so the
        // header keeps its stale wrapper until a read succeeds.
        _headerIsStale = _hasRefreshError;
        Header = _hasRefreshError ? Say("Occurrences_Stale", presentation) : presentation;
    }
}

public sealed record OccurrenceListItem(
    string Name,
    string Message,
    OccurrenceSeverity Severity,
    string Status,
    string ActiveTime,
    string UnavailableTime,
    bool IsActive,
    bool HadSignalLoss,
    bool HasIncompleteSignalCoverage,
    bool IsCurrentlyUnavailable);

public sealed record OccurrenceListProperties
{
    /// <summary>
    /// The default is not a GUID, so a new component starts unbound and shows the template texts.
    /// </summary>
    public string Unit { get; init; } = "{unit}";
    public int MaxItems { get; init; } = 5;
}
