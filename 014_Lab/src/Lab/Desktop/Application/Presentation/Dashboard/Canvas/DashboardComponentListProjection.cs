/*
 * Builds the dashboard's compact component list, and keeps snapshots of removed components so they
 * can be restored. The projection pairs each persisted component with its view model by id and
 * picks a type name. It then picks an identification, trying the name first, then the caption,
 * then the view model's own text, then its binding, and last the type name. Items are sorted by
 * layer. The removal class holds detached copies of the chosen components and of the terminal
 * nodes that point at them. It can narrow itself to fewer components and words the restore message
 * from localized keys.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// Derives the dashboard's compact component list.
/// </summary>
public static class DashboardComponentListProjection
{
    /// <summary>
    /// Orders components from the highest layer down.
    /// Within a layer, later entries of the persisted list come first.
    /// </summary>
    public static IReadOnlyList<DashboardComponentListItem> Create(IEnumerable<DashboardComponent> components, IEnumerable<ComponentViewModel> viewModels, ComponentCatalog? catalog = null)
    {
        // Only the first view model per component id is kept, because TryAdd ignores later
        // duplicates. Components without a matching view model get null.
        var viewModelsById = new Dictionary<Guid, ComponentViewModel>();
        foreach (var viewModel in viewModels)
            viewModelsById.TryAdd(viewModel.Component.Id, viewModel);

        // The persisted index is captured before sorting so the second sort key can reverse list
        // order within a layer. For example, with Z values 0, 1, 0 at indices 0, 1, 2, the result
        // is index 1, then 2, then 0.
        return components.Select((component, persistedIndex) =>
            {
                viewModelsById.TryGetValue(component.Id, out var viewModel);
                // The view model branch asks the catalog for the descriptor's name and falls back
                // to DisplayName only when that name is null. A blank catalog name therefore skips
                // DisplayName and drops to the component's Kind, and then to the literal
                // "Component".
                var fallback = Text(viewModel is null ? null : catalog?.NameOf(viewModel.Descriptor) ?? viewModel.DisplayName) ?? Text(component.Kind) ?? "Component";
                // The fallback serves as the item's type name and also as the last resort for its
                // identification.
                return (persistedIndex, item: new DashboardComponentListItem(component, viewModel, fallback, Identification(component, viewModel, fallback)));
            })
            .OrderByDescending(item => item.item.Component.Z)
            .ThenByDescending(item => item.persistedIndex)
            .Select(item => item.item)
            .ToList();
    }

    /// <summary>
    /// Derives an identification from caption, content or binding, ignoring the component's name.
    /// </summary>
    public static string DerivedIdentification(DashboardComponentListItem item)
    {
        // Passes the item's stored type name on, so the result matches the projection's fallback
        // without repeating the catalog lookup.
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        return Derive(item.Component, item.ViewModel, item.TypeName);
    }

    /// <summary>
    /// Returns the component's name or, when it has none, the derived identification.
    /// </summary>
    public static string Identify(DashboardComponent component, ComponentViewModel? viewModel, string typeName)
    {
        ArgumentNullException.ThrowIfNull(component, nameof(component));
        return Identification(component, viewModel, typeName);
    }

    private static string Identification(DashboardComponent component, ComponentViewModel? viewModel, string typeName)
    {
        // A trimmed non-blank name wins outright. A null or whitespace name goes to derivation.
        return Text(component.Name) ?? Derive(component, viewModel, typeName);
    }

    /// <summary>
    /// Tries the caption, then the type-specific text, then the bound address or choice, and
    /// returns the type name when all are blank.
    /// </summary>
    private static string Derive(DashboardComponent component, ComponentViewModel? viewModel, string typeName)
    {
        var caption = Text(component.Caption);
        if (caption is not null)
            return caption;

        // Gauge, progress, toggle, button and both chart kinds also appear in the binding switch
        // below, so their label or title is preferred over their address.
        var own = viewModel switch
        {
            LabelComponentViewModel label => label.Text,
            FrameComponentViewModel frame => frame.Title,
            GaugeComponentViewModel gauge => gauge.Label,
            ProgressComponentViewModel progress => progress.Label,
            ToggleComponentViewModel toggle => toggle.Label,
            ButtonComponentViewModel button => button.Label,
            LineChartComponentViewModel chart => chart.Title,
            CategoricalChartComponentViewModel chart => chart.Title,
            _ => null
        };
        // Blank own text falls through to the binding rather than being returned.
        if (Text(own) is { } ownText)
            return ownText;

        var bound = viewModel switch
        {
            ValueComponentViewModel value => value.Address,
            GaugeComponentViewModel gauge => gauge.Address,
            KpiComponentViewModel kpi => kpi.Address,
            ProgressComponentViewModel progress => progress.Address,
            LedComponentViewModel led => led.Address,
            ToggleComponentViewModel toggle => toggle.Address,
            InputComponentViewModel input => input.Address,
            SelectorComponentViewModel selector => selector.Address,
            SliderComponentViewModel slider => slider.Address,
            StepKeysComponentViewModel stepKeys => stepKeys.Address,
            ButtonComponentViewModel button => ButtonBinding(button),
            LineChartComponentViewModel chart => chart.Series.Select(series => Text(series.Address)).FirstOrDefault(address => address is not null),
            CategoricalChartComponentViewModel chart => chart.Categories.Select(category => Text(category.Address)).FirstOrDefault(address => address is not null),
            PointTableComponentViewModel table => table.Rows.Select(row => Text(row.Address)).FirstOrDefault(address => address is not null),
            SymbolComponentViewModel symbol => SymbolName(symbol),
            IconComponentViewModel icon => Text(icon.GlyphVariableAddress) ?? Text(icon.SelectedIconName) ?? Text(icon.ColorVariableAddress),
            ImageComponentViewModel image => Text(image.VariableAddress)
                ?? image.AvailableAssets.FirstOrDefault(asset => asset.Id == image.AssetId)?.Name,
            InterlockStatusComponentViewModel interlockStatus => ChoiceName(interlockStatus.UnitOptions, interlockStatus.SelectedUnitId),
            CommentTimelineComponentViewModel commentTimeline => ChoiceName(commentTimeline.UnitOptions, commentTimeline.SelectedUnitId),
            OccurrenceListComponentViewModel occurrenceList => Guid.TryParse(occurrenceList.Unit, out _) ? null : occurrenceList.Unit,
            _ => null
        };
        // The binding is trimmed by Text, while the type name is returned exactly as given.
        return Text(bound) ?? typeName;
    }

    /// <summary>
    /// For navigation and logic actions, the name of the selected choice is returned. It is null
    /// when nothing is selected or the id is not among the choices. Any other action uses the raw
    /// address.
    /// </summary>
    private static string? ButtonBinding(ButtonComponentViewModel button)
    {
        return button.Action switch
        {
            ButtonAction.OpenDashboard => button.SelectedDashboardId is { } dashboardId ? button.DashboardChoices.FirstOrDefault(choice => choice.Id == dashboardId)?.Name : null,
            ButtonAction.RunLogicAction => button.SelectedActionId is { } actionId ? button.ActionChoices.FirstOrDefault(choice => choice.Id == actionId)?.Name : null,
            _ => button.Address
        };
    }

    private static string? SymbolName(SymbolComponentViewModel symbol)
    {
        // While artwork is available, the current name takes precedence over the reference.
        // Otherwise only the reference is used.
        if (!symbol.ArtworkUnavailable)
            return Text(symbol.CurrentName) ?? Text(symbol.Reference);
        return Text(symbol.Reference);
    }

    /// <summary>
    /// Returns null when no unit is selected or the selected id is absent from the options.
    /// </summary>
    private static string? ChoiceName(IEnumerable<ProcessRunChoice> choices, Guid? selectedId)
    {
        if (selectedId is not { } id)
            return null;
        return choices.FirstOrDefault(choice => choice.Id == id)?.Name;
    }

    /// <summary>
    /// Maps null, empty and whitespace-only strings to null and trims everything else, so "  Pump "
    /// becomes "Pump".
    /// </summary>
    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Preserves an exact removed snapshot for immediate restoration.
/// </summary>
public sealed class DashboardComponentRemoval
{
    /// <summary>
    /// An optional caller-supplied subject that replaces the count-based wording in the restore
    /// message.
    /// </summary>
    private readonly string? _label;

    /// <summary>
    /// Instances are created only through Capture and Restrict.
    /// </summary>
    private DashboardComponentRemoval(Guid dashboardId, string? label, IReadOnlyList<DashboardComponent> components, IReadOnlyList<DashboardConnectionNode> terminals)
    {
        DashboardId = dashboardId;
        _label = label;
        Components = components;
        Terminals = terminals;
    }

    public Guid DashboardId { get; }
    public IReadOnlyList<DashboardComponent> Components { get; }
    public IReadOnlyList<DashboardConnectionNode> Terminals { get; }

    /// <summary>
    /// Captures detached copies of the given components of the dashboard.
    /// Only connection terminals owned by the captured components are retained.
    /// </summary>
    public static DashboardComponentRemoval? Capture(DashboardDefinition dashboard, IReadOnlyCollection<Guid> componentIds, string? label = null)
    {
        System.ArgumentNullException.ThrowIfNull(dashboard, nameof(dashboard));
        System.ArgumentNullException.ThrowIfNull(componentIds, nameof(componentIds));

        // A set makes the lookups cheap and collapses repeated ids.
        var targets = componentIds.ToHashSet();
        // Copies follow the dashboard's own order, not the order of the requested ids. Requested
        // ids that are not on the dashboard are ignored.
        var components = dashboard.Components
            .Where(component => targets.Contains(component.Id))
            .Select(component => component.CreateDetachedCopy())
            .ToArray();
        // Returns null when none of the ids matched, so no empty snapshot is produced.
        if (components.Length == 0)
            return null;

        var terminals = new List<DashboardConnectionNode>();
        foreach (var network in dashboard.ConnectionNetworks)
        {
            foreach (var node in network.Nodes)
            {
                // Only terminal nodes whose ComponentId refers to a captured component are kept.
                // Other node kinds and other components' terminals stay behind.
                if (node.Kind == DashboardConnectionNodeKind.Terminal
                    && node.ComponentId is { } endpointId
                    && targets.Contains(endpointId))
                {
                    var copy = node.CreateDetachedCopy();
                    // The copy records the id of the network it came from.
                    copy.NetworkId = network.Id;
                    terminals.Add(copy);
                }
            }
        }

        return new DashboardComponentRemoval(dashboard.Id, label, components, terminals);
    }

    /// <summary>
    /// Narrows the removal to the given components and their terminals.
    /// Returns this instance when all components are kept, and null when none are.
    /// </summary>
    public DashboardComponentRemoval? Restrict(IReadOnlyCollection<Guid> componentIds)
    {
        System.ArgumentNullException.ThrowIfNull(componentIds, nameof(componentIds));
        // Any id not in the snapshot is simply ignored.
        var kept = componentIds.ToHashSet();
        var components = Components.Where(component => kept.Contains(component.Id)).ToArray();
        if (components.Length == 0)
            return null;
        // An equal count means nothing was dropped, so the same instance comes back instead of a
        // copy.
        if (components.Length == Components.Count)
            return this;

        var terminals = new List<DashboardConnectionNode>();
        // Terminals are narrowed with the same id set, so no terminal outlives its component.
        terminals.AddRange(Terminals.Where(terminal => terminal.ComponentId is { } componentId && kept.Contains(componentId)));
        return new DashboardComponentRemoval(DashboardId, _label, components, terminals.AsReadOnly());
    }

    /// <summary>
    /// Words the one restored effect. Terminals that were not reattached
    /// are reported as lost connections.
    /// </summary>
    public string DescribeRestore(int reattachedTerminals, Microsoft.Extensions.Localization.IStringLocalizer? text)
    {
        // Uses the label when one was given. Otherwise the singular key is used for one component,
        // and the plural key with the count for more.
        var subject = _label ?? (Components.Count == 1
            ? Say(text, "Undo_OneComponent")
            : Say(text, "Undo_ManyComponents", Components.Count));
        // The connection phrases below are appended directly to this text, with no separator added
        // here.
        var message = Say(text, "Undo_Restored", subject);

        if (reattachedTerminals > 0)
            message += reattachedTerminals == 1
                ? Say(text, "Undo_OneConnectionBack")
                : Say(text, "Undo_ManyConnectionsBack", reattachedTerminals);

        // Lost connections are the captured terminals that were not reattached. For example, with
        // 3 terminals and 2 reattached, the message gains the plural "back" phrase with 2 and the
        // singular "lost" phrase. When more are reported as reattached than were captured, the
        // result is negative and no loss phrase is added.
        var lost = Terminals.Count - reattachedTerminals;
        if (lost > 0)
            message += lost == 1
                ? Say(text, "Undo_OneConnectionLost")
                : Say(text, "Undo_ManyConnectionsLost", lost);

        return message;
    }

    // Falls back to the key when no localized text is available.
    private static string Say(Microsoft.Extensions.Localization.IStringLocalizer? text, string key, params object[] arguments)
        => text?[key, arguments].Value ?? key;
}
