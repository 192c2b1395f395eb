/*
 * Renders the panel that edits a process action's commands, and handles every edit made in it. The
 * render tree draws a header, a caution banner for each blocked or failed condition, a name card,
 * a command grid beside an inspector, and a confirm dialog. Most edit handlers follow one pattern.
 * They first pass EnsureCanConfigure, then change the shared Model in place and call
 * Workspace.TrySaveModelAsync. If that call returns false, they put back the values they captured
 * beforehand, so the in-memory model never keeps an edit that was not saved. The dictionaries and
 * sets at the top are per-component caches that live as long as the panel does.
 */
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class ActionPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Table lists are held per device Guid; _tablesLoading is a separate set of Guids kept
    /// alongside.
    /// </summary>
    private readonly Dictionary<Guid, DatabaseTableList> _tablesByDevice = new();
    private readonly HashSet<Guid> _tablesLoading = new();
    /// <summary>
    /// Keyed by the (device, table) pair, so the same table name under two devices gets two
    /// entries.
    /// </summary>
    private readonly Dictionary<(Guid device, string table), DatabaseTableDescription> _tableDescriptions = new();
    private readonly HashSet<(Guid device, string table)> _descriptionsLoading = new();
    /// <summary>
    /// Holds a MarkerSnapshot per Guid from ActionCommandDiagnostics.
    /// </summary>
    private readonly Dictionary<Guid, ActionCommandDiagnostics.MarkerSnapshot> _markerCache = new();
    private readonly HashSet<Guid> _seenCommandIds = new();

    /// <summary>
    /// Passed to the header as its Title on every render.
    /// </summary>
    private string _name = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders; keep
    /// each one constant and increasing in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PanelHeader>(0);
        __builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        __builder.AddComponentParameter(2, "Title", _name);
        __builder.AddComponentParameter(3, "Sub", L["Action_Sub"].Value);
        __builder.AddAttribute(4, "Pills", new RenderFragment(CommandCountPill));
        __builder.CloseComponent();
        // One Caution banner is added per failing condition, so all three can show at once.
        if (!CanConfigure)
        {
            __builder.OpenComponent<Banner>(8);
            __builder.AddComponentParameter(9, "Severity", Banner.BannerSeverity.Caution);
            __builder.AddAttribute(10, "ChildContent", new RenderFragment(ConfigurationBlockContent));
            __builder.CloseComponent();
        }
        if (_labelTemplateError is not null)
        {
            __builder.OpenComponent<Banner>(12);
            __builder.AddComponentParameter(13, "Severity", Banner.BannerSeverity.Caution);
            __builder.AddAttribute(14, "ChildContent", new RenderFragment(LabelLibraryFailedContent));
            __builder.CloseComponent();
        }
        if (_reportTemplateError is not null)
        {
            __builder.OpenComponent<Banner>(16);
            __builder.AddComponentParameter(17, "Severity", Banner.BannerSeverity.Caution);
            __builder.AddAttribute(18, "ChildContent", new RenderFragment(ReportLibraryFailedContent));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<Card>(20);
        __builder.AddAttribute(21, "ChildContent", new RenderFragment(NameCardContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(41, "\r\n\r\n");
        __builder.OpenComponent<CollectionLayout>(42);
        __builder.AddComponentParameter(43, "CollectionLabel", L["Action_CommandsLabel"].Value);
        __builder.AddComponentParameter(44, "InspectorLabel", L["Action_CommandLabel"].Value);
        __builder.AddComponentParameter(45, "WidthKey", "process-action-commands");
        __builder.AddComponentParameter(46, "HasSelection", SelectedCommand is not null);
        // The inspector title is null when no command is selected, matching HasSelection false.
        __builder.AddComponentParameter(47, "InspectorTitle",
            SelectedCommand is { } selected ? CommandLabel(selected) : null);
        __builder.AddComponentParameter(48, "NoSelectionText", L["Action_NoSelection"].Value);
        __builder.AddAttribute(49, "Collection", new RenderFragment(RenderCommandGrid));
        __builder.AddAttribute(155, "Inspector", new RenderFragment(RenderCommandInspector));
        __builder.CloseComponent();
        __builder.AddMarkupContent(588, "\r\n\r\n");
        __builder.OpenComponent<ConfirmDialog>(589);
        // _confirm is assigned only after this frame is rendered, so it is null before the first
        // render completes.
        __builder.AddComponentReferenceCapture(590, component => _confirm = (ConfirmDialog)component);
        __builder.CloseComponent();
    }

    private async Task ChangeKindAsync(ProcessActionCommand command, ProcessActionKind kind)
    {
        if (!EnsureCanConfigure() || command.Kind == kind)
            return;

        // Setting Kind may change VerdictFilter, as the comparison after the save shows. Both
        // values are captured so a failed save restores the pair.
        var previousKind = command.Kind;
        var previousFilter = command.VerdictFilter;
        command.Kind = kind;
        if (await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            // The feed is told only when the new kind changed the verdict filter. An unchanged
            // filter saves silently.
            if (command.VerdictFilter != previousFilter)
                Feed.Report(
                    L["Action_KindChangedVerdicts", KindLabel(kind), VerdictsReadout(command)], false);
            return;
        }

        command.Kind = previousKind;
        command.VerdictFilter = previousFilter;
    }

    private async Task ChangeTriggerAsync(ProcessActionCommand command, ProcessActionTrigger trigger)
    {
        if (!EnsureCanConfigure() || command.Trigger == trigger)
            return;

        var previous = command.Trigger;
        command.Trigger = trigger;
        // The saved mappings are left untouched: switching back restores them.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            command.Trigger = previous;
    }

    /// <summary>
    /// Dispatches on the command's current Kind. Report, LogicAction and DatabaseRow each have
    /// their own handler, and any other kind is treated as a label command. For example, a Report
    /// command's templateId becomes its ReportTemplateId.
    /// </summary>
    private Task ChangeTemplateAsync(ProcessActionCommand command, Guid? templateId) =>
        command.Kind switch
        {
            ProcessActionKind.Report => ChangeReportLayoutAsync(command, templateId),
            ProcessActionKind.LogicAction => ChangeLogicActionAsync(command, templateId),
            ProcessActionKind.DatabaseRow => ChangeDatabaseDeviceAsync(command, templateId),
            _ => ChangeLabelTemplateAsync(command, templateId)
        };

    /// <summary>
    /// Routes the command's result to a logic action.
    /// </summary>
    private async Task ChangeLogicActionAsync(ProcessActionCommand command, Guid? actionId)
    {
        if (!EnsureCanConfigure() || command.LogicActionId == actionId)
            return;

        var previous = command.LogicActionId;
        command.LogicActionId = actionId;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            command.LogicActionId = previous;
    }

    /// <summary>
    /// Assigns or clears a command's label template and adds mappings for the
    /// new template's markers. Mappings to markers the new template no longer
    /// declares are kept until removed deliberately.
    /// </summary>
    private async Task ChangeLabelTemplateAsync(ProcessActionCommand command, Guid? templateId)
    {
        if (!EnsureCanConfigure() || command.LabelTemplateId == templateId)
            return;

        var previous = command.LabelTemplateId;
        // The LabelTemplate reference is captured and then cleared, so it cannot disagree with the
        // new id. It is restored only on a failed save.
        var previousTemplate = command.LabelTemplate;
        // Tracks only the mappings this call creates, so a rollback removes exactly those and
        // leaves existing ones alone.
        var added = new List<LabelFieldMapping>();
        command.LabelTemplateId = templateId;
        command.LabelTemplate = null;
        // A null id, or one FindLabelTemplate cannot resolve, adds no mappings; only the id and
        // reference change.
        if (FindLabelTemplate(templateId) is { } template)
        {
            foreach (var marker in MarkerSnapshotFor(template).Markers)
            {
                // Skips markers that already have a mapping to avoid duplicates. If a template
                // declares A and B and the command already maps A, only B is added.
                if (MappingFor(command, marker) is not null)
                    continue;
                var mapping = new LabelFieldMapping { CommandId = command.Id, Marker = marker };
                command.Mappings.Add(mapping);
                added.Add(mapping);
            }
        }

        if (await Workspace.TrySaveModelAsync(Model, StationMutations))
            return;

        command.LabelTemplateId = previous;
        command.LabelTemplate = previousTemplate;
        foreach (var mapping in added)
            command.Mappings.Remove(mapping);
    }

    /// <summary>
    /// Assigns or clears the command's results report.
    /// </summary>
    private async Task ChangeReportLayoutAsync(ProcessActionCommand command, Guid? templateId)
    {
        if (!EnsureCanConfigure() || command.ReportTemplateId == templateId)
            return;

        var previous = command.ReportTemplateId;
        // As with labels, the template reference is cleared and captured so a failed save can
        // restore it.
        var previousTemplate = command.ReportTemplate;
        command.ReportTemplateId = templateId;
        command.ReportTemplate = null;

        if (await Workspace.TrySaveModelAsync(Model, StationMutations))
            return;

        command.ReportTemplateId = previous;
        command.ReportTemplate = previousTemplate;
    }

    /// <summary>
    /// Chooses whether a label command prints its label when its verdict
    /// arrives.
    /// </summary>
    private async Task ChangeAutoPrintAsync(ProcessActionCommand command, bool selected)
    {
        if (!EnsureCanConfigure() || command.AutoPrint == selected)
            return;

        command.AutoPrint = selected;
        // Reverting with !selected is sound because the early return guarantees the old value
        // differed from selected.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            command.AutoPrint = !selected;
    }

    /// <summary>
    /// Chooses whether progression waits for the command's output.
    /// </summary>
    private async Task ChangeFreezeInRunAsync(ProcessActionCommand command, bool selected)
    {
        if (!EnsureCanConfigure() || command.FreezeInRun == selected)
            return;

        command.FreezeInRun = selected;
        // Same revert reasoning as auto-print: the early return ensures the previous value was
        // !selected.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            command.FreezeInRun = !selected;
    }

    /// <summary>True while the command carries the verdict on its filter.</summary>
    private static bool VerdictSelected(ProcessActionCommand command, RunVerdictFilter verdict) =>
        (command.VerdictFilter & verdict) == verdict;

    /// <summary>
    /// Records the source of the marker's field, clearing the binding and
    /// formatting the previous source held.
    /// </summary>
    private async Task ChangeSourceKindAsync(
        ProcessActionCommand command, string marker, LabelFieldMapping? mapping, LabelFieldSourceKind sourceKind)
    {
        // There is no no-op check here, so picking the current kind again still clears the binding
        // and formatting.
        if (!EnsureCanConfigure())
            return;

        // A null mapping means the marker had none yet. One is created and added, and a failed
        // save removes it instead of restoring a snapshot.
        var created = mapping is null;
        mapping ??= new LabelFieldMapping { CommandId = command.Id, Marker = marker };
        // The snapshot is taken before any field is reset, so ApplyTo can restore every cleared
        // field.
        var previous = MappingState.From(mapping);
        if (created)
            command.Mappings.Add(mapping);

        mapping.SourceKind = sourceKind;
        mapping.SourceId = null;
        mapping.SourceCycleIndex = null;
        mapping.ValueFormat = LabelValueFormat.Default;
        mapping.DecimalPlaces = null;
        if (await Workspace.TrySaveModelAsync(Model, StationMutations))
            return;

        if (created)
            command.Mappings.Remove(mapping);
        else
            previous.ApplyTo(mapping);
    }

    /// <summary>
    /// Binds a metadata field. The formatting this one marker held under the
    /// previous kind is cleared: each column offers only its own choices.
    /// </summary>
    private async Task ChangeMetadataAsync(LabelFieldMapping mapping, Guid? metadataId)
    {
        if (!EnsureCanConfigure())
            return;

        var previous = MappingState.From(mapping);
        mapping.SourceId = metadataId;
        mapping.SourceCycleIndex = null;
        mapping.ValueFormat = LabelValueFormat.Default;
        // DecimalPlaces survives only when the new id names a Numeric entry in CatalogueMetadata.
        // A null id, an unknown id or a non-numeric field clears it.
        if (metadataId is { } id
            && CatalogueMetadata.FirstOrDefault(metadataField => metadataField.Id == id) is
                { Kind: MetadataFieldKind.Numeric })
        {
            // Kept across a switch to another numeric field, so a technician
            // need not retype the choice.
        }
        else
        {
            mapping.DecimalPlaces = null;
        }

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            previous.ApplyTo(mapping);
    }

    /// <summary>Binds the criterion whose captured measurement the mapping reads.</summary>
    private async Task ChangeCriterionAsync(LabelFieldMapping mapping, Guid? criterionId)
    {
        if (!EnsureCanConfigure())
            return;

        // Only SourceId changes; the cycle and formatting are left as they were.
        var previous = mapping.SourceId;
        mapping.SourceId = criterionId;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            mapping.SourceId = previous;
    }

    /// <summary>
    /// Binds the cycle whose measurement or command the mapping reads.
    /// </summary>
    private async Task ChangeCycleAsync(LabelFieldMapping mapping, int? cycleIndex)
    {
        if (!EnsureCanConfigure())
            return;

        var previous = mapping.SourceCycleIndex;
        mapping.SourceCycleIndex = cycleIndex;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            mapping.SourceCycleIndex = previous;
    }

    /// <summary>
    /// Picking a value format drops DecimalPlaces, since a mapping holds one rendering choice at a
    /// time.
    /// </summary>
    private async Task ChangeValueFormatAsync(LabelFieldMapping mapping, LabelValueFormat format)
    {
        if (!EnsureCanConfigure())
            return;

        var previous = MappingState.From(mapping);
        mapping.ValueFormat = format;
        mapping.DecimalPlaces = null;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            previous.ApplyTo(mapping);
    }

    /// <summary>
    /// Stores the decimal places of a number-rendered mapping, over any
    /// rendering choice the mapping carried: a column holds one choice.
    /// </summary>
    private async Task ChangeDecimalPlacesAsync(LabelFieldMapping mapping, int? places)
    {
        if (!EnsureCanConfigure())
            return;

        var previous = MappingState.From(mapping);
        // The inverse of ChangeValueFormatAsync: setting places resets ValueFormat to Default.
        mapping.DecimalPlaces = places;
        mapping.ValueFormat = LabelValueFormat.Default;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            previous.ApplyTo(mapping);
    }

    /// <summary>
    /// Returns the mapping to the render the choice column leads with: the
    /// date form it reads with no choice, or the plain native render.
    /// </summary>
    private async Task ClearFormattingAsync(LabelFieldMapping mapping)
    {
        if (!EnsureCanConfigure())
            return;

        var previous = MappingState.From(mapping);
        // The branch is chosen by UsesDateFormat first, then UsesDecimalPlaces. A date-form
        // mapping keeps its ValueFormat and loses only places. A decimal-places mapping keeps its
        // places and loses only the format. Anything else has both reset.
        if (UsesDateFormat(mapping))
            mapping.DecimalPlaces = null;
        else if (UsesDecimalPlaces(mapping))
            mapping.ValueFormat = LabelValueFormat.Default;
        else
        {
            mapping.ValueFormat = LabelValueFormat.Default;
            mapping.DecimalPlaces = null;
        }

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            previous.ApplyTo(mapping);
    }

    /// <summary>
    /// Removes a mapping to a marker the template no longer declares.
    /// </summary>
    private async Task RemoveStaleMappingAsync(
        ProcessActionCommand command, LabelFieldMapping mapping)
    {
        if (!EnsureCanConfigure())
            return;

        // A failed save adds the mapping back to the command's Mappings.
        command.Mappings.Remove(mapping);
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            command.Mappings.Add(mapping);
    }

    /// <summary>
    /// Callers return straight away on false, so no model change is made. The block text is sent to
    /// the feed with the flag set to true.
    /// </summary>
    private bool EnsureCanConfigure()
    {
        if (CanConfigure)
            return true;

        Feed.Report(ConfigurationBlockText, true);
        return false;
    }

    /// <summary>
    /// Snapshot for RestoreCommandOrders. ToDictionary throws if two commands share an Id.
    /// </summary>
    private Dictionary<Guid, int> CaptureCommandOrders() =>
        Action.Commands.ToDictionary(command => command.Id, command => command.Order);

    /// <summary>
    /// Commands missing from the snapshot keep their current Order.
    /// </summary>
    private void RestoreCommandOrders(IReadOnlyDictionary<Guid, int> orders)
    {
        foreach (var command in Action.Commands)
        {
            if (orders.TryGetValue(command.Id, out var order))
                command.Order = order;
        }
    }

    /// <summary>
    /// Renumbers from zero in OrderedCommands sequence, closing gaps. Orders 3, 7 and 10 become 0,
    /// 1 and 2.
    /// </summary>
    private void NormalizeCommandOrders()
    {
        var ordered = OrderedCommands;
        for (var index = 0; index < ordered.Count; index++)
            ordered[index].Order = index;
    }

    /// <summary>
    /// A blank name falls back to a numbered label using Order + 1, so a criterion with Order 0
    /// shows as 1. A channel that Model cannot find gets the missing-channel text instead of a
    /// name.
    /// </summary>
    private string CriterionLabel(CriterionEntry entry)
    {
        var name = string.IsNullOrWhiteSpace(entry.Criterion.Name)
            ? L["Action_UnnamedCriterion", entry.Criterion.Order + 1].Value
            : entry.Criterion.Name;
        var channel = Model.FindChannel(entry.Criterion.ChannelId)?.Name
            ?? L["Action_MissingChannel"].Value;
        return L["Action_CriterionOption", entry.Evaluation.Name, name, channel];
    }

    private static bool IsCriterionSource(LabelFieldSourceKind source) =>
        ActionCommandDiagnostics.IsCriterionSource(source);

    private static string MarkerText(string marker) =>
        ActionCommandDiagnostics.MarkerText(marker);

    private string KindLabel(ProcessActionKind kind) =>
        ActionCommandDiagnostics.KindLabel(kind, LayerText);

    private string TriggerLabel(ProcessActionTrigger trigger) =>
        ActionCommandDiagnostics.TriggerLabel(trigger, LayerText);

    private string DateFormatLabel(LabelValueFormat format) =>
        ProcessOptionNames.For(format, LayerText);

    /// <summary>
    /// Any kind other than Text or Numeric gets the sequential label.
    /// </summary>
    private string MetadataKindLabel(MetadataFieldKind kind) =>
        kind switch
        {
            MetadataFieldKind.Text => L["Action_MetadataKindText"].Value,
            MetadataFieldKind.Numeric => L["Action_MetadataKindNumber"].Value,
            _ => L["Action_MetadataKindSequential"].Value
        };

    internal static string SourceKindLabel(
        ProcessActionTrigger trigger, LabelFieldSourceKind source, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Metadata is labelled the same way under both triggers, before any catalog lookup.
        if (source == LabelFieldSourceKind.Metadata)
            return text[MetadataSourceKey];
        // The catalog is chosen by trigger. The completion catalog is searched second as a
        // fallback, and a kind found in neither yields the not-mapped key. A Start command whose
        // kind appears only in the completion catalog therefore gets the completion key.
        var entries = trigger == ProcessActionTrigger.Start
            ? StartSourceCatalog
            : CompletionSourceCatalog;
        var key = entries.FirstOrDefault(entry => entry.Kind == source)?.Key;
        key ??= CompletionSourceCatalog.FirstOrDefault(entry => entry.Kind == source)?.Key;
        return text[key ?? "Action_SourceNotMapped"].Value;
    }
}
