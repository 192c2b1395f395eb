/*
 * Holds the view state for the Events page, which is one part of the Events component. Three
 * journal tabs each get their own HistoryViewState, built with that journal's kind, its "all"
 * level value and its level filter list. A Console view is kept apart from these, in filter flags,
 * search text, area and component choices, tail following and a countdown string. Console rows are
 * kept in two lists, and rows the user has picked up are tracked in a set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Events.Entities;
using Lab.Desktop.Domain.Features.Events.Primitives;
using Lab.Desktop.Web.Components.Logs;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Pages;

#pragma warning disable RS0016 // Symbol is not part of the declared public API
public partial class Events : ComponentBase, IAsyncDisposable
#pragma warning restore RS0016
{
    /// <summary>
    /// Alarms, Occurrences and Interlocks match the three HistoryViewState fields below. Console
    /// has no such object and uses the plain console fields instead.
    /// </summary>
    internal enum EventsView
    {
        Alarms,
        Occurrences,
        Interlocks,
        Console
    }

    /// <summary>
    /// Per-tab view state for a journal: search text, level filter, date range,
    /// page, loaded rows and selected entry.
    /// </summary>
    private sealed class HistoryViewState
    {
        /// <summary>
        /// Level starts equal to allLevels, so a new tab begins with the "all" choice selected.
        /// AllLevels never changes afterwards, so the current Level can always be compared with it.
        /// </summary>
        public HistoryViewState(EventJournalKind kind, string allLevels, IReadOnlyList<string> levelFilters)
        {
            Kind = kind;
            AllLevels = allLevels;
            Level = allLevels;
            LevelFilters = levelFilters;
        }

        public EventJournalKind Kind { get; }

        public string AllLevels { get; }

        public IReadOnlyList<string> LevelFilters { get; }

        /// <summary>the text box draft; <see cref="Search"/> is the settled value</summary>
        public string SearchDraft { get; set; } = string.Empty;

        public string Search { get; set; } = string.Empty;

        public string Level { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        public int Page { get; set; }

        public bool HasMore { get; set; }

        public List<IEventJournalEntry> Rows { get; set; } = [];

        public IEventJournalEntry? Selected { get; set; }

        public string? Error { get; set; }

        public string? LastUpdated { get; set; }

        public long LoadedGeneration;

        /// <summary>whether the first load has run</summary>
        public bool Loaded { get; set; }
    }

    /// <summary>
    /// Each journal has its own instance, so the search, page, rows and selection of one tab never
    /// overwrite another's.
    /// </summary>
    private readonly HistoryViewState _alarmHistory = new(EventJournalKind.Alarm, AllPriorities, AlarmLevelFilters);
    private readonly HistoryViewState _occurrenceHistory = new(EventJournalKind.Occurrence, AllSeverities, OccurrenceLevelFilters);
    private readonly HistoryViewState _interlockHistory = new(EventJournalKind.Interlock, AllTransitions, InterlockTransitionFilters);

    /// <summary>
    /// This single readonly source is shared by all three journal states rather than one per tab.
    /// </summary>
    private readonly CancellationTokenSource _historyRefreshCts = new();

    private readonly InteropGuard _interop = new(LogSource.Web, "Web events");
    private bool _showInfo = true;
    private bool _showWarning = true;
    private bool _showError = true;
    private string _searchText = string.Empty;
    private string _selectedArea = AllAreas;
    private string _selectedComponent = "all-components";
    /// <summary>
    /// The list starts with only the value _selectedComponent starts with, so the initial selection
    /// is always present in it.
    /// </summary>
    private IReadOnlyList<string> _componentFilters = ["all-components"];
    private bool _followTail = true;
    private string _captureCountdown = "15:00";

    private List<LogRow> _filtered = [];
    private List<LogRow> _rows = [];

    /// <summary>rows the user has picked up, compared by reference</summary>
    private readonly HashSet<Log> _held = new(ReferenceEqualityComparer.Instance);
}
