/*
 * Renders one unit's process view as a column of cards and drives the operator's staging, run
 * commands and quick actions for that unit. Each parameter set goes through Rebuild, which first
 * compares the Model, Unit, View and Screens references and then a card-layout signature. Only
 * when the signature changes does it dispose the hosted card view models and create new ones
 * through the component catalog. After the first render a LiveTick loop calls PumpLive every 200
 * or 400 ms to refresh those view models from the logic address space, then re-renders. Staging
 * and gate events re-render through InvokeAsync, and DisposeAsync unsubscribes them, stops the
 * tick and disposes the hosted view models.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class UnitViewPanel : ComponentBase, IAsyncDisposable
{
    // The parameter references the panel last derived from: unchanged references
    // skip the rebuild.
    private (ProcessModel Model, Unit Unit, ProcessView View,
        IReadOnlyList<DashboardDefinition> Screens) _derivedFrom;

    /// <summary>
    /// The five lifecycle commands, in the order the run card receives them; LifecycleCommandsFor
    /// returns this same array for a streaming or unknown mode.
    /// </summary>
    private static readonly ProcessRunCommand[] Lifecycle =
    [
        ProcessRunCommand.Start,
        ProcessRunCommand.Stop,
        ProcessRunCommand.Abort,
        ProcessRunCommand.Hold,
        ProcessRunCommand.Resume
    ];

    /// The commands a non-streaming process does not offer. The domain's run commands hold no
    /// window commands (next, next cycle, previous cycle), so none is dropped.
    private static readonly ProcessRunCommand[] WindowCommands = [];

    /// <summary>Resource key for the not-cycling readout.</summary>
    private const string NoCycleKey = "UnitView_NotCycling";

    /// <summary>Resource key for a sequential metadata preview that cannot be
    /// computed yet.</summary>
    private const string NoSequentialPreviewKey = "UnitView_ReservedAtStart";

    /// <summary>
    /// Hosted view models of the built-in cards. Each is null when the view does not enable its
    /// card or the catalog yields a placeholder; _interlock follows the model's interlock flag
    /// instead of the view.
    /// </summary>
    private Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.CommentTimelineComponentViewModel? _comments;
    private Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.OccurrenceListComponentViewModel? _occurrences;
    private Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.LineChartComponentViewModel? _chart;
    private Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.InterlockStatusComponentViewModel? _interlock;

    /// <summary>
    /// Cancels the running tick loop; replaced on each StartTicking and disposed in DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _tickCts;
    /// <summary>
    /// Kept so DisposeAsync can remove the same delegate instance it added to Gate.Changed.
    /// </summary>
    private EventHandler? _gateHandler;
    /// <summary>
    /// Last staging or command failure shown on the run card; cleared before each new attempt and
    /// on a switch to another unit.
    /// </summary>
    private string? _commandRefusal;

    /// <summary>
    /// Builds hosted card view models from a kind name and serialized properties.
    /// </summary>
    [Inject] private ComponentCatalog Catalog { get; set; } = null!;

    /// <summary>
    /// Its MutationBlockReason refuses staging and run commands before they reach the console.
    /// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;

    /// <summary>
    /// Handed to every hosted view model so card values format under the panel's localization.
    /// </summary>
    [Inject] private Lab.Desktop.Domain.Features.Settings.Abstractions.ILocalizationService Localization { get; set; } = null!;

    /// <summary>
    /// The panel's own text, also passed as the localizer to the static refusal helpers.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>The screens' own catalog, used for the command authorization of
    /// the hosted cards.</summary>
    [Inject] private IStringLocalizer<DashboardStrings> ScreenText { get; set; } = null!;

    /// <summary>
    /// Shared vocabulary, used for the "none" staging option and for refusal text.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;

    /// <summary>
    /// Second catalog ProcedureRefusalText reads when it turns an exception into refusal text.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;

    /// <summary>
    /// Read by every hosted view model's UpdateLive on each pump.
    /// </summary>
    [Inject] private ILogicAddressSpace AddressSpace { get; set; } = null!;

    /// <summary>
    /// Assigned to every hosted command card in ApplyCommanding.
    /// </summary>
    [Inject] private ILogicRuntime Runtime { get; set; } = null!;

    /// <summary>
    /// Supplies the run permission, the device refusal and the current operator; its Changed event
    /// rebinds command cards and re-renders.
    /// </summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;

    /// <summary>
    /// Source of unit busy and blocked state, active session, evaluation evidence, metadata
    /// counters and the quick-action operations.
    /// </summary>
    [Inject] private IProcessService Procedures { get; set; } = null!;

    /// <summary>
    /// Holds the staged procedure and field values per unit and checks, refuses and executes run
    /// commands.
    /// </summary>
    [Inject] private IProcessRunConsole Console { get; set; } = null!;

    /// <summary>
    /// Only ServesRemoteClients is read, to pick the tick interval.
    /// </summary>
    [Inject] private WebHostOptions Options { get; set; } = null!;

    /// <summary>
    /// Receives quick-action outcomes, with the second argument true for failures.
    /// </summary>
    [Inject] private IActionFeed Feed { get; set; } = null!;

    /// <summary>
    /// Rebuild compares parameters by reference, so a model changed in place and passed again as
    /// the same instance does not refresh the libraries or the hosted cards.
    /// </summary>
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = null!;

    [Parameter, EditorRequired] public Unit Unit { get; set; } = null!;

    [Parameter, EditorRequired] public ProcessView View { get; set; } = null!;

    /// <summary>The dashboards a screen card embeds.</summary>
    [Parameter]
    public IReadOnlyList<DashboardDefinition> Screens { get; set; } = [];

    /// <summary>
    /// The cards the view enabled at the last build, filtered again at render time by HasContent.
    /// </summary>
    private IReadOnlyList<ProcessViewCard> _enabled = [];
    /// <summary>
    /// Every view model Create produced; the panel owns them, pumps them each tick and disposes
    /// them on rebuild and disposal.
    /// </summary>
    private readonly List<ComponentViewModel> _hosted = [];

    /// <summary>Resolved screens by source screen id: the source reference
    /// validates the entry, so a replaced screen resolves again while the
    /// unchanged screens keep their instances.</summary>
    private readonly Dictionary<Guid, (DashboardDefinition Source, DashboardDefinition Resolved)>
        _screens = [];

    // The signature the hosted cards were last built for.
    private (Guid ModelId, Guid UnitId, string Cards, string Chart, bool Interlock) _built
        = (Guid.Empty, Guid.Empty, string.Empty, string.Empty, false);

    /// <summary>
    /// Name-sorted copies of the model's libraries, refilled by ReadModelLibraries whenever a
    /// parameter reference changes.
    /// </summary>
    private IReadOnlyList<Datalog> _datalogs = [];
    private IReadOnlyList<EvaluationDefinition> _evaluations = [];
    private IReadOnlyList<Recipe> _instantRecipes = [];
    private IReadOnlyList<IdOption> _stagingOptions = [];

    /// <summary>
    /// Read afresh on each render; Gate.Changed triggers the re-render that picks up a new value.
    /// </summary>
    private bool CanOperate => Gate.Can(LocalPermission.ProcessRun);

    private bool UnitBusy => Procedures.IsUnitBusy(Unit.Id);

    private string? UnitExecutionBlockReason => Procedures.GetUnitExecutionBlockReason(Unit.Id);

    private bool UnitExecutionBlocked => UnitExecutionBlockReason is not null;

    /// <summary>
    /// A device refusal from the gate takes precedence over the runtime's own block reason.
    /// </summary>
    private string? RuntimeOperationBlockReason =>
        Gate.DeviceRefusal ?? Procedures.GetRuntimeOperationBlockReason();

    private bool RuntimeOperationBlocked => RuntimeOperationBlockReason is not null;

    /// <summary>
    /// Staging shares the runtime block only; a unit execution block does not stop staging.
    /// </summary>
    private string? StageBlockReason => RuntimeOperationBlockReason;

    /// <summary>
    /// Returns the first reason that applies, in this order: unit execution block, runtime block,
    /// unit busy, action running, incomplete selection; null means nothing blocks. For example, no
    /// block reasons, unitBusy true and an action in progress give the busy text, not the running
    /// text.
    /// </summary>
    internal static string? SessionQuickActionRefusal(string? unitExecutionBlockReason,
        string? runtimeOperationBlockReason, bool unitBusy, bool actionInProgress, bool selectionComplete,
        string pickFirstKey, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return unitExecutionBlockReason
            ?? runtimeOperationBlockReason
            ?? (unitBusy ? text["UnitView_UnitBusy"].Value : null)
            ?? (actionInProgress ? text["UnitView_CommandRunning"].Value : null)
            ?? (selectionComplete ? null : text[pickFirstKey].Value);
    }

    /// <summary>
    /// Same chain as the session variant without the busy step, because applying a recipe does not
    /// reserve the unit; the pick prompt is always the recipe one.
    /// </summary>
    internal static string? RecipeQuickActionRefusal(string? unitExecutionBlockReason,
        string? runtimeOperationBlockReason, bool actionInProgress, bool selectionComplete, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return unitExecutionBlockReason
            ?? runtimeOperationBlockReason
            ?? (actionInProgress ? text["UnitView_CommandRunning"].Value : null)
            ?? (selectionComplete ? null : text["UnitView_PickRecipeFirst"].Value);
    }

    /// <summary>
    /// Mirrors SessionQuickActionRefusal plus canOperate, which has no refusal text of its own;
    /// without the run permission this is false even when the refusal is null.
    /// </summary>
    internal static bool CanRunSessionQuickAction(bool canOperate, bool unitBusy, bool unitExecutionBlocked,
        bool runtimeOperationBlocked, bool actionInProgress, bool selectionComplete) =>
        canOperate && !unitBusy && !unitExecutionBlocked && !runtimeOperationBlocked && !actionInProgress &&
        selectionComplete;

    /// <summary>
    /// Recipe counterpart: the unit being busy does not stop a recipe apply.
    /// </summary>
    internal static bool CanRunRecipeQuickAction(bool canOperate, bool unitExecutionBlocked,
        bool runtimeOperationBlocked, bool actionInProgress, bool selectionComplete) =>
        canOperate && !unitExecutionBlocked && !runtimeOperationBlocked && !actionInProgress && selectionComplete;

    /// <summary>
    /// Snapshots the model's libraries sorted by name, so pickers list them alphabetically and the
    /// first-item defaults in Rebuild follow that order.
    /// </summary>
    private void ReadModelLibraries()
    {
        _datalogs = [.. Model.Datalogs.OrderBy(d => d.Name)];
        _evaluations = [.. Model.Evaluations.OrderBy(e => e.Name)];
        _instantRecipes = [.. Model.Recipes
            .Where(r => r.Kind == RecipeKind.Instant)
            .OrderBy(r => r.Name)];
        // The leading option carries a null id so the operator can clear the staged procedure.
        _stagingOptions =
        [
            new IdOption(null, UnsetNames.None(Vocabulary)),
            .. Model.Procedures.OrderBy(procedure => procedure.Name)
                .Select(procedure => new IdOption(procedure.Id, procedure.Name))
        ];
    }

    private IReadOnlyList<Datalog> Datalogs => _datalogs;

    private IReadOnlyList<EvaluationDefinition> Evaluations => _evaluations;

    private IReadOnlyList<Recipe> InstantRecipes => _instantRecipes;

    /// <summary>
    /// Evaluations alone do not make the quick-action card appear; it needs at least one datalog or
    /// one instant recipe, and the run permission.
    /// </summary>
    private bool HasQuickActions => CanOperate && (Datalogs.Count > 0 || InstantRecipes.Count > 0);

    /// <summary>
    /// Subscriptions made here are removed in DisposeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        Console.StagedChanged += OnStagedChanged;
        // Gate changes may arrive off the renderer's context, so the rebind and re-render run
        // through InvokeAsync.
        _gateHandler = (_, _) => InvokeAsync(() => { ApplyCommanding(); StateHasChanged(); });
        Gate.Changed += _gateHandler;
    }

    /// <summary>
    /// Every parameter set funnels into Rebuild, which decides how much to redo.
    /// </summary>
    protected override void OnParametersSet() => Rebuild();

    /// <summary>
    /// True only when all four parameters are the very instances the last derivation used.
    /// </summary>
    private bool DerivedFromCurrentSources =>
        ReferenceEquals(Model, _derivedFrom.Model) &&
        ReferenceEquals(Unit, _derivedFrom.Unit) &&
        ReferenceEquals(View, _derivedFrom.View) &&
        ReferenceEquals(Screens, _derivedFrom.Screens);

    /// <summary>
    /// Rederives the panel from its parameters in two stages: reference changes reread the
    /// libraries, and a changed card signature recreates the hosted view models.
    /// </summary>
    private void Rebuild()
    {
        if (DerivedFromCurrentSources)
        {
            return;
        }
        // Resolved screens are bound to the model and unit they were resolved for.
        if (!ReferenceEquals(Model, _derivedFrom.Model) || !ReferenceEquals(Unit, _derivedFrom.Unit))
        {
            _screens.Clear();
        }
        // Recorded before the signature check, so a later call with the same references returns at
        // the first guard even when the signature matched.
        _derivedFrom = (Model, Unit, View, Screens);
        ReadModelLibraries();
        // The view's enabled cards, given the ids of the screens this panel can embed.
        var enabled = View.EnabledCards(ScreenIds);
        var signature = BuildSignature(Model, Unit, View.Id, enabled);
        // An equal signature means the same unit, view, card keys, chart and interlock flag, so
        // the existing hosted view models stay alive and keep their state.
        if (signature.Equals(_built))
        {
            return;
        }
        // The signature's first element holds the unit id, so "identity" here means a switch to
        // another unit: only then are the refusal and the quick-action selections reset; the
        // cached screens also drop on any new model or unit reference. A view or card change
        // alone keeps them.
        var identityChanged = signature.ModelId != _built.ModelId;
        // The previous signature was read for identityChanged above, so this update must follow
        // it.
        _built = signature;
        _enabled = enabled;
        // Old view models are disposed before the new ones are created, and ApplyCommanding runs
        // only after all of them are hosted.
        ComponentViewModel.DisposeAll(_hosted);
        _hosted.Clear();

        // Only cards the view displays are built.
        _comments = Host<CommentTimelineComponentViewModel>(ProcessViewCardKind.Comments, "CommentTimeline",
            ComponentCatalog.Serialize(new CommentTimelineProperties { Unit = Unit.Id.ToString() }));
        _occurrences = Host<OccurrenceListComponentViewModel>(ProcessViewCardKind.Occurrences, "OccurrenceList",
            ComponentCatalog.Serialize(new OccurrenceListProperties { Unit = Unit.Id.ToString() }));
        _chart = Host<LineChartComponentViewModel>(ProcessViewCardKind.ChannelChart, "LineChart",
            ComponentCatalog.Serialize(ChartProperties()));
        // The interlock status does not depend on the view's cards; it is created whenever the
        // model enables the stop interlock.
        _interlock = Model.StopInterlockEnabled
            ? Create<InterlockStatusComponentViewModel>("InterlockStatus",
                ComponentCatalog.Serialize(new InterlockStatusProperties { Unit = Unit.Id.ToString() }))
            : null;
        ApplyCommanding();

        if (identityChanged)
        {
            _commandRefusal = null;
            _screens.Clear();
            // Defaults each quick-action selection to the first entry in name order, or null when
            // the library is empty, which leaves the action disabled with a pick prompt.
            _snapshotDatalogId = Datalogs.FirstOrDefault()?.Id;
            _evaluateDatalogId = Datalogs.FirstOrDefault()?.Id;
            _evaluationId = Evaluations.FirstOrDefault()?.Id;
            _recipeId = InstantRecipes.FirstOrDefault()?.Id;
        }
        // Fills the new view models once right away; its returned failure is not used here, and
        // the next tick pumps again.
        PumpLive();
    }

    /// <summary>Ids of the screens this panel can embed.</summary>
    private IReadOnlyList<Guid> ScreenIds => [.. Screens.Select(screen => screen.Id)];

    /// <summary>The view's card layout signature: the unit and view ids, the card
    /// keys, the chart signature and the interlock flag.</summary>
    internal static (Guid ModelId, Guid UnitId, string Cards, string Chart, bool Interlock)
        BuildSignature(ProcessModel model, Unit unit, Guid viewId, IEnumerable<ProcessViewCard> enabled) =>
        (unit.Id, viewId, string.Join('|', enabled.Select(CardKey)),
            ChannelChartAppearance.UnitChartSignature(model, unit), model.StopInterlockEnabled);

    /// <summary>
    /// A built-in card keys as "c" plus its kind, such as "cComments"; a screen keys as "s", its id
    /// in 32 hex digits, ":" and its height, so a height change alters the signature and forces a
    /// rebuild.
    /// </summary>
    private static string CardKey(ProcessViewCard card) =>
        !card.IsScreen ? $"c{card.Card}" : $"s{card.ScreenId:N}:{card.ResolvedHeightPx}";

    /// <summary>
    /// Cards the view enables but that have nothing to show are left out at render time, not at
    /// build time.
    /// </summary>
    private IEnumerable<ProcessViewCard> VisibleCards => _enabled.Where(HasContent);

    /// <summary>
    /// Decides per render whether an enabled card has anything to show; kinds not listed always
    /// show.
    /// </summary>
    private bool HasContent(ProcessViewCard card)
    {
        if (card.IsScreen) // unresolved or emptied screens leave the surface
        {
            var screen = SourceScreen(card);
            return screen is not null && screen.Components.Count > 0;
        }
        return card.Card switch
        {
            ProcessViewCardKind.QuickActions => HasQuickActions,
            // Only readable channels chart; a unit with none loses the card.
            ProcessViewCardKind.ChannelChart => _chart is not null &&
                Model.Channels.Any(channel => channel.Role.IsReadable()),
            ProcessViewCardKind.Staging => HasStagingFields,
            ProcessViewCardKind.Comments => _comments is not null,
            ProcessViewCardKind.Occurrences => _occurrences is not null,
            _ => true
        };
    }

    /// <summary>
    /// Matches by id against the current Screens; null when the card names a screen that is no
    /// longer passed in.
    /// </summary>
    private DashboardDefinition? SourceScreen(ProcessViewCard card) =>
        Screens.FirstOrDefault(screen => screen.Id == card.ScreenId);

    /// <summary>
    /// Returns the screen resolved for this model and unit, reusing the cached result while the
    /// source instance is unchanged. It is called while rendering, so it fills the cache on first
    /// use.
    /// </summary>
    private DashboardDefinition? ResolvedScreen(ProcessViewCard card)
    {
        var source = SourceScreen(card);
        if (source is null)
        {
            return null;
        }
        // Reference equality on the source means a new instance under the same id is resolved
        // again, even if its content is equal.
        if (_screens.TryGetValue(source.Id, out var cached) &&
            ReferenceEquals(cached.Source, source))
        {
            return cached.Resolved;
        }
        // Resolution is specific to Model and Unit, which is why Rebuild clears the cache when
        // either reference changes.
        var resolved = ProcessWorkspaceState.ScreenFor(Model, Unit, source);
        _screens[source.Id] = (source, resolved);
        return resolved;
    }

    /// <summary>The staging card shows while nothing is staged or the staged
    /// procedure has metadata fields.</summary>
    private bool HasStagingFields =>
        StagedProcedure?.OrderedMetadataFields.Count is null or > 0;

    /// <summary>
    /// Also feeds BuildSignature, whose chart signature comes from the same model and unit, so
    /// chart changes force a rebuild.
    /// </summary>
    private LineChartProperties ChartProperties() =>
        ChannelChartAppearance.UnitChart(Model, Unit);

    /// <summary>Host a card's view model only when the view enables that card.</summary>
    private TViewModel? Host<TViewModel>(ProcessViewCardKind card, string kind, string propertiesJson)
        where TViewModel : ComponentViewModel
    {
        // Cards the view does not enable get no view model at all and render nothing.
        if (!_enabled.Any(row => row.Card == card))
            return null;
        return Create<TViewModel>(kind, propertiesJson);
    }

    private TViewModel? Create<TViewModel>(string kind, string propertiesJson) where TViewModel : ComponentViewModel
    {
        // The catalog may return a placeholder when the kind does not resolve; the type test below
        // catches that.
        ComponentViewModel model = Catalog.CreateResolvedOrPlaceholderViewModel(
            new DashboardComponent { Kind = kind, PropertiesJson = propertiesJson });
        if (model is not TViewModel typed)
        {
            // The kind resolved to a placeholder; discard it.
            ComponentViewModel.DisposeAll([model]);
            return null;
        }
        // Hosted cards format under the panel's localization.
        typed.Localization = Localization;
        // Registering here makes the panel responsible for pumping and disposing the view model.
        _hosted.Add(typed);
        return typed;
    }

    /// <summary>
    /// Binds the hosted command cards to the runtime and the operator's command authorization.
    /// </summary>
    private void ApplyCommanding()
    {
        // Only command cards get the runtime and authorization; it is called after each build and
        // on every gate change, so permission changes reach existing cards.
        foreach (var vm in _hosted.OfType<CommandComponentViewModel>())
        {
            vm.Runtime = Runtime;
            Lab.Desktop.Web.Components.Runtime.DashboardCommandAuthorization.Bind(
                vm, Lab.Desktop.Web.Components.Runtime.DashboardCommandSurface.Process, Gate, ScreenText);
        }
    }

    // The selections the staging and execution cards work on.
    private Procedure? StagedProcedure =>
        Console.Staged(Unit.Id).ProcedureId is { } id ? Model.FindProcedure(id) : null;

    /// <summary>
    /// Null when nothing is staged or the staged id is not in this model.
    /// </summary>
    private ProcessMode? StagedMode => StagedProcedure?.Mode;

    /// <summary>
    /// Example: no running session and a staged Temporal procedure give Temporal; with neither,
    /// null, which shows cycles and all five commands.
    /// </summary>
    private ProcessMode? ActiveMode => AdaptedMode(Procedures.FindActiveMode(Unit.Id), StagedMode);

    /// <summary>
    /// The running session's mode wins; otherwise the staged procedure's mode.
    /// </summary>
    internal static ProcessMode? AdaptedMode(ProcessMode? runningMode, ProcessMode? stagedMode) =>
        runningMode ?? stagedMode;

    /// <summary>
    /// The lifecycle commands offered for the mode: a non-streaming process
    /// drops the window commands.
    /// </summary>
    internal static IReadOnlyList<ProcessRunCommand> LifecycleCommandsFor(ProcessMode? mode) =>
        mode is null or ProcessMode.Temporal
            ? Lifecycle
            : [.. Lifecycle.Where(command => !WindowCommands.Contains(command))];

    /// <summary>
    /// Only a streaming process, or one of unknown mode, shows a cycle readout.
    /// </summary>
    internal static bool ShowsCycle(ProcessMode? mode) => mode is null or ProcessMode.Temporal;

    private IReadOnlyList<IdOption> StagingOptions => _stagingOptions;

    /// <summary>
    /// Read straight from the console on each render, so it reflects staging done elsewhere.
    /// </summary>
    private Guid? StagedProcedureId => Console.Staged(Unit.Id).ProcedureId;

    /// <summary>
    /// Staging needs the operate permission and an unblocked runtime.
    /// </summary>
    private bool CanStage => CanOperate && !RuntimeOperationBlocked;

    /// <summary>
    /// Stages a procedure, or clears staging for a null id, for this unit; failures end up in
    /// _commandRefusal instead of propagating to the renderer.
    /// </summary>
    private async Task StageAsync(Guid? procedureId)
    {
        if (!CanStage)
        {
            return;
        }
        // The station-wide mutation block is checked after the local checks and shown as the
        // refusal instead of being attempted.
        var mutationRefusal = StationMutations.MutationBlockReason;
        if (mutationRefusal is not null)
        {
            _commandRefusal = mutationRefusal;
            return;
        }
        try
        {
            // Cleared before awaiting so an earlier failure does not linger beside a successful
            // attempt.
            _commandRefusal = null;
            await Console.StageProcedureAsync(Unit.Id, procedureId);
        }
        catch (Exception ex)
        {
            // Staging reports the innermost exception's message directly, unlike ExecuteAsync,
            // which goes through RefusalText.
            _commandRefusal = ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Requires the run permission, no device refusal, and the console's own consent for this
    /// command on this unit.
    /// </summary>
    private bool CanExecute(ProcessRunCommand command) =>
        CanOperate && Gate.DeviceRefusal is null && Console.CanExecute(Unit.Id, command);

    /// <summary>
    /// Without the run permission no reason is given per command; the role notice covers that case.
    /// </summary>
    private string? CommandRefusal(ProcessRunCommand command) =>
        CanOperate ? Gate.DeviceRefusal ?? Console.RefusalReason(Unit.Id, command) : null;

    /// <summary>
    /// With no signed-in operator both id and name are null.
    /// </summary>
    private RunActor Actor => RunActor.ForUser(Gate.Operator?.Id, Gate.Operator?.DisplayName);

    /// <summary>
    /// Executes a lifecycle command under the same checks as the button state, then the mutation
    /// block; failures become _commandRefusal.
    /// </summary>
    private async Task ExecuteAsync(ProcessRunCommand command)
    {
        if (!CanExecute(command))
        {
            return;
        }
        var mutationRefusal = StationMutations.MutationBlockReason;
        if (mutationRefusal is not null)
        {
            _commandRefusal = mutationRefusal;
            return;
        }
        try
        {
            _commandRefusal = null;
            // "Operator" is passed as the command source, together with the acting user.
            await Console.ExecuteAsync(Unit.Id, command, "Operator", Actor);
        }
        catch (Exception ex)
        {
            _commandRefusal = RefusalText(ex);
        }
    }

    /// <summary>
    /// Falls back to the innermost exception's message when ProcedureRefusalText has no text for
    /// the exception.
    /// </summary>
    private string RefusalText(Exception exception) =>
        ProcedureRefusalText.Of(exception, LayerText, Vocabulary) ?? exception.GetBaseException().Message;

    private DaqSessionState? RunState => Procedures.FindActiveSession(Unit.Id)?.State;

    /// <summary>
    /// A session with no pending setpoint channels, and no session at all, both give false.
    /// </summary>
    private bool AwaitingSetpoints =>
        Procedures.FindActiveSession(Unit.Id)?.PendingSetpointChannels.Count > 0;

    /// <summary>
    /// Priority: awaiting setpoints, then the active session's state, then "Preparing" when the
    /// unit is busy without a session, otherwise idle.
    /// </summary>
    private string StateText =>
        AwaitingSetpoints
            ? L["UnitStatus_WaitingSetpoints"]
            : RunState is { } state
                ? HistoriesPanel.StateText(state, L)
                : L[UnitBusy ? "UnitView_Preparing" : "UnitView_Idle"];

    /// <summary>
    /// The cycle position of a cyclic active session; otherwise the
    /// not-cycling text.
    /// </summary>
    private string CycleText
    {
        get
        {
            var session = Procedures.FindActiveSession(Unit.Id);
            // Index is zero-based, so index 2 of a count of 5 passes 3 and 5 to the resource text.
            return session is { IsCyclic: true }
                ? L["UnitView_CycleOf", session.CurrentCycleIndex + 1, session.CycleCount]
                : L[NoCycleKey];
        }
    }

    /// <summary>The cycle readout, only where the active mode shows cycles.</summary>
    private string? CycleReadout => ShowsCycle(ActiveMode) ? CycleText : null;

    /// <summary>
    /// Evaluation evidence wins over the active session's verdict; with neither, RunVerdict.None.
    /// </summary>
    private string VerdictText =>
        HistoriesPanel.VerdictLabel(
            Procedures.FindEvaluationEvidence(Unit.Id)?.Verdict ??
            Procedures.FindActiveSession(Unit.Id)?.Verdict ?? RunVerdict.None, L);

    /// <summary>True when no session is active and evaluation evidence of the
    /// last run exists.</summary>
    private bool VerdictOfLastRun =>
        Procedures.FindActiveSession(Unit.Id) is null &&
        Procedures.FindEvaluationEvidence(Unit.Id) is not null;

    /// <summary>
    /// An unset field reads as an empty string.
    /// </summary>
    private string StagedFieldValue(MetadataField field) =>
        Console.Staged(Unit.Id).Fields.GetValueOrDefault(field.Name) ?? string.Empty;

    /// <summary>
    /// Writes a staged field value synchronously; ignored when staging is not allowed, and without
    /// the mutation-boundary check StageAsync applies.
    /// </summary>
    private void SetStagedField(MetadataField field, string value)
    {
        if (!CanStage)
        {
            return;
        }
        Console.SetStagedField(Unit.Id, field.Name, value);
    }

    /// <summary>
    /// The value the next run of the staged procedure would use for this
    /// field's sequential counter; see <see cref="SequentialMetadataFormatter"/>.
    /// </summary>
    private string SequentialPreviewFor(MetadataField field) =>
        StagedProcedure is { } procedure ? SequentialPreview(procedure, field) : L[NoSequentialPreviewKey];

    /// <summary>
    /// Previews the next sequential value from the stored counter state; a missing counter or an
    /// InvalidOperationException from the key or formatter shows the reserved-at-start text
    /// instead.
    /// </summary>
    private string SequentialPreview(Procedure procedure, MetadataField field)
    {
        try
        {
            // The counter scope key is derived from this unit and procedure, so the same field can
            // hold separate counters per unit and procedure.
            var counterScope = field.CounterScopeKey(Unit.Id, procedure.Id);
            if (Procedures.FindMetadataCounterState(field.Id, counterScope) is not { } counter)
            {
                return L[NoSequentialPreviewKey];
            }
            // Formats with the current local time and the unit and procedure codes, so date parts
            // of the preview follow the clock.
            return SequentialMetadataFormatter.Format(field, counter.NextValue, DateTimeOffset.Now,
                Unit.Code, procedure.Code);
        }
        catch (InvalidOperationException)
        {
            return L[NoSequentialPreviewKey];
        }
    }

    /// <summary>
    /// Events for other units are ignored.
    /// </summary>
    private void OnStagedChanged(object? sender, Guid unitId)
    {
        if (unitId != Unit.Id)
        {
            return;
        }
        // Staging changes may arrive off the renderer's synchronization context.
        InvokeAsync(() => { Rebuild(); StateHasChanged(); });
    }

    /// <summary>
    /// Runs the periodic pump; the source and label are passed along with each run.
    /// </summary>
    private readonly LiveTick _tick = new(LogSource.Web, "Unit panel");

    /// <summary>
    /// Ticking starts only after the first render, so hosted cards exist and the component is
    /// interactive before updates flow.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            StartTicking();
        }
    }

    private void StartTicking()
    {
        // Cancels a previous loop so at most one loop pumps this panel.
        _tickCts?.Cancel();
        _tickCts = new CancellationTokenSource();
        TickLoopAsync(_tickCts.Token);
    }

    /// <summary>
    /// Pumps twice as often for a local client, every 200 ms, as for remote clients, every 400 ms.
    /// </summary>
    private Task TickLoopAsync(CancellationToken cancellationToken) =>
        _tick.RunAsync(TimeSpan.FromMilliseconds(Options.ServesRemoteClients ? 400 : 200),
            () => InvokeAsync(() =>
            {
                // The render happens before any rethrow, so a failing card does not stop the other
                // cards from showing fresh values.
                var failure = PumpLive();
                StateHasChanged();
                if (failure is not null)
                {
                    // Rethrows the first card failure with its original stack so the tick runner
                    // sees it.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
                }
            }), cancellationToken);

    /// <summary>
    /// Updates every hosted view model at one shared timestamp; a failing card does not stop the
    /// rest, and only the first exception is returned.
    /// </summary>
    private Exception? PumpLive()
    {
        Exception? failure = null;
        var now = DateTimeOffset.Now;
        foreach (var component in _hosted)
        {
            try
            {
                component.UpdateLive(AddressSpace, now);
                // Command cards refresh their authorization on every pass.
                if (component is CommandComponentViewModel commanding)
                {
                    commanding.RefreshAuthorization();
                }
            }
            catch (Exception exception) { failure ??= exception; }
        }
        return failure;
    }

    // Quick actions in progress: session actions reserve the unit, recipe actions do not.
    private bool _sessionActionInProgress;
    /// <summary>
    /// Two separate flags, so one session action and one recipe action can run at the same time.
    /// </summary>
    private bool _recipeActionInProgress;

    /// <summary>
    /// Runs a quick action once the guards pass, marking it in progress so the buttons disable
    /// during the await, and reports success or refusal text to the feed.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action, string success, bool reservesUnit)
    {
        // A unit-reserving action also waits for the unit to be idle; a recipe action only waits
        // for another recipe action.
        if (!CanOperate || UnitExecutionBlocked || RuntimeOperationBlocked ||
            (reservesUnit ? _sessionActionInProgress || UnitBusy : _recipeActionInProgress))
        {
            return;
        }
        // A refused write ends the action here, before any flag is set.
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed))
        {
            return;
        }
        if (reservesUnit)
        {
            _sessionActionInProgress = true;
        }
        else
        {
            _recipeActionInProgress = true;
        }
        try
        {
            // Renders the in-progress state before the action starts so the card shows it while
            // awaiting.
            await InvokeAsync(StateHasChanged);
            await action();
            Feed.Report(success, false);
        }
        catch (Exception ex)
        {
            // Failures go to the feed as errors and are not rethrown, so the panel stays usable.
            Feed.Report(RefusalText(ex), true);
        }
        finally
        {
            // The flag always clears, even after a failure, and the panel renders again.
            if (reservesUnit)
            {
                _sessionActionInProgress = false;
            }
            else
            {
                _recipeActionInProgress = false;
            }
            await InvokeAsync(StateHasChanged);
        }
    }

    // The selections the quick-action card edits.
    private Guid? _snapshotDatalogId;
    private Guid? _evaluateDatalogId;
    private Guid? _evaluationId;
    private Guid? _recipeId;

    /// <summary>
    /// The selection is complete once a datalog is picked.
    /// </summary>
    private bool CanSnapshot => CanRunSessionQuickAction(CanOperate, UnitBusy, UnitExecutionBlocked,
        RuntimeOperationBlocked, _sessionActionInProgress, _snapshotDatalogId is not null);

    /// <summary>
    /// Both a datalog and an evaluation must be picked.
    /// </summary>
    private bool CanEvaluateNow => CanRunSessionQuickAction(CanOperate, UnitBusy, UnitExecutionBlocked,
        RuntimeOperationBlocked, _sessionActionInProgress, _evaluateDatalogId is not null && _evaluationId is not null);

    private bool CanApplyRecipe => CanRunRecipeQuickAction(CanOperate, UnitExecutionBlocked,
        RuntimeOperationBlocked, _recipeActionInProgress, _recipeId is not null);

    private string? SnapshotBlockReason => SessionQuickActionRefusal(UnitExecutionBlockReason,
        RuntimeOperationBlockReason, UnitBusy, _sessionActionInProgress, _snapshotDatalogId is not null,
        "UnitView_PickDatalogFirst", L);

    /// <summary>
    /// The prompt asks for the datalog first; only with a datalog picked does it ask for the
    /// evaluation.
    /// </summary>
    private string? EvaluateNowBlockReason => SessionQuickActionRefusal(UnitExecutionBlockReason,
        RuntimeOperationBlockReason, UnitBusy, _sessionActionInProgress,
        _evaluateDatalogId is not null && _evaluationId is not null,
        _evaluateDatalogId is null ? "UnitView_PickDatalogFirst" : "UnitView_PickEvaluationFirst", L);

    private string? ApplyRecipeBlockReason => RecipeQuickActionRefusal(UnitExecutionBlockReason,
        RuntimeOperationBlockReason, _recipeActionInProgress, _recipeId is not null, L);

    /// <summary>
    /// Rechecks the guard at click time, since the selection or state may have changed since the
    /// last render.
    /// </summary>
    private Task SnapshotAsync() => CanSnapshot && _snapshotDatalogId is { } datalogId
        ? RunActionAsync(() => Procedures.SnapshotAsync(Unit.Id, datalogId, null, Actor),
            L["UnitView_SnapshotRecorded"], reservesUnit: true)
        : Task.CompletedTask;

    /// <summary>
    /// Evaluate-now is a snapshot that also names an evaluation; the plain snapshot passes null
    /// instead.
    /// </summary>
    private Task EvaluateNowAsync() => CanEvaluateNow && _evaluateDatalogId is { } datalogId &&
            _evaluationId is { } evaluationId
        ? RunActionAsync(() => Procedures.SnapshotAsync(Unit.Id, datalogId, evaluationId, Actor),
            L["UnitView_Evaluated"], reservesUnit: true)
        : Task.CompletedTask;

    private Task ApplyRecipeAsync() => CanApplyRecipe && _recipeId is { } recipeId
        ? RunActionAsync(() => Procedures.ApplyRecipeAsync(Unit.Id, recipeId),
            L["UnitView_RecipeApplied"], reservesUnit: false)
        : Task.CompletedTask;

    /// <summary>
    /// Unsubscribes first so no event queues a rebuild while the panel is being torn down.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Console.StagedChanged -= OnStagedChanged;
        if (_gateHandler is not null)
            Gate.Changed -= _gateHandler;
        if (_tickCts is not null)
        {
            // Cancels the tick loop before the view models it pumps are disposed.
            await _tickCts.CancelAsync();
            _tickCts.Dispose();
            _tickCts = null;
        }
        ComponentViewModel.DisposeAll(_hosted);
        _hosted.Clear();
        _screens.Clear();
        // Nulled so any later render finds no hosted cards.
        _comments = null;
        _occurrences = null;
        _chart = null;
        _interlock = null;
    }

    /// <summary>
    /// Sequence numbers are fixed constants per call site, as the Blazor diff expects; loop
    /// iterations reuse them and rely on SetKey to match slots.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The interlock status renders above the cards, independent of the view layout.
        if (_interlock is { } interlock)
        {
            builder.OpenComponent<Lab.Desktop.Web.Components.Runtime.InterlockStatusView>(0);
            builder.AddComponentParameter(1, "Vm", (ComponentViewModel)interlock);
            builder.CloseComponent();
        }
        // Users without the run permission see this notice; cards still render, with commands
        // disabled.
        if (!CanOperate)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "field-description unit-view-notice");
            builder.AddContent(4, L["UnitView_RoleNotice"].Value);
            builder.CloseElement();
        }
        // The empty state appears when every enabled card was filtered out, or none is enabled.
        if (!VisibleCards.Any())
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "ui-empty-state");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ui-empty-text");
            builder.AddContent(9, L["UnitView_NoCards"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        foreach (var row in VisibleCards)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "unit-overview-slot");
            // The card key lets Blazor keep each card's component state when cards are reordered
            // or others added or removed.
            builder.SetKey(CardKey(row));
            if (row.IsScreen)
            {
                builder.OpenComponent<Card>(12);
                builder.AddComponentParameter(13, "Class", "unit-view-card");
                // A screen card always shows its head, even when the screen cannot be resolved, in
                // which case the body stays empty.
                builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ViewCardHead>(15);
                    content.AddComponentParameter(16, "Title", SourceScreen(row)?.Name ?? string.Empty);
                    content.CloseComponent();
                    if (ResolvedScreen(row) is { } screen)
                    {
                        content.OpenElement(17, "div");
                        content.AddAttribute(18, "class", "unit-view-screen");
                        // The configured height sets the screen area's height, and it is part of
                        // the card key.
                        content.AddAttribute(19, "style", $"height:{row.ResolvedHeightPx}px");
                        content.OpenComponent<ProcessScreenHost>(20);
                        content.AddComponentParameter(21, "Screen", screen);
                        content.CloseComponent();
                        content.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }
            else
            {
                // A kind without a case here renders only the empty slot.
                switch (row.Card!.Value)
                {
                    case ProcessViewCardKind.RunCommands:
                        builder.OpenComponent<ViewCardRun>(22);
                        builder.AddComponentParameter(23, "Permitted", CanOperate);
                        builder.AddComponentParameter(24, "Options", StagingOptions);
                        builder.AddComponentParameter(25, "StagedProcedureId", StagedProcedureId);
                        // Receiver-bound callbacks re-render this panel after the child invokes
                        // them.
                        builder.AddComponentParameter(26, "StagedProcedureIdChanged",
                            EventCallback.Factory.Create(this, new Func<Guid?, Task>(StageAsync)));
                        builder.AddComponentParameter(27, "CanStage", CanStage);
                        builder.AddComponentParameter(28, "StageBlockReason", StageBlockReason);
                        // The command list follows the running or staged mode.
                        builder.AddComponentParameter(29, "Commands", LifecycleCommandsFor(ActiveMode));
                        // Passed as delegates so the run card asks per command at its own render
                        // time.
                        builder.AddComponentParameter(30, "CanExecute", new Func<ProcessRunCommand, bool>(CanExecute));
                        builder.AddComponentParameter(31, "RefusalReason",
                            new Func<ProcessRunCommand, string?>(CommandRefusal));
                        builder.AddComponentParameter(32, "OnExecute",
                            EventCallback.Factory.Create(this, new Func<ProcessRunCommand, Task>(ExecuteAsync)));
                        builder.AddComponentParameter(33, "UnitBusy", UnitBusy);
                        builder.AddComponentParameter(34, "RunState", RunState);
                        builder.AddComponentParameter(35, "AwaitingSetpoints", AwaitingSetpoints);
                        builder.AddComponentParameter(36, "Refusal", _commandRefusal);
                        builder.AddComponentParameter(37, "RuntimeBlockReason", RuntimeOperationBlockReason);
                        builder.AddComponentParameter(38, "ExecutionBlockReason", UnitExecutionBlockReason);
                        builder.CloseComponent();
                        break;
                    case ProcessViewCardKind.Staging:
                        builder.OpenComponent<ViewCardStaging>(39);
                        // Null when nothing is staged.
                        builder.AddComponentParameter(40, "Staged", StagedProcedure);
                        builder.AddComponentParameter(41, "CanStage", CanStage);
                        builder.AddComponentParameter(42, "StageBlockReason", StageBlockReason);
                        builder.AddComponentParameter(43, "StagedValue",
                            new Func<MetadataField, string>(StagedFieldValue));
                        builder.AddComponentParameter(44, "StagedValueChanged",
                            new Action<MetadataField, string>(SetStagedField));
                        builder.AddComponentParameter(45, "SequentialPreview",
                            new Func<MetadataField, string>(SequentialPreviewFor));
                        builder.CloseComponent();
                        break;
                    case ProcessViewCardKind.RunState:
                        builder.OpenComponent<ViewCardRunState>(46);
                        // State, cycle and verdict are recomputed on every render from the process
                        // service.
                        builder.AddComponentParameter(47, "State", StateText);
                        builder.AddComponentParameter(48, "Cycle", CycleReadout);
                        builder.AddComponentParameter(49, "Verdict", VerdictText);
                        builder.AddComponentParameter(50, "VerdictOfLastRun", VerdictOfLastRun);
                        builder.CloseComponent();
                        break;
                    case ProcessViewCardKind.Comments:
                        // Skipped when the catalog returned a placeholder for the card.
                        if (_comments is { } comments)
                        {
                            builder.OpenComponent<ViewCardComments>(51);
                            builder.AddComponentParameter(52, "Vm", comments);
                            builder.CloseComponent();
                        }
                        break;
                    case ProcessViewCardKind.Occurrences:
                        if (_occurrences is { } occurrences)
                        {
                            builder.OpenComponent<ViewCardOccurrences>(53);
                            builder.AddComponentParameter(54, "Vm", occurrences);
                            builder.CloseComponent();
                        }
                        break;
                    case ProcessViewCardKind.ChannelChart:
                        if (_chart is { } chart)
                        {
                            builder.OpenComponent<ViewCardChannels>(55);
                            builder.AddComponentParameter(56, "Source", chart);
                            // Toolbox, drawing and retention notice come from the chart view model
                            // as it stands at this render.
                            builder.AddComponentParameter(57, "Tools", chart.ToolboxOnScreen);
                            builder.AddComponentParameter(58, "Drawing", chart.Drawing);
                            builder.AddComponentParameter(59, "Notice", chart.RetentionNotice);
                            builder.CloseComponent();
                        }
                        break;
                    case ProcessViewCardKind.Productivity:
                        // The productivity panel receives the same model and unit instances as
                        // this panel.
                        builder.OpenComponent<UnitProductivityPanel>(60);
                        builder.AddComponentParameter(61, "Model", Model);
                        builder.AddComponentParameter(62, "Unit", Unit);
                        builder.CloseComponent();
                        break;
                    case ProcessViewCardKind.QuickActions:
                        builder.OpenComponent<ViewCardQuickActions>(63);
                        builder.AddComponentParameter(64, "Permitted", CanOperate);
                        builder.AddComponentParameter(65, "Datalogs", Datalogs);
                        builder.AddComponentParameter(66, "Evaluations", Evaluations);
                        builder.AddComponentParameter(67, "Recipes", InstantRecipes);
                        builder.AddComponentParameter(68, "SnapshotDatalogId", _snapshotDatalogId);
                        // Selection callbacks only store the id; the receiver-bound EventCallback
                        // re-renders the panel so button states and reasons follow.
                        builder.AddComponentParameter(69, "SnapshotDatalogIdChanged",
                            EventCallback.Factory.Create(this, new Action<Guid?>(value => _snapshotDatalogId = value)));
                        builder.AddComponentParameter(70, "EvaluateDatalogId", _evaluateDatalogId);
                        builder.AddComponentParameter(71, "EvaluateDatalogIdChanged",
                            EventCallback.Factory.Create(this, new Action<Guid?>(value => _evaluateDatalogId = value)));
                        builder.AddComponentParameter(72, "EvaluationId", _evaluationId);
                        builder.AddComponentParameter(73, "EvaluationIdChanged",
                            EventCallback.Factory.Create(this, new Action<Guid?>(value => _evaluationId = value)));
                        builder.AddComponentParameter(74, "RecipeId", _recipeId);
                        builder.AddComponentParameter(75, "RecipeIdChanged",
                            EventCallback.Factory.Create(this, new Action<Guid?>(value => _recipeId = value)));
                        // Each flag pairs with the block reason below, which explains why an
                        // action is disabled.
                        builder.AddComponentParameter(76, "CanSnapshot", CanSnapshot);
                        builder.AddComponentParameter(77, "CanEvaluateNow", CanEvaluateNow);
                        builder.AddComponentParameter(78, "CanApplyRecipe", CanApplyRecipe);
                        builder.AddComponentParameter(79, "SnapshotBlockReason", SnapshotBlockReason);
                        builder.AddComponentParameter(80, "EvaluateNowBlockReason", EvaluateNowBlockReason);
                        builder.AddComponentParameter(81, "ApplyRecipeBlockReason", ApplyRecipeBlockReason);
                        builder.AddComponentParameter(82, "OnSnapshot",
                            EventCallback.Factory.Create(this, new Func<Task>(SnapshotAsync)));
                        builder.AddComponentParameter(83, "OnEvaluateNow",
                            EventCallback.Factory.Create(this, new Func<Task>(EvaluateNowAsync)));
                        builder.AddComponentParameter(84, "OnApplyRecipe",
                            EventCallback.Factory.Create(this, new Func<Task>(ApplyRecipeAsync)));
                        // The same unit-busy flag that disables session actions is also passed for
                        // the card's busy note.
                        builder.AddComponentParameter(85, "BusyNote", UnitBusy);
                        builder.CloseComponent();
                        break;
                }
            }
            builder.CloseElement();
        }
    }
}
