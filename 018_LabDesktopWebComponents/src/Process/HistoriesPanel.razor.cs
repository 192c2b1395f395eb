using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using QRCoder;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Microsoft.AspNetCore.Hosting;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The Histories view: the run ledger of every <see cref="DaqSession"/>. The
/// <b>left</b> pane is the list — a strip carrying the text search, the paging indicator and
/// the verdict &amp; state filters, then one row per run. The <b>right</b> pane opens on demand:
/// selecting a run splits the layout in two and shows the run's analysis beside the list, and
/// the run-alone toggle lets the open run take the whole split.
///
/// The list draws from the database with a paged query built from the live filter controls.
/// Label, report, export and management commands are gated by the operator's permissions and
/// by the station's read-only state.
/// </summary>
public partial class HistoriesPanel : ComponentBase, IDisposable
{
    private ConfirmDialog? _confirm;
    // The pulse driver for the open run's current production occurrence's live tail.
    // Null except while a run is open.
    private CancellationTokenSource? _liveOccurrenceTickCts;

    /// <summary>
    /// The largest uploaded package a histories import will read: 1 GiB.
    /// </summary>
    private const long MaxImportBytes = 1L << 30;

    // ---- run-on-demand from the open histories ----
    /// <summary>
    /// Run alone, requested — the split is shown only while a run is open
    /// (<see cref="ShowsRunAlone"/>).
    /// </summary>
    private bool _runAloneRequested;

    /// <summary>
    /// The cancellation lifetime of the run verb in flight.
    /// </summary>
    private CancellationTokenSource? _runVerbCts;

    /// <summary>The pulse verb in flight (refuses a second one meanwhile).</summary>
    private bool _runVerbBusy;

    /// <summary>A one-shot toggle-then-refit signal, set by <see cref="ToggleRunAlone"/>.</summary>
    private bool _refitChart;

    /// <summary>
    /// The chosen report template; null is the procedure report.
    /// </summary>
    private Guid? _reportTemplateId;

    /// <summary>
    /// The strip's emit dropdown; null is the procedure label.
    /// </summary>
    private Guid? _labelCommandId;

    /// <summary>
    /// The table page size — small enough to read at a glance, large enough that
    /// the count line means something of the ledger's length.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>Zero-based current page.</summary>
    private int _page;

    /// <summary>Total matches for the live filter, for prev/next and the indicator.</summary>
    private int _matchCount;

    /// <summary>
    /// Bumped per page/filter load so a response the operator's next page click
    /// has made stale is discarded on arrival — a SLOW first fetch must not draw its page over
    /// the fresh one (both query the same ledger) or flash the indicator back.
    /// </summary>
    private int _loadGeneration;

    /// <summary>
    /// The unit filter — unit-scoped now, since each unit's ledger stands alone.
    /// </summary>
    private Guid? _filterUnitId;

    /// <summary>A reload is pending (filter/page change) — flips the control to pending.</summary>
    private bool _metadataPending;

    /// <summary>Delete in flight — keeps the confirm open against a double submit.</summary>
    private bool _deleteBusy;

    /// <summary>The export data action.</summary>
    private bool CanExportData => Gate.Can(LocalPermission.HistoriesExport);

    /// <summary>
    /// Delete / purge / recalc — permission-only gating, never a role name.
    /// </summary>
    private bool CanManageHistories => Gate.Can(LocalPermission.HistoriesManage);

    /// <summary>Whether the station refuses mutations right now.</summary>
    private bool StationReadOnly => StationMutations.IsReadOnly;

    /// <summary>
    /// The station's refusal reason while it is read-only, or null when it accepts mutations.
    /// </summary>
    private string? StationRefusal
    {
        get
        {
            if (!StationReadOnly)
            {
                return null;
            }

            // The station's own reason is shown first. When it gives none, the generic
            // runtime-stopped text is used, so a read-only station always yields a non-null
            // refusal.
            return StationMutations.MutationBlockReason ?? StationLockRefusalText.RuntimeStopped(Vocabulary);
        }
    }

    // The label commands: emitting a label needs both the procedure report and the
    // tubular label permissions.
    private const LocalPermission EmitLabelPermissions = LocalPermission.HistoriesExport | LocalPermission.HistoriesExport;
    private long _labelArtifactsRevision;

    [Inject] private IProcessService Acquisition { get; set; } = null!;
    [Inject] private IOccurrenceEpisodeReader OccurrenceEpisodes { get; set; } = null!;
    [Inject] private IReportTemplateService ReportTemplates { get; set; } = null!;
    [Inject] private IProcessLabelService Labels { get; set; } = null!;
    [Inject] private RunTabularExportService TabularExports { get; set; } = null!;
    [Inject] private RunGlabTransferService GlabTransfer { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> SharedText { get; set; } = null!;
    // The Application layer's shared vocabulary: the lifecycle strings this surface
    // renders come from the one Application catalogue.
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private Lab.Desktop.Domain.Features.LocalUsers.Abstractions.ILocalUserService Users { get; set; } = null!;
    // The station's write posture: while it is read-only, this page's mutating
    // commands are refused with its reason.
    [Inject] private Lab.Desktop.Domain.Features.Configuration.Abstractions.IStationMutationBoundary StationMutations { get; set; } = null!;

    // The page's remaining imports: script interop, the generated file opener
    // and the circuit origin.
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IGeneratedFileOpener FileOpener { get; set; } = null!;
    [Inject] private CircuitOrigin Origin { get; set; } = null!;

    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    protected override void OnInitialized()
    {
        _status = L["Histories_NoRunSelectedStatus"];
        _listStatus = L["Histories_LoadingRuns"];
        // A boundary transition re-renders this page so its command buttons re-compute the refusal
        // above against fresh `StationMutations.IsReadOnly`.
        StationMutations.Changed += OnStationMutationBoundaryChanged;
    }

    /// <summary>
    /// The boundary may raise Changed from any thread, so the re-render is marshalled through
    /// InvokeAsync rather than called directly.
    /// </summary>
    private void OnStationMutationBoundaryChanged(object? sender, EventArgs e) =>
        // Component-context invoke: the observer never calls `StateHasChanged` from a non-component
        // context.
        _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// The first render loads the unit and operator filters before the first query, so the unit
    /// dropdown already holds its options when the first page draws. It also warms both template
    /// caches that ReportTemplateOptions and LoadLabelChoices read synchronously. Until then those
    /// lists show only the procedure entries.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await LoadUnitFiltersAsync();
            LoadResponsibleFilters();
            await RefreshAsync();
            // Warm the template caches the strip's choice lists read.
            await ReportTemplates.GetTemplatesAsync();
            await LoadLabelTemplatesAsync();
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Any render after the first that follows a run-alone toggle refits the chart once. The
        // flag is cleared before the interop call, so a render that lands during the await does
        // not call fit a second time.
        if (_refitChart)
        {
            _refitChart = false;
            await _interop.WiringAsync(
                "fentatiaChartFit.fit", "the plot keeps the width it was drawn at until the next settle tick resizes it",
                () => JS.InvokeVoidAsync("fentatiaChartFit.fit").AsTask());
        }
    }

    /// <summary>
    /// Whether the open run takes the whole histories split to itself: PURE state
    /// testable without a browser — requested, and a run is open.
    /// </summary>
    internal static bool ShowsRunAlone(bool requested, DaqSession? selected) =>
        requested && selected is not null;

    /// <summary>
    /// The toggle's state — <see cref="ShowsRunAlone"/> for the open run, named for the markup.
    /// </summary>
    private bool RunAlone => ShowsRunAlone(_runAloneRequested, _selectedHistory);

    /// <summary>
    /// The toggle's glyph in its CURRENT state — pointing the way the click goes.
    /// </summary>
    private string RunAloneToggleGlyph => RunAlone ? CollapseGlyph : ExpandGlyph;

    /// <summary>
    /// The toggle's tooltip in its CURRENT state.
    /// </summary>
    private string RunAloneToggleTooltip => L[RunAlone ? "Histories_ShowListAgain" : "Histories_ReadRunAlone"];

    /// <summary>
    /// Toggles the run-alone view and asks for the chart to be refit
    /// (<c>fentatiaChartFit.fit</c>) once the toggle has repainted, in both directions.
    /// </summary>
    private void ToggleRunAlone()
    {
        // The request survives closing the run, so reopening a run restores the run-alone view the
        // operator last chose.
        _runAloneRequested = !_runAloneRequested;
        // Toggling alone does NOT repaint the plot: its viewBox is measured against the column it
        // was drawn in — so the flag orders one `fentatiaChartFit.fit` after this
        // toggle's own repaint.
        _refitChart = true;
    }

    /// <summary>Report-template dropdown options: the procedure report, then each CACHED
    /// template.</summary>
    private IReadOnlyList<IdOption> ReportTemplateOptions
    {
        get
        {
            // The null id always comes first and stands for the procedure report. The cached
            // templates follow, and that list is empty until the first-render warm-up completes.
            var options = new List<IdOption> { new((Guid?)null, L["Histories_ProcedureReport"]) };
            options.AddRange(ReportTemplates.GetCachedTemplates()
                .Select(template => new IdOption(template.Id, template.Name)));
            return options;
        }
    }

    /// <summary>The tubular label options shown before any process has supplied its template.</summary>
    private IReadOnlyList<LabelChoice> NoLabelChoices
    {
        get
        {
            return [new LabelChoice(null, L["Histories_NoLabelConfigured"], false)];
        }
    }

    /// <summary>
    /// The strip's label choices, or the placeholder when the run's procedure offers none.
    /// </summary>
    private IReadOnlyList<LabelChoice> LabelChoices => _labelChoices.Count > 0 ? _labelChoices : this.NoLabelChoices;

    private bool HasLabelChoices => _labelChoices.Count > 0;


    /// <summary>
    /// Whether the session's recorded grant set may emit a label.
    /// </summary>
    internal static bool MayEmitLabels(LocalPermission permitted)
        => (permitted & EmitLabelPermissions) == EmitLabelPermissions;
    private bool CanEmitLabels => MayEmitLabels(Gate.EffectivePermissions);
    private bool DrawsRunStrip => CanExportData || CanEmitLabels || CanManageHistories;
    /// <summary>
    /// CanGenerateLabel requires an available chosen choice. When the chosen id matches no choice,
    /// SelectedLabelChoice is null and the label button stays disabled.
    /// </summary>
    private bool CanGenerateLabel
    {
        get
        {
            return CanGenerateReport
                && !StationReadOnly
                && HasLabelChoices
                && SelectedLabelChoice?.Available == true;
        }
    }
    /// <summary>
    /// The reasons are checked in order: no choices, then no finished run, then station refusal,
    /// then a template that is gone. The tooltip shows the first one that applies.
    /// </summary>
    private string LabelButtonTooltip
        => !HasLabelChoices ? L["Histories_NoLabelForProcedure"]
            : !CanGenerateReport ? L["Histories_PickFinishedRun"]
                // The station's refusal reason while it is read-only.
                : StationRefusal
                    ?? L[SelectedLabelChoice?.Available == false ? "Histories_LabelTemplateGone" : "Histories_NewLabelPurpose"];

    /// <summary>The currently chosen label choice.</summary>
    private LabelChoice? SelectedLabelChoice
        => _labelChoices.FirstOrDefault(choice => choice.Id == _labelCommandId);

    /// <summary>Choice tooltip, or null when enabled.</summary>
    private string? LabelChoiceTooltip(LabelChoice choice)
    {
        if (!choice.Available)
        {
            return L["Histories_LabelChoiceGone"].Value;
        }

        return null;
    }

    /// <summary>Prime the label-template cache for the procedure choices.</summary>
    private async Task LoadLabelTemplatesAsync()
    {
        try { await Labels.GetTemplatesAsync(); }
        catch (Exception failure)
        {
            Feed.Report(L["Histories_LabelTemplatesUnavailable", Refused(failure)], isError: true);
        }
    }

    /// <summary>
    /// The strip's label choices: the procedure label, then each label command of
    /// the run's procedure, completion-triggered commands first. A choice is available only when
    /// its template exists and carries printer commands. A run whose procedure no model knows
    /// yields no choice.
    /// </summary>
    private void LoadLabelChoices(DaqSession session, IReadOnlyList<ProcessModel> models)
    {
        // The selection is reset before the lookup, so a command id from the previously open run
        // can never stay chosen against this run's choices.
        _labelChoices.Clear();
        _labelCommandId = null;
        try
        {
            // The first model that knows the session's procedure wins. When several models share a
            // procedure id, only the earliest model in the list supplies the commands.
            var processed = models
                .Select(model => (model, procedure: model.FindProcedure(session.ProcedureId)))
                .FirstOrDefault(found => found.procedure is not null);
            // Returning with no choices leaves the strip on NoLabelChoices. HasLabelChoices is
            // then false, and the button tooltip explains that the procedure has no label.
            if (processed.procedure is not { } procedure)
            {
                return;
            }
            var commands = processed.model.CommandsFor(procedure)
                .Where(pair => pair.Command.Kind == ProcessActionKind.Label)
                .ToList();
            // A procedure with no label commands yields no choices at all, not even the procedure
            // label.
            if (commands.Count == 0)
            {
                return;
            }
            var templates = Labels.GetCachedTemplates();
            _labelChoices.Add(new LabelChoice(null, L["Histories_ProcedureLabel"], true));
            // Completion-triggered commands sort before all the rest. OrderBy is stable, so within
            // each group the procedure's own command order is kept.
            foreach (var (action, command) in commands
                .OrderBy(entry => entry.Command.Trigger == ProcessActionTrigger.Completion ? 0 : 1)
                .Select(entry => (entry.Action, entry.Command)))
            {
                var template = command.LabelTemplateId is { } templateId
                    ? templates.FirstOrDefault(candidate => candidate.Id == templateId)
                    : null;
                // The trigger phrase is added only when the action holds more than one label
                // command. Otherwise two choices from the same action would read the same.
                var name = action.OrderedCommands.Count(sibling => sibling.Kind == ProcessActionKind.Label) > 1
                    ? L["Histories_LabelAtTrigger", action.Name, TriggerText(command.Trigger, L)].Value
                    : action.Name;
                _labelChoices.Add(new LabelChoice(
                    command.Id,
                    template is null ? L["Histories_LabelNoTemplate", name]
                        : !template.HasPrinterCommands ? L["Histories_LabelNoCommands", name, template.Name]
                        : L["Histories_LabelWithTemplate", name, template.Name],
                    template?.HasPrinterCommands == true));
            }
            // The procedure label takes the availability of the first label command's choice.
            if (_labelChoices is [_, { } firstCommand, ..] && _labelChoices[0] is { } kind)
            {
                _labelChoices[0] = kind with { Available = firstCommand.Available };
            }
        }
        catch (Exception failure)
        {
            // If anything throws, all choices are dropped, including a procedure label already
            // added. LabelChoices then falls back to the placeholder, and CanGenerateLabel stays
            // false.
            _labelChoices.Clear();
            Feed.Report(L["Histories_LabelOptionsUnavailable", Refused(failure)], isError: true);
        }
    }

    /// <summary>The trigger phrase for choice labels.</summary>
    private static string TriggerText(ProcessActionTrigger trigger, IStringLocalizer text)
        => text[trigger == ProcessActionTrigger.Start ? "Histories_TriggerStart" : "Histories_TriggerCompletion"];

    // ---- state ----

    private DaqSession? _selectedHistory;
    private DateTimeOffset? _runStart;
    private DaqHistory? _runHistory;
    // How many quoted characters a row's comment glyph's hover tooltip shows before its
    // ellipsis.
    private const int CommentQuoteLength = 60;

    /// <summary>Runs shown on the current page (<see cref="PageSize"/>-bounded).</summary>
    private IReadOnlyList<DaqSession> PageRuns => _runs;

    /// <summary>Total runs matching the live filter, for prev/next and the indicator.</summary>
    private int MatchCount => _matchCount;

    /// <summary>The unit dropdown's options: the wildcard entry, then the real units.</summary>
    private IReadOnlyList<IdOption> UnitFilters
    {
        get
        {
            var list = new List<IdOption> { new((Guid?)null, L["Histories_AllUnits"]) };
            list.AddRange(_unitOptions);
            return list;
        }
    }

    private IReadOnlyList<ResponsibleOption> ResponsibleFilters
    {
        get
        {
            var list = new List<ResponsibleOption> { new("", L["Histories_AllResponsibles"], null) };
            list.AddRange(_responsibleOptions);
            return list;
        }
    }

    /// <summary>
    /// Every filter setter triggers a reload, including one that writes back the same value.
    /// </summary>
    private string FilterText { get => _filterText; set { _filterText = value; OnFilterChanged(); } }
    private string FilterVerdict { get => _filterVerdict; set { _filterVerdict = value; OnFilterChanged(); } }
    private string FilterState { get => _filterState; set { _filterState = value; OnFilterChanged(); } }
    private Guid? FilterUnitId { get => _filterUnitId; set { _filterUnitId = value; OnFilterChanged(); } }
    /// <summary>
    /// A null from the bound dropdown is stored as the empty key. That key is the "all
    /// responsibles" wildcard, so HasActiveFilters can test its Length.
    /// </summary>
    private string FilterResponsible { get => _filterResponsible; set { _filterResponsible = value ?? ""; OnFilterChanged(); } }
    /// <summary>
    /// An unknown or empty key finds no option, so the started-by filter becomes null and matches
    /// every operator.
    /// </summary>
    private RunActor? FilterStartedBy =>
        _responsibleOptions.FirstOrDefault(option => option.Key == _filterResponsible)?.Actor;
    private string FilterFrom { get => _filterFrom; set { _filterFrom = value; OnFilterChanged(); } }
    private string FilterTo { get => _filterTo; set { _filterTo = value; OnFilterChanged(); } }

    /// <summary>
    /// The verdict and state filters count as active only when they differ from the first entry of
    /// their lists. That first entry must be the unfiltered key.
    /// </summary>
    private bool HasActiveFilters =>
        !string.IsNullOrWhiteSpace(_filterText)
        || _filterVerdict != VerdictFilters[0]
        || _filterState != StateFilters[0]
        || _filterUnitId.HasValue
        || _filterResponsible.Length > 0
        || !string.IsNullOrWhiteSpace(_filterFrom)
        || !string.IsNullOrWhiteSpace(_filterTo);

    /// <summary>
    /// Every filter change goes back to the first page. An offset left over from the previous
    /// filter could land beyond the new match count and show an empty page.
    /// </summary>
    private void OnFilterChanged()
    {
        _page = 0;
        // Fire-and-forget off the raced native change; StateHasChanged after.
        _ = ReloadAsync();
    }


    /// <summary>
    /// The reload runs fire-and-forget from a property setter. It re-renders through InvokeAsync so
    /// the refresh that follows the await stays on the component's context.
    /// </summary>
    private async Task ReloadAsync()
    {
        await RefreshAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Builds the query from the live filter controls.</summary>
    private DaqSessionQuery BuildQuery() => new()
    {
        TextSearch = _filterText,
        Verdict = VerdictFilterValue(_filterVerdict),
        States = StateFilterValues(_filterState),
        UnitId = _filterUnitId,
        StartedBy = FilterStartedBy,
        StartedFrom = RangeStart(_filterFrom),
        StartedBefore = RangeEnd(_filterTo),
        Offset = _page * PageSize,
        Limit = PageSize,
    };

    /// <summary>
    /// The verdict filter's RESOLVED value: each filter key maps to its own
    /// stored verdict, <see cref="RunVerdict.None"/> included as a first-class value; any other
    /// key means unfiltered. A pure function so tests can pin it.
    /// </summary>
    internal static RunVerdict? VerdictFilterValue(string? filter) => filter switch
    {
        "Histories_VerdictOk" => RunVerdict.Ok,
        "Histories_VerdictNok" => RunVerdict.Nok,
        "Histories_VerdictIndeterminate" => RunVerdict.Indeterminate,
        "Histories_VerdictNone" => RunVerdict.None,
        _ => null,
    };

    /// <summary>
    /// The state filter's RESOLVED values: running is two states the database
    /// holds apart (running + resumed), so choosing "Running" resolves to BOTH; any other key
    /// means unfiltered.
    /// </summary>
    internal static IReadOnlyList<DaqSessionState> StateFilterValues(string? filter) => filter switch
    {
        "Histories_StateRunning" => [DaqSessionState.Running, DaqSessionState.Running],
        "Histories_StateHeld" => [DaqSessionState.Held],
        "Histories_StateCompleted" => [DaqSessionState.Completed],
        "Histories_StateAborted" => [DaqSessionState.Aborted],
        "Histories_StateFailed" => [DaqSessionState.Failed],
        _ => [],
    };
}
