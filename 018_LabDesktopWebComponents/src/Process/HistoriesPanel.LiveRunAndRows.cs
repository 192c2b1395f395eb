/*
 * Holds the state of the retained-runs panel: filter selections, the filtered run list, ticked
 * runs, and the detail lists for the selected run. RefreshLiveRunAsync re-reads a still-running
 * session and its occurrence evidence, then applies the result on the component's dispatcher only
 * while that session is still selected. The nested records carry label choices, responsible-party
 * filter options, and the rows of the occurrence history, where an event and a boundary separator
 * share one row shape.
 */
using Lab.Desktop.Application;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The retained-runs list with filters, labels, comments, and annotations.
/// </summary>
public partial class HistoriesPanel : ComponentBase, IDisposable
{
    private static readonly string AreaGlyph = NodeGlyphs.Histories;
    private static readonly string RefreshGlyph = G(0xE16F);
    private static readonly string ExportGlyph = G(0xE0DB);
    private static readonly string ReportGlyph = G(0xE6E1);
    private static readonly string LabelGlyph = G(0xF245);
    private static readonly string DeleteGlyph = G(0xE667);
    private static readonly string ImportGlyph = G(0xE1AF);
    private static readonly string PreviousGlyph = G(0xE488);
    private static readonly string NextGlyph = G(0xE48A);
    private static readonly string ExpandGlyph = G(0xE941);
    private static readonly string CollapseGlyph = G(0xE943);
    /// <summary>
    /// The first entry of each filter list is the default selection that the filter fields below
    /// start from.
    /// </summary>
    private static readonly IReadOnlyList<string> VerdictFilters = ["Histories_VerdictAll",
        "Histories_VerdictOk", "Histories_VerdictNok",
        "Histories_VerdictIndeterminate", "Histories_VerdictNone"];
    private static readonly IReadOnlyList<string> StateFilters = ["Histories_StateAll",
        "Histories_StateRunning", "Histories_StateHeld",
        "Histories_StateCompleted", "Histories_StateAborted",
        "Histories_StateFailed"];

    /// <summary>Latest-wins guard for replay; a slow older open cannot overwrite a newer selection.</summary>
    private readonly LatestOnly _selection = new();
    private readonly RunChartSource _chartSource = new();
    private readonly InteropGuard _interop = new(LogSource.Web, "Web history");

    private string _filterText = string.Empty;
    private string _filterVerdict = VerdictFilters[0];
    private string _filterState = StateFilters[0];
    private string _filterResponsible = ResponsibleOption.AllKey;
    private string _filterFrom = string.Empty;
    private string _filterTo = string.Empty;

    private readonly List<LabelChoice> _labelChoices = [];
    /// <summary>The retained runs behind the current filters.</summary>
    private readonly List<DaqSession> _runs = [];
    private readonly List<IdOption> _unitOptions = [];
    private readonly List<ResponsibleOption> _responsibleOptions = [];
    private string _status = string.Empty;
    private string _listStatus = string.Empty;

    /// <summary>Ticked runs by session id.</summary>
    private readonly Dictionary<Guid, DaqSession> _checked = [];
    private readonly List<DaqChannelSeriesViewModel> _series = [];
    private readonly List<RunCriterionResult> _criterionResults = [];
    private readonly List<RunOccurrenceEvent> _occurrenceEvents = [];
    private readonly List<RunOccurrenceObservationMarker> _occurrenceObservationSessions = [];
    private readonly List<OccurrenceEpisode> _occurrenceEpisodes = [];
    private readonly List<RunCommentRow> _comments = [];
    private readonly List<RunAnnotation> _annotations = [];
    private readonly List<RunMetadataValue> _metadata = [];
    private string _newCommentText = string.Empty;
    private string _newAnnotationText = string.Empty;
    private string _newAnnotationTimeText = string.Empty;
    private IReadOnlyList<OccurrenceHistoryRow> _occurrenceRows = [];

    private async Task RefreshLiveRunAsync(DaqSession session, CancellationToken cancellationToken)
    {
        // Re-reads the session by id so the evidence uses its latest state, and keeps the passed
        // snapshot when the lookup yields null.
        session = await Acquisition.FindSessionAsync(session.Id, cancellationToken) ?? session;
        // Evidence is evaluated up to the current UTC time, so a run still in progress includes
        // events up to this moment.
        var result = await OccurrenceEpisodes.GetOccurrenceEvidenceAsync(
            session, DateTimeOffset.UtcNow, cancellationToken);
        var events = result.Events;
        var observationSessions = result.ObservationSessions;
        var episodes = result.Episodes;
        // The lists below are read during rendering, so they are changed only inside InvokeAsync
        // on the component's dispatcher, not on whatever context the awaits resumed on.
        await InvokeAsync(() =>
        {
            // The selection may have changed during the awaits; results for a run that is no
            // longer selected are dropped.
            if (_selectedHistory?.Id != session.Id)
            {
                return;
            }

            // Events and observation sessions are replaced, and the rows rebuilt, only when they
            // differ from what is shown, which avoids rebuilding the rows on every live refresh.
            if (OccurrenceEvidenceMoved(_occurrenceEvents, _occurrenceObservationSessions,
                events, observationSessions))
            {
                _occurrenceEvents.Clear();
                _occurrenceEvents.AddRange(events);
                _occurrenceObservationSessions.Clear();
                _occurrenceObservationSessions.AddRange(observationSessions);
                RebuildOccurrenceRows();
            }
            // Episodes are replaced on every refresh, whether or not the events moved.
            _occurrenceEpisodes.Clear();
            _occurrenceEpisodes.AddRange(episodes);
            StateHasChanged();
        });
    }

    private sealed record LabelChoice(Guid? Id, string Name, bool Available);

    internal sealed record ResponsibleOption(string Key, string Name, RunActor Actor)
    {
        /// <summary>
        /// Default value of the responsible filter field.
        /// </summary>
        internal const string AllKey = "";

        public static ResponsibleOption For(RunActor actor, string? name = null) =>
            new(KeyFor(actor), name ?? actor.Display, actor);

        /// <summary>
        /// Actors with a user id get kind plus the id in N format (32 hex digits, no hyphens), so
        /// two users of the same kind get different keys; actors without an id share one key per
        /// kind.
        /// </summary>
        internal static string KeyFor(RunActor actor) =>
            actor.UserId is { } userId ? $"{actor.Kind}:{userId:N}" : actor.Kind.ToString();
    }

    /// <summary>
    /// A row is either an event, with Boundary null, or a separator, with Event null and its text
    /// in Boundary.
    /// </summary>
    internal sealed record OccurrenceHistoryRow(RunOccurrenceEvent? Event, string? Boundary,
        Guid OccurrenceId, Guid ObservationId, DateTimeOffset At, string OccurrenceName)
    {
        public bool IsBoundary => Boundary is not null;

        public static OccurrenceHistoryRow ForEvent(RunOccurrenceEvent entry) =>
            new(entry, null, entry.OccurrenceId, entry.ObservationId, entry.At, entry.OccurrenceName);

        /// <summary>
        /// A separator carries its display text in Boundary, so IsBoundary is true for it.
        /// </summary>
        public static OccurrenceHistoryRow Separator(Guid occurrenceId, Guid observationId,
            DateTimeOffset at, string occurrenceName, string text) =>
            new(null, text, occurrenceId, observationId, at, occurrenceName);
    }
}
