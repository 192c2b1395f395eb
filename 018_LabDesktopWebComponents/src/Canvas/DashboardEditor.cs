/*
 * Builds localized labels for the editor's property and connection panels, and runs the add,
 * symbol-replacement, removal and undo actions for dashboard components. ClickAdd and
 * AddSymbolAsync find a free grid placement and pass it to AddCore. AddCore clamps the footprint,
 * stacks the new component above all others, rebuilds the view models, selects the component and
 * persists it. Symbol replacement first releases connection terminals that the new symbol lacks
 * and saves those networks, and only then swaps the symbol. Removal captures a restorable snapshot
 * before deleting, rebuilds from the still-loaded dashboard and offers an undo in the feed. Each
 * undo runs only while this editor is alive and still shows the same dashboard.
 */
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor : IAsyncDisposable
{
    /// <summary>
    /// Names the batch by kind only when the selection reports a shared kind and the catalog
    /// resolves it; a mixed selection or an unknown kind gets the plain count label.
    /// </summary>
    private string BatchSelectionLabel(ComponentSelection selection, IStringLocalizer text)
    {
        var descriptor = selection.SharedKind is { } kind ? Catalog.Find(kind) : null;
        return descriptor is null
            ? text["Props_BatchPlain", selection.Count]
            : text["Props_BatchOfKind", selection.Count, Catalog.NameOf(descriptor)];
    }
    /// <summary>
    /// Any kind not listed, including Terminal, falls through to the terminal label.
    /// </summary>
    private static string NodeKindLabel(DashboardConnectionNode node, IStringLocalizer text) => node.Kind switch
    {
        DashboardConnectionNodeKind.ConnectionPoint => text["Node_ConnectionPoint"],
        DashboardConnectionNodeKind.Junction => text["Node_Junction"],
        DashboardConnectionNodeKind.OpenEnd => text["Node_OpenEnd"],
        _ => text["Node_Terminal"]
    };
    private static string EndpointLabel(DashboardConnectionNetwork network, Guid nodeId, IStringLocalizer text)
    {
        // An id that is not among this network's nodes yields the missing-node label instead of
        // throwing.
        var node = network.Nodes.FirstOrDefault(candidate => candidate.Id == nodeId);
        if (node is null)
        {
            return text["Node_Missing"];
        }

        // Terminals are named by their anchor id and named connection points by their own name.
        // Junctions, open ends and unnamed points get a generic label, which is then paired with
        // the node's snapshot type label.
        var target = node.Kind switch
        {
            DashboardConnectionNodeKind.Terminal => text["Node_TerminalNamed", node.AnchorId!].Value,
            DashboardConnectionNodeKind.ConnectionPoint => string.IsNullOrWhiteSpace(node.Name)
                ? text["Node_ConnectionPoint"].Value
                : node.Name,
            DashboardConnectionNodeKind.Junction => text["Node_Junction"].Value,
            _ => text["Node_OpenEnd"].Value
        };
        return text["Node_Endpoint", target, TypeLabel(node.ConnectionTypeKeySnapshot, text)];
    }
    /// <summary>
    /// A type key with no known name, null included, shows the "not selected or conflicting" label.
    /// </summary>
    private static string TypeLabel(string? typeKey, IStringLocalizer text)
        => ConnectionTypeNames.NameOf(typeKey, text) ?? text["Type_NotSelectedOrConflicting"].Value;
    private static string UndefinedConnectionNote(string? firstType, string? secondType, IStringLocalizer text)
        => text["Conn_UndefinedPair", TypeLabel(firstType, text), TypeLabel(secondType, text)];
    /// <summary>
    /// The invariant culture with "0.##" keeps a dot separator and at most two decimals whatever
    /// the UI culture, so 3.456 prints as "3.46" and 4.0 as "4".
    /// </summary>
    private static string CoordinateLabel(double x, double y, IStringLocalizer text) => text["Coordinate_Grid",
        x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)];
    /// <summary>
    /// Eight compass directions, listed clockwise from North.
    /// </summary>
    private static IReadOnlyList<DashboardConnectionDirection> PointDirections { get; } = [
        DashboardConnectionDirection.North,
        DashboardConnectionDirection.NorthEast,
        DashboardConnectionDirection.East,
        DashboardConnectionDirection.SouthEast,
        DashboardConnectionDirection.South,
        DashboardConnectionDirection.SouthWest,
        DashboardConnectionDirection.West,
        DashboardConnectionDirection.NorthWest
    ];
    private string PointRoleName(DashboardConnectionRole role) => ConnectionRoleNames.For(role, L);
    private string RouteModeName(DashboardConnectionRouteMode mode)
        => mode == DashboardConnectionRouteMode.Automatic ? L["Conn_RouteAutomatic"] : L["Conn_RouteManual"];
    /// <summary>
    /// Values not listed, North included, fall through to the north label.
    /// </summary>
    private string PointDirectionName(DashboardConnectionDirection direction) => direction switch
    {
        DashboardConnectionDirection.NorthEast => L["Conn_DirectionNorthEast"],
        DashboardConnectionDirection.East => L["Conn_DirectionEast"],
        DashboardConnectionDirection.SouthEast => L["Conn_DirectionSouthEast"],
        DashboardConnectionDirection.South => L["Conn_DirectionSouth"],
        DashboardConnectionDirection.SouthWest => L["Conn_DirectionSouthWest"],
        DashboardConnectionDirection.West => L["Conn_DirectionWest"],
        DashboardConnectionDirection.NorthWest => L["Conn_DirectionNorthWest"],
        _ => L["Conn_DirectionNorth"]
    };
    private async Task AddConnectionPointAsync()
    {
        // Counts connection points across every network so that successive new points do not stack
        // on exactly the same spot.
        var points = Dashboard.ConnectionNetworks.SelectMany(network => network.Nodes)
            .Count(node => node.Kind == DashboardConnectionNodeKind.ConnectionPoint);
        // points % 5 runs 0..4, so the offset cycles through -1.5, -0.75, 0, 0.75 and 1.5. With 7
        // existing points, 7 % 5 = 2 gives offset 0 and the point lands at the grid centre (on a
        // 20-column grid, x = 10). The clamps keep it within the grid.
        var offset = ((points % 5) - 2) * 0.75;
        var x = Math.Clamp(Dashboard.Columns / 2d + offset, 0, Dashboard.Columns);
        var y = Math.Clamp(Dashboard.Rows / 2d + offset, 0, Dashboard.Rows);
        try
        {
            // The new network holds a single node, which is what lets Single() below pick it
            // without a search.
            var network = DashboardConnectionNetworkGraph.CreateConnectionPoint(Dashboard.Id, x, y);
            // Saved as one upsert with no removals.
            await SaveNetworksAsync([network], []);
            SelectConnectionNode(network.Nodes.Single().Id);
            Feed.Report(L["Feed_UntypedPointAdded"]);
        }
        catch (Exception ex) { ReportConnectionError(ex); }
    }
    private async Task ClickAdd(string kind)
    {
        var descriptor = Catalog.Find(kind);
        if (descriptor is null)
        {
            return;
        }
        // Searches for a free spot of the descriptor's default size among the current component
        // bounds.
        var free = DashboardLayout.FindPlacement(descriptor.DefaultWidth, descriptor.DefaultHeight,
            _components.Select(c => c.Bounds), Dashboard.Columns, Dashboard.Rows);
        await AddCore(kind, free.X, free.Y);
        // Re-renders through the renderer's dispatcher once the awaited add has finished.
        await InvokeAsync(StateHasChanged);
    }
    private async Task AddCore(string kind, int x, int y, string? symbolReference = null)
    {
        // An unknown kind returns silently, so nothing is created or persisted.
        var descriptor = Catalog.Find(kind);
        if (descriptor is null)
        {
            return;
        }
        // A blank or unknown reference gives null here, and the footprint then falls back to the
        // descriptor's default span.
        var chosen = FindSymbolInLibrary(symbolReference);
        var footprint = DashboardLayout.Clamp(InsertionFootprint(descriptor, chosen, x, y), Dashboard.Columns, Dashboard.Rows);
        // Clears any connection selection so the new component does not share selection state with
        // a connection element.
        ClearConnectionSelection();
        var component = Catalog.CreateComponent(descriptor, footprint);
        if (chosen is not null)
        {
            // Symbol components carry their library reference in PropertiesJson.
            component.PropertiesJson = ComponentCatalog.Serialize(new SymbolProperties { Reference = chosen.Reference });
        }
        component.DashboardId = Dashboard.Id;
        // The first component gets Z 0; otherwise it is max + 1. With existing Z values 0 and 3
        // the new one gets 4, which places it on top.
        component.Z = Dashboard.Components.Count == 0 ? 0 : Dashboard.Components.Max(c => c.Z) + 1;
        Dashboard.Components.Add(component);
        // Rebuild has to run before Find so that the view model for the new component exists;
        // persisting comes last.
        Rebuild();
        SetSelected(Find(component.Id.ToString()));
        await PersistAsync();
    }

    /// <summary>Resolves the chosen symbol's extents, which drive the insertion footprint — one
    /// grid cell per pixel (handbook §23) like every component. Left to the descriptor's default
    /// span a large menu symbol would land inside its neighbours, and an extent above the grid
    /// bound is clamped onto it.</summary>
    private static CellRect InsertionFootprint(ComponentDescriptor descriptor, SymbolCatalogItem? chosen, int x, int y) => chosen is { } item
        ? new CellRect(x, y, Math.Max(1, item.SuggestedWidth), Math.Max(1, item.SuggestedHeight))
        : new CellRect(x, y, descriptor.DefaultWidth, descriptor.DefaultHeight);
    /// <summary>
    /// Ordinal match on the same "Symbol" kind string that AddSymbolAsync passes to AddCore.
    /// </summary>
    private static bool IsSymbolKind(ComponentDescriptor descriptor) => string.Equals(descriptor.Kind, "Symbol", StringComparison.Ordinal);
    private async Task OpenSymbolLibraryAsync()
    {
        // Reloads the library when nothing is loaded yet or the user library was unavailable last
        // time; otherwise the cached library is reused.
        if (_symbolLibrary.Items.Count == 0 || _symbolLibrary.UserLibraryUnavailable) _symbolLibrary = await Catalog.LoadSymbolLibraryAsync();
        _addSymbolPicker = true;
    }

    private void CloseSymbolLibrary() => _addSymbolPicker = false;

    private async Task AddSymbolAsync(string reference)
    {
        var item = FindSymbolInLibrary(reference);
        if (item is null) return;
        // Math.Max(1, …) keeps a zero or negative suggested size at one cell, the same guard that
        // InsertionFootprint applies.
        var free = DashboardLayout.FindPlacement(Math.Max(1, item.SuggestedWidth), Math.Max(1, item.SuggestedHeight),
            _components.Select(component => component.Bounds), Dashboard.Columns, Dashboard.Rows);
        _lastAddedSymbolReference = item.Reference;
        await AddCore("Symbol", free.X, free.Y, item.Reference);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Blank references short-circuit to null; matching is ordinal and case-sensitive.
    /// </summary>
    private SymbolCatalogItem? FindSymbolInLibrary(string? reference)
        => string.IsNullOrWhiteSpace(reference) ? null : _symbolLibrary.Items.FirstOrDefault(item => string.Equals(item.Reference, reference, StringComparison.Ordinal));

    /// <summary>
    /// Builds an inline script handler string; both arguments pass through EscapeScriptLiteral so
    /// that a quote inside a reference cannot end the literal.
    /// </summary>
    private static string SymbolDragScript(SymbolCatalogItem item)
        => $"fentatiaEditor.startSymbolDrag(event, '{EscapeScriptLiteral("Symbol")}', '{EscapeScriptLiteral(item.Reference)}')";

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. The reverse order would double the
    /// backslash just added in front of each quote. Example: a'b becomes a\'b.
    /// </summary>
    private static string EscapeScriptLiteral(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal);

    private async Task ReplaceSelectedSymbolAsync(SymbolCatalogItem replacement)
    {
        // Does nothing unless a symbol is selected and the replacement has a different reference.
        if (_selected is not SymbolComponentViewModel symbol || string.Equals(symbol.Reference, replacement.Reference, StringComparison.Ordinal)) return;
        var retained = replacement.Terminals.Select(terminal => terminal.AnchorId).ToList();
        // Computes the network changes that detach this component's terminals whose anchors the
        // replacement does not keep.
        var prepared = DashboardConnectionNetworkGraph.ReleaseMissingTerminals(Dashboard.ConnectionNetworks, symbol.Component.Id, retained);
        // Counted against the networks as they stand before the save, for use in the feed message.
        var released = ReleasedTerminalCount(symbol.Component.Id, retained);
        if (prepared.Upserts.Count > 0)
        {
            // If saving fails, the method reports and stops without swapping the symbol, so the
            // symbol and its connections are never changed apart.
            try { await SaveNetworksAsync(prepared.Upserts, prepared.Removals); }
            catch (Exception exception) { ReportConnectionError(exception); return; }
        }
        // Replace reports the property slots that the new symbol could not keep, and these are
        // listed in the feed.
        var result = symbol.Replace(replacement);
        Feed.Report(ReplacementReport(replacement, released, result.DroppedSlots));
        await InvokeAsync(StateHasChanged);
    }

    private int ReleasedTerminalCount(Guid componentId, IReadOnlyCollection<string> retainedAnchorIds) =>
        Dashboard.ConnectionNetworks.SelectMany(network => network.Nodes).Count(node =>
            node.Kind == DashboardConnectionNodeKind.Terminal && node.ComponentId == componentId && (node.AnchorId is null || !retainedAnchorIds.Contains(node.AnchorId, StringComparer.Ordinal)));

    private string ReplacementReport(SymbolCatalogItem replacement, int releasedTerminals, IReadOnlyList<string> droppedSlots)
    {
        var message = L["Feed_SymbolChanged", replacement.Name].Value;
        if (releasedTerminals > 0)
        {
            // One released terminal uses the singular sentence; more use the plural sentence with
            // the count.
            message += releasedTerminals == 1 ? L["Feed_SymbolChangedLooseEnd"].Value : L["Feed_SymbolChangedLooseEnds", releasedTerminals].Value;
        }
        if (droppedSlots.Count > 0)
        {
            message += L["Feed_SymbolChangedDroppedSlots", string.Join(", ", droppedSlots)].Value;
        }
        return message;
    }

    // Removal is captured before delete and described after the post-save area rebuild — an
    // action described from a navigation that this same save is about to invalidate is a stale
    // paragraph under a fresh heading (handbook §6). No full reload: the surviving rows are
    // unchanged, so rebuilding from the still-loaded dashboard costs less and keeps interaction
    // state. Handbook §214-215, §365-366.
    private async Task RemoveSelected(bool fromProperties = false)
    {
        // A multi-selection takes the batch path; a single one goes through RemoveComponentAsync.
        if (_selection.Count > 1)
        {
            await RemoveSelectedComponentsAsync(fromProperties);
            return;
        }
        if (_selected is not { } selected)
        {
            return;
        }
        await RemoveComponentAsync(selected.Component.Id, Catalog.NameOf(selected.Descriptor), fromProperties);
    }
    private async Task RemoveSelectedComponentsAsync(bool fromProperties = false)
    {
        // The ids are copied into a list first, because deleting and rebuilding changes the
        // selection.
        var targets = _selection.Select(vm => vm.Component.Id).ToList();
        // Captured before the delete removes the rows: one tray can name the batch once it is
        // restored as a set (handbook D252). Restore uses the same path as deleting a group.
        var captured = DashboardComponentRemoval.Capture(Dashboard, targets, null);
        var removedIds = new List<Guid>();
        try
        {
            foreach (var componentId in targets)
            {
                // A false result means the row was already gone, so only the confirmed deletions
                // are collected.
                if (await Dashboards.DeleteDashboardComponentAsync(Dashboard, componentId))
                {
                    removedIds.Add(componentId);
                }
            }
        }
        catch (Exception ex) { await ReloadAfterSaveFailureAsync(ex); return; }
        ClearConnectionSelection();
        Rebuild();
        ShowComponentsArea(fromProperties);
        // The message reports either all of the components or "n of m". The captured snapshot is
        // narrowed to the rows actually deleted, so undo restores only those; a null capture gives
        // a report without an undo.
        OfferUndo(removedIds.Count == targets.Count
            ? L["Feed_RemovedComponents", removedIds.Count].Value
            : L["Feed_RemovedSomeComponents", removedIds.Count, targets.Count].Value,
            captured?.Restrict(removedIds));
    }
    private async Task RemoveComponentAsync(Guid componentId, string displayName, bool fromProperties = false)
    {
        // Captured before the delete, while the component and its terminals are still on the
        // loaded dashboard.
        var removal = DashboardComponentRemoval.Capture(Dashboard, [componentId], displayName);
        bool removed;
        try { removed = await Dashboards.DeleteDashboardComponentAsync(Dashboard, componentId); }
        catch (Exception ex) { await ReloadAfterSaveFailureAsync(ex); return; }
        if (!removed)
        {
            // Another actor removed the row while this editor still showed it. Rebuild, then say
            // plainly: "removed", not "failed".
            Rebuild();
            Feed.Report(L["Feed_ComponentAlreadyRemoved"]);
            return;
        }
        ClearConnectionSelection();
        Rebuild();
        ShowComponentsArea(fromProperties);
        OfferUndo(L["Feed_Removed", displayName].Value, removal);
    }
    private void ShowComponentsArea(bool fromProperties)
    {
        _activeArea = DashboardEditorArea.Components;
        if (fromProperties)
        {
            // The heading is focused only when the removal started from the properties panel, and
            // only if the tools body is visible.
            _focusActiveAreaHeading = ToolsBodyVisible;
        }
    }
    private void OfferUndo(string message, DashboardComponentRemoval? removal)
    {
        // Without a snapshot there is nothing to restore, so the message goes out with no undo
        // offer.
        if (removal is null)
        {
            Feed.Report(message);
            return;
        }
        OfferUndo(message, () => UndoRemovalAsync(removal));
    }
    /// <summary>
    /// The undo label and callback travel with the feed entry and run only when the user takes the
    /// offer.
    /// </summary>
    private void OfferUndo(string message, Func<Task> undo) => Feed.Report(message, new ActionFeedOffer(UndoLabel, undo));
    private async Task UndoRemovalAsync(DashboardComponentRemoval removal)
    {
        if (!CanUndoHere(removal.DashboardId))
        {
            return;
        }
        await RestoreRemovedAsync(removal);
        await InvokeAsync(StateHasChanged);
    }
    private bool CanUndoHere(Guid dashboardId)
    {
        // Undo is refused once the editor is disposed or now shows a different dashboard, because
        // the captured snapshot belongs to the original one.
        if (!_disposed && dashboardId == Dashboard.Id)
        {
            return true;
        }
        Feed.Report(UndoOutOfReachMessage, true);
        return false;
    }
    private async Task RestoreRemovedAsync(DashboardComponentRemoval removal)
    {
        try
        {
            // Restores the components and their terminals together and returns the networks that
            // are used in the restore description.
            var restoredNetworks = await Dashboards.RestoreDashboardComponentsAsync(Dashboard, removal.Components, removal.Terminals);
            ClearConnectionSelection();
            // A single restored component passes its id to Rebuild; a batch passes null and
            // switches to the components area instead.
            Rebuild(removal.Components.Count == 1 ? removal.Components[0].Id : null);
            if (removal.Components.Count > 1)
            {
                _activeArea = DashboardEditorArea.Components;
            }
            Feed.Report(removal.DescribeRestore(restoredNetworks, Words));
        }
        catch (Exception ex) { Feed.Report(L["Feed_UndoFailed", DashboardRefusalText.Of(ex, Words) ?? ex.Message], true); }
    }
    private void OfferConnectionUndo(string message, DashboardConnectionRemoval removal)
        => OfferUndo(message, () => UndoConnectionRemovalAsync(removal));
    private async Task UndoConnectionRemovalAsync(DashboardConnectionRemoval removal)
    {
        // Connection undo passes through the same guard as component undo before it restores
        // anything.
        if (!CanUndoHere(removal.DashboardId))
        {
            return;
        }
        await RestoreConnectionAsync(removal);
        await InvokeAsync(StateHasChanged);
    }
}
