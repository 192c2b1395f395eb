/*
 * Holds the process models and builds the tree of process nodes that the workspace shows, plus the
 * choice lists used when binding channels, stop interlocks and automation. The constructor
 * subscribes to change events from the process, template and dashboard services. LoadAsync reads a
 * fresh snapshot from the store, one load at a time. It then swaps the snapshot into the shared
 * model list under the tree gate, rebuilds Roots, and raises the change only after the gate is
 * left. CloneModelDefinition builds a deep copy for Save As, filling id maps in dependency order
 * so that later entities can repoint their references to the copies.
 */
using Admission;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed partial class ProcessWorkspaceState : ObservableState, IDisposable
{
    public ProcessWorkspaceState(
        IProcessService procedures,
        ICommunicationService communication,
        ILogicRuntime logic,
        IActionFeed feed,
        IReportTemplateService reportTemplates,
        IProcessLabelService labelTemplates,
        IDeclaredFolderService declaredFolders,
        IDashboardService dashboards,
        IStringLocalizer<ProcessStrings> text,
        IStringLocalizer<SharedStrings> vocabulary)
    {
        _procedures = procedures;
        _communication = communication;
        _logic = logic;
        _feed = feed;
        _reportTemplates = reportTemplates;
        _labelTemplates = labelTemplates;
        _declaredFolders = declaredFolders;
        _dashboards = dashboards;
        _text = text;
        _vocabulary = vocabulary;
        // Null when the process service does not also implement IOccurrenceWatcher, so code that
        // uses it must allow for that.
        _occurrenceDiagnostics = procedures as IOccurrenceWatcher;
        // Before any variables are read, each source list holds only the None choice;
        // RefreshVariables replaces all three lists.
        AvailableSources = [BindingSourceChoice.None(_vocabulary)];
        AvailableStopInterlockSources = [StopInterlockSourceChoice.None(_vocabulary)];
        AvailableAutomationSources = [AutomationSourceChoice.None(_vocabulary)];
        // Handlers are attached from construction on; handlers such as OnDashboardsChanged check
        // _disposed before doing any work.
        _procedures.RunStateChanged += OnRunStateChanged;
        _procedures.ProductivityChanged += OnProductivityChanged;
        _procedures.ModelsChanged += OnModelsChanged;
        _procedures.AutomationChanged += OnAutomationChanged;
        _reportTemplates.TemplatesChanged += OnTemplatesChanged;
        _labelTemplates.TemplatesChanged += OnLabelTemplatesChanged;
        _dashboards.Changed += OnDashboardsChanged;
    }

    /// <summary>
    /// Filled in place by LoadAsync; every shown change to this list happens while _treeGate is
    /// held.
    /// </summary>
    private readonly List<ProcessModel> _models = [];
    private IReadOnlyList<DashboardDefinition> _modelScreens = [];

    /// <summary>
    /// Guards the models and the model tree against the Process service's mutation awaits.
    /// Task continuations may resume on a thread-pool thread while the edit handlers
    /// read and clone the same collections, so every touch is serialized under this gate.
    /// <see cref="Raise"/> stays outside the scope —
    /// raising the change event is what publishes the new tree to the UI thread.
    /// </summary>
    private readonly System.Threading.Lock _treeGate = new();
    /// <summary>
    /// Lets callers outside this part take the same gate, so they can read the models or the tree
    /// consistently with RebuildTree.
    /// </summary>
    public System.Threading.Lock TreeGate => _treeGate;

    /// <summary>Paces the store read; the models are replaced by the completed snapshot.</summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// Replaced by RebuildTree and published to listeners by the Raise that follows it.
    /// </summary>
    public IReadOnlyList<ProcessNode> Roots { get; private set; } = [];

    /// <summary>Bound and total channel counts of a unit under a model.</summary>
    public (int, int) Coverage(ProcessModel model, Unit unit)
        => ChannelBindingSource.Coverage(model, unit, _communication.ResolveTagByKey, _logic.ResolveVariableByKey);

    /// <summary>
    /// Whether a unit's active session is running under a procedure.
    /// </summary>
    public bool IsUnitRunning(Guid unitId) => _procedures.IsUnitRunning(unitId);

    /// <summary>Whether the unit has a session of any mode.</summary>
    public bool IsUnitBusy(Guid unitId) => _procedures.IsUnitBusy(unitId);

    /// <summary>Run phase of the unit's active session, or null without an active session.</summary>
    public DaqSessionState? UnitRunState(Guid unitId)
        => _procedures.FindActiveSession(unitId)?.State;

    /// <summary>Setpoint channels still pending in the unit's active session.</summary>
    public IReadOnlyList<string> UnitPendingSetpoints(Guid unitId)
        => _procedures.FindActiveSession(unitId)?.PendingSetpointChannels ?? [];

    /// <summary>Whether the unit's running session is held.</summary>
    public bool IsUnitHeld(Guid unitId)
    {
        // A unit that is not running reports false here, even when it has a session of some other
        // mode.
        if (!_procedures.IsUnitRunning(unitId))
        {
            return false;
        }
        // The active session is looked up again, so a session that ended between the two calls
        // yields null and therefore false.
        var session = _procedures.FindActiveSession(unitId);
        return session is not null && session.State == DaqSessionState.Held;
    }

    /// <summary>Reads the models, their screens and the declared folders, then
    /// swaps them into the tree and publishes the change.</summary>
    public async Task LoadAsync()
    {
        // Runs before the load gate is taken, so the variable choices are rebuilt even while
        // another load is still waiting.
        RefreshVariables();
        // Only one load reads the store at a time. A second call waits for the first, so the
        // snapshot it swaps in is never interleaved with an earlier read.
        await _loadGate.WaitAsync();
        try
        {
            // The read is made with CancellationToken.None and cannot be cancelled.
            var models = await _procedures.GetModelsAsync(CancellationToken.None);
            var screens = await ReadModelScreensAsync();
            await RefreshDeclaredFoldersAsync();
            // All reads have finished before this point, because EnterScope returns a ref struct
            // scope that cannot be held across an await.
            using (_treeGate.EnterScope())
            {
                // The list is cleared and refilled in place, so code holding this list instance
                // sees the new models rather than a stale copy.
                _models.Clear();
                _models.AddRange(models);
                _modelScreens = screens;
                RebuildTree();
            }
        }
        finally
        {
            // Released in finally, so a failing read cannot block later loads. The exception still
            // propagates, and Raise is then skipped.
            _loadGate.Release();
        }
        // Raised after both gates are released, so listeners run without either gate held.
        Raise();
    }

    /// <summary>The dashboards that belong to a model; station dashboards are not drawn in the process tree.</summary>
    private async Task<IReadOnlyList<DashboardDefinition>> ReadModelScreensAsync()
    {
        var dashboards = await _dashboards.GetDashboardsAsync();
        // ToList takes a snapshot, so _modelScreens does not change if the service's collection
        // changes later.
        return dashboards.Where(dashboard => dashboard.IsModelScreen).ToList();
    }

    /// <summary>Rereads the model dashboards and redraws the tree; a change to a station dashboard leaves it as it stands.</summary>
    private async void OnDashboardsChanged(object? sender, DashboardDefinition? changed)
    {
        // A null change means the affected dashboard is unknown, so the screens are reread; only a
        // known station dashboard is skipped.
        if (_disposed || changed is { IsModelScreen: false })
        {
            return;
        }

        IReadOnlyList<DashboardDefinition> screens;
        // This is an async void handler, so read failures are caught and reported through Report
        // instead of escaping the event.
        try
        {
            screens = await ReadModelScreensAsync();
        }
        catch (Exception exception)
        {
            Report(exception.Message, isError: true);
            return;
        }

        // As in LoadAsync, the awaited read completes before the gate is entered, and Raise
        // follows outside it.
        using (_treeGate.EnterScope())
        {
            _modelScreens = screens;
            RebuildTree();
        }
        Raise();
    }

    public IReadOnlyList<VariableChoice> AvailableVariables { get; private set; } = [];
    public IReadOnlyList<BindingSourceChoice> AvailableSources { get; private set; } = [];
    public IReadOnlyList<StopInterlockSourceChoice> AvailableStopInterlockSources { get; private set; } = [];
    public IReadOnlyList<AutomationSourceChoice> AvailableAutomationSources { get; private set; } = [];

    private IReadOnlyList<string> _declaredModelFolders = [];
    private IReadOnlyList<string> _declaredReportFolders = [];
    private IReadOnlyList<string> _declaredLabelFolders = [];

    /// <summary>
    /// Full-fidelity copy of a process definition for one Save As target. Every owned
    /// entity gets a fresh id, and cross-entity references are remapped through separate
    /// id maps; unit automation starts disabled.
    /// </summary>
    public static ProcessModel CloneModelDefinition(
        ProcessModel source, IReadOnlyDictionary<Guid, Guid>? screens)
    {
        // A null source throws before anything is allocated.
        ArgumentNullException.ThrowIfNull(source);

        // The clone's own id becomes the ModelId stamped on every child entity created below.
        var clone = new ProcessModel(source);
        // Channels are copied first because datalogs, recipes, criteria, alias sets and unit
        // bindings all look up their channel through this map.
        var channels = new Dictionary<Guid, Guid>();
        foreach (var value in source.Channels)
        {
            var next = new ProcessChannel(value) { ModelId = clone.Id };
            channels.Add(value.Id, next.Id);
            clone.Channels.Add(next);
        }

        var fields = new Dictionary<Guid, Guid>();
        foreach (var value in source.MetadataFields)
        {
            var next = new MetadataField(value) { ModelId = clone.Id };
            // Sequence parts are copied in their stated order and reattached to the new field's
            // id.
            foreach (var part in value.OrderedSequenceParts)
            {
                next.SequenceParts.Add(new MetadataSequencePart(part) { MetadataFieldId = next.Id });
            }
            fields.Add(value.Id, next.Id);
            clone.MetadataFields.Add(next);
        }

        foreach (var value in source.Views)
        {
            var next = new ProcessView(value) { ModelId = clone.Id };
            foreach (var card in value.Cards)
            {
                // Cards that are not screens are always copied. A screen card survives only if the
                // screens map has a new id for its screen, so a null map drops every screen card.
                if (!card.IsScreen)
                {
                    next.Cards.Add(new ProcessViewCard(card) { ViewId = next.Id });
                }
                else if (screens is not null && screens.TryGetValue(card.ScreenId!.Value, out var screen))
                {
                    next.Cards.Add(new ProcessViewCard(card) { ViewId = next.Id, ScreenId = screen });
                }
            }
            clone.Views.Add(next);
        }

        var datalogs = new Dictionary<Guid, Guid>();
        foreach (var value in source.Datalogs)
        {
            var next = new Datalog(value) { ModelId = clone.Id };
            foreach (var channel in value.Channels)
            {
                // A datalog row whose channel is not among the model's channels is dropped, while
                // its Order value is kept unchanged.
                if (channels.TryGetValue(channel.ChannelId, out var target))
                {
                    next.Channels.Add(new()
                    {
                        DatalogId = next.Id,
                        ChannelId = target,
                        Order = channel.Order
                    });
                }
            }
            datalogs.Add(value.Id, next.Id);
            clone.Datalogs.Add(next);
        }

        var recipes = new Dictionary<Guid, Guid>();
        foreach (var value in source.Recipes)
        {
            var next = new Recipe(value) { ModelId = clone.Id };
            foreach (var setpoint in value.Setpoints)
            {
                // Setpoints and segment targets follow the same rule: an entry whose channel has
                // no copy is left out.
                if (channels.TryGetValue(setpoint.ChannelId, out var target))
                {
                    next.Setpoints.Add(new(setpoint) { RecipeId = next.Id, ChannelId = target });
                }
            }
            foreach (var segment in value.Segments)
            {
                var segmentClone = new RecipeSegment(segment) { RecipeId = next.Id };
                foreach (var target in segment.Targets)
                {
                    if (channels.TryGetValue(target.ChannelId, out var channel))
                    {
                        segmentClone.Targets.Add(new(target)
                        {
                            SegmentId = segmentClone.Id,
                            ChannelId = channel
                        });
                    }
                }
                next.Segments.Add(segmentClone);
            }
            recipes.Add(value.Id, next.Id);
            clone.Recipes.Add(next);
        }

        var evaluations = new Dictionary<Guid, Guid>();
        var criteria = new Dictionary<Guid, Guid>();
        foreach (var value in source.Evaluations)
        {
            var next = new EvaluationDefinition(value) { ModelId = clone.Id };
            foreach (var criterion in value.Criteria)
            {
                // A criterion whose channel has no copy is skipped and never enters the criteria
                // map. Label or database sources that point at it therefore become null later.
                if (!channels.TryGetValue(criterion.ChannelId, out var channel))
                {
                    continue;
                }
                // A missing reference channel becomes null rather than dropping the criterion.
                var criterionClone = new EvaluationCriterion(criterion)
                {
                    EvaluationId = next.Id,
                    ChannelId = channel,
                    ReferenceChannelId = Remap(criterion.ReferenceChannelId, channels),
                };
                criteria.Add(criterion.Id, criterionClone.Id);
                next.Criteria.Add(criterionClone);
            }
            evaluations.Add(value.Id, next.Id);
            clone.Evaluations.Add(next);
        }

        var occurrences = new Dictionary<Guid, Guid>();
        foreach (var value in source.Occurrences)
        {
            // Occurrences carry no child rows here; only their ids are recorded for procedures to
            // remap.
            var next = new OccurrenceDefinition(value) { ModelId = clone.Id };
            occurrences.Add(value.Id, next.Id);
            clone.Occurrences.Add(next);
        }

        var aliases = new Dictionary<Guid, Guid>();
        foreach (var value in source.AliasSets)
        {
            // Alias entries keep their alias text and move to the copied channel, and entries
            // without a mapped channel are dropped.
            var next = new AliasSet(value) { ModelId = clone.Id };
            foreach (var entry in value.Entries)
            {
                if (!channels.TryGetValue(entry.ChannelId, out var channel))
                {
                    continue;
                }
                next.Entries.Add(new()
                {
                    AliasSetId = next.Id,
                    ChannelId = channel,
                    Alias = entry.Alias,
                });
            }
            aliases.Add(value.Id, next.Id);
            clone.AliasSets.Add(next);
        }

        // Actions travel before procedures: the copied action carries its commands in order,
        // while every label and database-row source is reconstructed explicitly.
        var actions = new Dictionary<Guid, Guid>();
        foreach (var value in source.OrderedActions)
        {
            var next = new ProcessAction(value) { ModelId = clone.Id };
            // Zip pairs commands by position, which relies on next.Commands following the
            // OrderedCommands order and stops at the shorter list. For example, with ordered
            // commands A, B, C, the first copied command receives A's mappings.
            foreach (var (original, command) in value.OrderedCommands.Zip(next.Commands))
            {
                foreach (var mapping in original.Mappings)
                {
                    command.Mappings.Add(new LabelFieldMapping(mapping)
                    {
                        CommandId = command.Id,
                        SourceId = RemapLabelSource(mapping, fields, criteria),
                    });
                }
                foreach (var column in original.DatabaseColumns)
                {
                    // Metadata columns remap through the field map and criterion kinds through the
                    // criteria map. Any other kind gets a null source.
                    command.DatabaseColumns.Add(new DatabaseColumnMapping(column)
                    {
                        CommandId = command.Id,
                        SourceId = column.SourceKind switch
                        {
                            DatabaseColumnSourceKind.Metadata => Remap(column.SourceId, fields),
                            var kind when DatabaseRowValueResolver.IsCriterionSource(kind)
                                => Remap(column.SourceId, criteria),
                            _ => null,
                        },
                    });
                }
            }
            actions.Add(value.Id, next.Id);
            clone.Actions.Add(next);
        }

        // Actions/metadata/channel references point at cloned definitions.
        var procedures = new Dictionary<Guid, Guid>();
        // Procedures come after datalogs, recipes, evaluations, alias sets and actions, so every
        // map they read is already complete.
        foreach (var value in source.Procedures)
        {
            // Any link whose target has no copy becomes null, so the copied procedure never points
            // back into the source model.
            var next = new Procedure(value)
            {
                ModelId = clone.Id,
                DatalogId = Remap(value.DatalogId, datalogs),
                RecipeId = Remap(value.RecipeId, recipes),
                EvaluationId = Remap(value.EvaluationId, evaluations),
                AliasSetId = Remap(value.AliasSetId, aliases),
            };
            // Metadata, occurrence and action links are kept only where the linked entity was
            // copied.
            foreach (var field in value.MetadataFields)
            {
                if (fields.TryGetValue(field.MetadataFieldId, out var target))
                {
                    next.MetadataFields.Add(new()
                    {
                        ProcedureId = next.Id,
                        MetadataFieldId = target
                    });
                }
            }
            foreach (var occurrence in value.Occurrences)
            {
                if (occurrences.TryGetValue(occurrence.OccurrenceId, out var target))
                {
                    next.Occurrences.Add(new()
                    {
                        ProcedureId = next.Id,
                        OccurrenceId = target
                    });
                }
            }
            foreach (var action in value.Actions)
            {
                if (actions.TryGetValue(action.ActionId, out var target))
                {
                    next.Actions.Add(new()
                    {
                        ProcedureId = next.Id,
                        ActionId = target
                    });
                }
            }
            procedures.Add(value.Id, next.Id);
            clone.Procedures.Add(next);
        }
        // Units follow procedures because their indicators and automation refer to procedure ids.
        foreach (var value in source.Units)
        {
            var unit = new Unit(value) { ModelId = clone.Id };
            foreach (var binding in value.Bindings)
            {
                // Bindings to channels without a copy are dropped.
                if (channels.TryGetValue(binding.ChannelId, out var channel))
                {
                    unit.Bindings.Add(new(binding)
                    {
                        UnitId = unit.Id,
                        ChannelId = channel
                    });
                }
            }
            // The owner setter attaches each copied indicator to the new unit.
            CopyQuantityIndicators(
                value.QuantityIndicators,
                unit.QuantityIndicators,
                indicator => indicator.UnitId = unit.Id,
                procedures);
            if (value.Automation is { } automation)
            {
                // Automation is copied disabled, and its fixed procedure becomes null when that
                // procedure has no copy.
                var automationClone = new UnitAutomation(automation)
                {
                    UnitId = unit.Id,
                    Enabled = false,
                    FixedProcedureId = Remap(
                        automation.FixedProcedureId, procedures)
                };
                // Command sources are copied as they stand; only their owner id changes.
                foreach (var commandSource in automation.CommandSources)
                {
                    automationClone.CommandSources.Add(new UnitAutomationCommandSource(commandSource)
                    {
                        AutomationId = automationClone.Id
                    });
                }
                foreach (var selection in automation.ProcedureSelections)
                {
                    if (procedures.TryGetValue(selection.ProcedureId, out var target))
                    {
                        automationClone.ProcedureSelections.Add(new UnitAutomationProcedureSelection
                        {
                            AutomationId = automationClone.Id,
                            Code = selection.Code,
                            ProcedureId = target
                        });
                    }
                }
                foreach (var mapping in automation.MetadataMappings)
                {
                    // A metadata mapping is kept only when both its procedure and its field have
                    // copies.
                    if (procedures.TryGetValue(mapping.ProcedureId, out var procedureTarget)
                        && fields.TryGetValue(mapping.MetadataFieldId, out var fieldTarget))
                    {
                        automationClone.MetadataMappings.Add(new UnitAutomationMetadataMapping(mapping)
                        {
                            AutomationId = automationClone.Id,
                            ProcedureId = procedureTarget,
                            MetadataFieldId = fieldTarget
                        });
                    }
                }
                unit.Automation = automationClone;
            }
            clone.Units.Add(unit);
        }

        // Model-level indicators are copied once every procedure has its new id.
        CopyQuantityIndicators(
            source.QuantityIndicators,
            clone.QuantityIndicators,
            indicator => indicator.ModelId = clone.Id,
            procedures);
        return clone;
    }

    /// <summary>
    /// Copies indicators into target. The own callback sets the owner (unit or model) before the
    /// procedure sources are added.
    /// </summary>
    private static void CopyQuantityIndicators(
        IEnumerable<QuantityIndicator> source,
        ICollection<QuantityIndicator> target,
        Action<QuantityIndicator> own,
        Dictionary<Guid, Guid> procedures)
    {
        foreach (var value in source)
        {
            var next = new QuantityIndicator(value);
            own(next);
            foreach (var companion in value.Sources)
            {
                // A source whose procedure has no copy is dropped, so an indicator can end up with
                // fewer sources than the original.
                if (procedures.TryGetValue(companion.ProcedureId, out var procedure))
                {
                    next.Sources.Add(new QuantityIndicatorSource
                    {
                        IndicatorId = next.Id,
                        ProcedureId = procedure
                    });
                }
            }
            target.Add(next);
        }
    }

    /// <summary>
    /// Null stays null, and an id missing from the map also yields null. For example, with map
    /// {a→b}, Remap(a) gives b and Remap(c) gives null.
    /// </summary>
    private static Guid? Remap(Guid? id, Dictionary<Guid, Guid> map)
        => id is { } value && map.TryGetValue(value, out var target) ? target : null;

    /// <summary>
    /// Metadata sources remap through fields, and the criterion kinds remap through criteria. The
    /// range test covers every enum value numerically from CriterionName to
    /// CriterionWorstExcursion. All other kinds yield null.
    /// </summary>
    private static Guid? RemapLabelSource(
        LabelFieldMapping mapping,
        Dictionary<Guid, Guid> fields,
        Dictionary<Guid, Guid> criteria)
        => mapping.SourceKind switch
        {
            LabelFieldSourceKind.Metadata => Remap(mapping.SourceId, fields),
            >= LabelFieldSourceKind.CriterionName and <= LabelFieldSourceKind.CriterionWorstExcursion
                => Remap(mapping.SourceId, criteria),
            _ => null,
        };

    /// <summary>
    /// Rebuilds the variable choices and every source list derived from them.
    /// </summary>
    internal void RefreshBindingCatalogs() => RefreshVariables();

    /// <summary>Rebuilds the variable choices from the logic runtime's variables,
    /// then the binding, stop-interlock and automation sources.</summary>
    private void RefreshVariables()
    {
        // The folders are read once and shared by every list built below, so all display names
        // come from the same folder set.
        var folders = _logic.Folders;
        var variables = new List<VariableChoice>();
        // Each choice's display name is built from the folder path and the variable's name.
        variables.AddRange(_logic.Variables.Select(v => new VariableChoice(
            v.Key, VariableName(folders, v), v.OutputType)));
        // The collection expression copies the list into a new snapshot that is assigned in one
        // step.
        AvailableVariables = [.. variables];
        // Must follow the assignment above, because RefreshSources builds its choices from
        // AvailableVariables.
        RefreshSources();
        RefreshStopInterlockSources(folders);
        RefreshAutomationSources(folders);
    }

    /// <summary>
    /// Delegates naming to LogicFolderPath.DisplayName, using the variable's folder id and name.
    /// </summary>
    private static string VariableName(IReadOnlyList<LogicFolder> folders, VariableDefinition variable)
        => LogicFolderPath.DisplayName(folders, variable.FolderId, variable.Name);

    /// <summary>Rebuilds the binding sources from the connector's devices and the variable choices.</summary>
    private void RefreshSources() => AvailableSources = BuildBindingSourceChoices(
        _communication.Connector.Devices,
        AvailableVariables,
        _text,
        _vocabulary);
}
