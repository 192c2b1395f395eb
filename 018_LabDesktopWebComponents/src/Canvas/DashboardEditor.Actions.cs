using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Web.Resources;
using EditorResources = Lab.Desktop.Web.Resources.DashboardStrings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor
{
    #region  Blazor: Parameters and Services and Methods   

    private IReadOnlyList<DashboardComponentListItem> FilteredComponentList
    {
        get
        {
            var search = _componentsSearch.Trim();
            var cached = _searchedComponentList;
            // The filtered list is reused only while the trimmed search text is ordinally
            // identical to the text it was built for. Surrounding spaces do not force a new pass,
            // but a change of case does.
            if (cached is not null && string.Equals(_searchedFor, search, StringComparison.Ordinal))
            {
                return cached;
            }
            _searchedFor = search;
            // An empty search keeps every item. Otherwise an item stays when its type name, its
            // identification or its derived identification contains the text.
            IReadOnlyList<DashboardComponentListItem> fresh = [.. ComponentList.Where(item =>
                search.Length == 0
                || Contains(item.TypeName, search) || Contains(item.Identification, search) || Contains(DashboardComponentListProjection.DerivedIdentification(item), search))];
            // The result is stored together with the search text set above, so the next read with
            // the same text returns this same list.
            return _searchedComponentList = fresh;
        }
    }

    // The empty states are deliberately two: "nothing has been drawn" invites a
    // different action than "nothing matches your search".
    private string? ComponentListEmptyText
    {
        get
        {
            // The empty text is only shown when the filtered list has nothing in it. A non-empty
            // result always hides it.
            if (FilteredComponentList.Count > 0)
            {
                return null;
            }
            return ComponentList.Count == 0
                ? L[nameof(EditorResources.Components_NoneYet)].Value
                : L[nameof(EditorResources.Add_NoMatches)].Value;
        }
    }

    private bool MatchesAddFilter(ComponentDescriptor descriptor)
    {
        // An empty category means all categories, so only a chosen category can exclude a
        // descriptor.
        if (_addCategory.Length > 0
            && !string.Equals(descriptor.Category, _addCategory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The search is checked against the localised name, detail and category name, not the raw
        // descriptor fields.
        var search = _addSearch.Trim();
        return search.Length == 0
               || Contains(Catalog.NameOf(descriptor), search)
               || Contains(Catalog.DetailOf(descriptor), search)
               || Contains(Catalog.CategoryNameOf(descriptor.Category), search);
    }

    // The point lives under Symbols so finding it needs nothing more exotic than the
    // add palette already does: a search box and a category filter.
    private bool MatchesConnectionPointFilter()
    {
        // Without a "Symbol" descriptor in the catalog there is no category to place the point
        // under, so the point never shows in the palette.
        var category = Catalog.Find("Symbol")?.Category;
        if (category is null)
        {
            return false;
        }
        if (_addCategory.Length > 0
            && !string.Equals(category, _addCategory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var search = _addSearch.Trim();
        return search.Length == 0
               || Contains(ConnectionPointName, search)
               || Contains(ConnectionPointDescription, search)
               || Contains(category, search);
    }

    /// <summary>
    /// A palette category holds the connection point when it contains a descriptor of the exact,
    /// case-sensitive kind "Symbol".
    /// </summary>
    private static bool OwnsConnectionPoint(PaletteCategory category) =>
        category.Components.Any(descriptor =>
            string.Equals(descriptor.Kind, "Symbol", StringComparison.Ordinal));

    /// <summary>
    /// A null value never matches, so items with missing fields drop out of a non-empty search
    /// instead of throwing.
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value is not null && TextSearch.Contains(value, search);

    // Two different reasons to look are tangled in this one event. A write of our own
    // is already in the aggregate and needs no echo. A write another instance made of
    // the same dashboard only marks this one as written elsewhere.
    private void OnDashboardServiceChanged(object? sender, DashboardDefinition? saved)
    {
        // After disposal, or with nothing saved, the event is ignored. Nothing is dispatched to a
        // component that is gone.
        if (_disposed || saved is null)
        {
            return;
        }
        // Reference identity, not id, tells our own aggregate apart from another copy of the same
        // dashboard.
        if (!ReferenceEquals(saved, Dashboard))
        {
            // Another instance of the same dashboard saved. Never adopt the other object,
            // since that would hand out a second copy of everything. A save of a
            // different dashboard is none of this instance's business.
            if (Dashboard is { } current && saved.Id == current.Id)
            {
                // The event can arrive on any thread, so the flag is set through the renderer's
                // dispatcher. The returned task is deliberately not awaited.
                _ = InvokeAsync(() => TakeWriteElsewhere(saved));
            }
            return;
        }
        // Our own save is likewise handled on the renderer's thread. A render is requested only
        // when the view was rebuilt.
        _ = InvokeAsync(() =>
        {
            if (TakeOutsideSave(saved))
            {
                StateHasChanged();
            }
        });
    }
    // The one thread this runs on decides whether there is a question to ask at all.
    private void TakeWriteElsewhere(DashboardDefinition saved)
    {
        // The checks are repeated because Dashboard or the disposed state may have changed between
        // the event and this dispatched call.
        if (!_disposed && !ReferenceEquals(saved, Dashboard) && saved.Id == Dashboard.Id)
        {
            _writtenElsewhere = true;
        }
    }

    // An echo of our own write is recognised by the object rather than asked of the
    // aggregate. A write is taken only when something had been written elsewhere since,
    // or what it holds is not what is on screen.
    private bool TakeOutsideSave(DashboardDefinition saved)
    {
        // Because && binds tighter than ||, this returns early unless something was written
        // elsewhere or the rendered ids no longer match the saved ones.
        if (_disposed
            || !ReferenceEquals(saved, Dashboard)
            || !_writtenElsewhere && RenderableComponentIdsMatch())
        {
            return false;
        }
        // The rebuild runs before true is returned, so the caller's StateHasChanged renders the
        // rebuilt components.
        RebuildKeepingSelection();
        return true;
    }

    // Only what becomes a rendered component is compared, and only by identity, so it
    // is a handful of Guid comparisons rather than an equality over every property the
    // definition carries.
    private bool RenderableComponentIdsMatch()
    {
        // Both the count and the membership must agree. With three saved components and three
        // rendered ones where one id differs, the check fails. Duplicate saved ids collapse in the
        // set and make the count differ.
        var persistedIds = Dashboard.Components.Select(static component => component.Id).ToHashSet();
        return persistedIds.Count == _components.Count
            && _components.All(component => persistedIds.Contains(component.Component.Id));
    }

    private void OnAddSearch(string text)
    {
        _addSearch = text;
    }

    private void OnAddCategory(string value)
    {
        _addCategory = value;
    }

    /// <summary>
    /// The leading empty string is the "all categories" option and is labelled separately below.
    /// </summary>
    private IReadOnlyList<string> AddCategoryOptions => [
        string.Empty, .. Catalog.Categories.Select(c => c.Name)];

    private string AddCategoryOptionLabel(string category) =>
        category.Length == 0
            ? L[nameof(EditorResources.Add_AllCategories)]
            : Catalog.CategoryNameOf(category);

    private void OnComponentsSearch(string text)
    {
        _componentsSearch = text;
    }

    // Whether the tool content is drawn at all: while the pane is pinned, or while
    // the overlay is open over the collapsed pane.
    private bool ToolsBodyVisible => !_toolsCollapsed || _toolsOverlayOpen;

    private void OpenArea(DashboardEditorArea area)
    {
        // Only when the tool content is hidden does opening an area bring up the overlay.
        var reopen = !ToolsBodyVisible;
        // Whether the overlay must open is decided before the area changes, because the visibility
        // test depends on state set below.
        _activeArea = area;
        if (reopen)
        {
            // Rail focus is dropped before the overlay opens, so the rail and the area heading
            // never both ask for focus.
            DropToolsRailFocus();
            _toolsOverlayOpen = true;
        }
        // Opened, the new area's first control is what needs the focus. Switching
        // between two visible areas moves no focus at all.
        _focusActiveAreaHeading = reopen;
    }

    private async Task CollapseToolsAsync()
    {
        // The overlay is closed as well, so a collapsed pane never keeps an open overlay. Focus
        // moves from the body to the rail because the body is no longer drawn.
        _toolsCollapsed = true;
        _toolsOverlayOpen = false;
        DropToolsBodyFocus();
        _focusToolsRail = true;
        // The script call comes after the local state change, so the next render already reflects
        // the collapse whatever the call does.
        await ToolsPaneCommandAsync("fentatiaMasterDetail.setEndPaneCollapsed", _toolsPane, true);
    }

    private async Task PinToolsAsync()
    {
        // Pinning also closes the overlay, since the body is now drawn in place.
        _toolsCollapsed = false;
        _toolsOverlayOpen = false;
        DropToolsRailFocus();
        _focusActiveAreaHeading = true;
        await ToolsPaneCommandAsync("fentatiaMasterDetail.setEndPaneCollapsed", _toolsPane, false);
    }

    private void CloseToolsOverlay()
    {
        // Closing an overlay that is not open must not steal focus to the rail.
        if (!_toolsOverlayOpen)
        {
            return;
        }
        _toolsOverlayOpen = false;
        DropToolsBodyFocus();
        _focusToolsRail = true;
    }

    // A drag that begins over the overlay closes it, so the canvas beneath is free
    // to take the drop.
    private void OnToolsContentDragStart()
    {
        if (_toolsOverlayOpen)
        {
            _toolsOverlayOpen = false;
            DropToolsBodyFocus();
        }
    }

    private void DropToolsBodyFocus()
    {
        _activeAreaHeading = default;
        _focusActiveAreaHeading = false;
    }

    private void DropToolsRailFocus()
    {
        _toolsRail = default;
        _focusToolsRail = false;
    }

    // An item picked from the list is selected and brought into the viewport so the
    // selection is a thing the operator can see rather than find by scrolling.
    private async Task SelectFromListAsync(DashboardComponentListItem item)
    {
        // A component pick always ends any wire selection first, so one kind of selection never
        // shows beside the other.
        ClearConnectionSelection();
        if (item.ViewModel is { } component)
        {
            SetSelected(component);
        }
        else
        {
            // Not yet placed on the canvas, so it is selected by id alone.
            SetSelected(null);
            // The id is set after SetSelected(null), which would otherwise clear it again.
            _selectedComponentId = item.Component.Id;
            ActivateProperties();
        }
        // The reveal runs after the selection is set, so the item brought into view is already
        // marked as selected.
        await CanvasInteropAsync("fentatiaEditor.revealComponent", _gridId, item.Component.Id.ToString());
    }

    [JSInvokable]
    public void Select(string id, bool additive)
    {
        // A null or unknown id gives no hit. A plain click then clears the selection, and an
        // additive click also falls through to clearing.
        var hit = id is null ? null : _components.FirstOrDefault(c => c.Component.Id.ToString() == id);
        ClearConnectionSelection();
        if (additive && hit is not null)
        {
            ToggleSelected(hit);
        }
        else
        {
            SetSelected(hit);
        }
        FocusCanvas();
        _ = InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task CommitMove(string id, int x, int y)
    {
        if (Find(id) is { } component)
        {
            // Dragging a member of the selection moves the whole selection. Dragging any other
            // component moves only that component.
            var selection = _selection.Contains(component) ? Selection : ComponentSelection.Of(component);
            var dx = x - component.Bounds.X;
            var dy = y - component.Bounds.Y;
            foreach (var member in selection.Items)
            {
                await MoveByIdAsync(member.Component.Id.ToString(), member.Bounds.X + dx, member.Bounds.Y + dy);
            }
            await InvokeAsync(StateHasChanged);
        }
    }

    [JSInvokable]
    public async Task CommitResize(string id, int w, int h)
    {
        if (Find(id) is { } component)
        {
            await ResizeByIdAsync(component.Component.Id.ToString(), w, h);
            await InvokeAsync(StateHasChanged);
        }
    }

    [JSInvokable]
    public async Task AddAt(string kind, int x, int y, string? symbolReference)
    {
        // Only a non-empty reference is remembered, so an add without one keeps the previous
        // symbol reference.
        if (!string.IsNullOrEmpty(symbolReference))
        {
            _lastAddedSymbolReference = symbolReference;
        }
        await AddCore(kind, x, y, symbolReference);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task ClearSelection()
    {
        ClearConnectionSelection();
        SetSelected(null);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task DeleteSelection()
    {
        await DeleteSelectionAsync();
        // The key came from outside the form, so the view has to be told about whatever
        // the work changed. A click does the same, from the control that took it.
        await InvokeAsync(StateHasChanged);
    }

    // A segment that is the only thing selected removes the line and leaves both ends and
    // the components where they are. A component selection removes the components.
    private async Task DeleteSelectionAsync()
    {
        // While a connection operation is in progress, the delete key does nothing, so a second
        // change cannot start on top of the first.
        if (_connectionBusy)
        {
            return;
        }
        // A selected segment takes priority over nodes and components.
        if (SelectedConnectionSegment is not null)
        {
            await DeleteSelectedSegmentAsync();
            return;
        }
        if (SelectedConnectionNode is { } node)
        {
            // A point can be taken away here. Any other node only gets a hint explaining
            // why it cannot be removed on its own.
            if (node.Kind == DashboardConnectionNodeKind.ConnectionPoint)
            {
                await RemoveSelectedConnectionPointAsync();
                return;
            }
            Feed.Report(node.Kind == DashboardConnectionNodeKind.Junction
                ? L[nameof(EditorResources.Conn_RemoveBranchHint)]
                : L[nameof(EditorResources.Conn_RemoveOpenEndHint)]);
            return;
        }
        // With more than one component selected, they are removed together. A single selection
        // goes through the per-item path below.
        if (_selection.Count > 1)
        {
            await RemoveSelectedComponentsAsync(false);
        }
        else if (SelectedComponentItem is { } item)
        {
            await RemoveComponentAsync(item.Component.Id, item.TypeName, false);
        }
    }

    private void FocusCanvas()
    {
        _focusCanvas = true;
        _focusActiveAreaHeading = false;
    }

    private ComponentViewModel? Find(string? id) => _components.FirstOrDefault(c => c.Component.Id.ToString() == id);

    private ComponentSelection Selection => ComponentSelection.Of(_selection);

    private void SetSelected(ComponentViewModel? selected)
    {
        // Flags are cleared before the list is emptied, because afterwards the previous members
        // can no longer be reached.
        foreach (var component in _selection)
        {
            component.IsSelected = false;
        }
        _selection.Clear();
        _selected = selected;
        _selectedComponentId = selected?.Component.Id;
        // Clearing the selection never switches the tools area. Only a real selection activates
        // Properties.
        if (selected is null)
        {
            return;
        }
        _selection.Add(selected);
        selected.IsSelected = true;
        ActivateProperties();
    }

    // A component that is already selected and is shift-clicked again leaves the
    // selection instead.
    private void ToggleSelected(ComponentViewModel component)
    {
        if (_selection.Remove(component))
        {
            component.IsSelected = false;
            // The most recently added remaining member becomes the primary one.
            _selected = _selection.Count > 0 ? _selection[^1] : null;
        }
        else
        {
            _selection.Add(component);
            component.IsSelected = true;
            _selected = component;
        }
        _selectedComponentId = _selected?.Component.Id;
        ActivateProperties();
    }

    /// <summary>
    /// Replaces the selection with the given components; the last of them becomes the
    /// primary one.
    /// </summary>
    private void SetSelection(IEnumerable<ComponentViewModel> components)
    {
        // SetSelected(null) clears the flags and the list without activating Properties. This
        // method activates it itself, and only when something was selected.
        SetSelected(null);
        foreach (var component in components)
        {
            _selection.Add(component);
            component.IsSelected = true;
        }
        // An empty sequence leaves nothing selected and no primary id.
        _selected = _selection.Count > 0 ? _selection[^1] : null;
        _selectedComponentId = _selected?.Component.Id;
        if (_selected is not null)
        {
            ActivateProperties();
        }
    }

    /// <summary>
    /// Turns a member of the selection into the one the Properties pane is about,
    /// without changing the selection itself.
    /// </summary>
    private void MakePrimary(ComponentViewModel component)
    {
        // The component is assumed to be in the selection already, since neither the list nor its
        // flag is touched here.
        _selected = component;
        _selectedComponentId = component.Component.Id;
        ActivateProperties();
    }


    private void ActivateProperties()
    {
        // Properties is activated only when another area is active. Reselecting while Properties
        // is already open moves no focus.
        if (_activeArea != DashboardEditorArea.Properties)
        {
            _activeArea = DashboardEditorArea.Properties;
            // Only a visible area's first control can take the focus.
            _focusActiveAreaHeading = ToolsBodyVisible;
        }
    }

    // The one commit path for a drag that started on a terminal and ended somewhere.
    // What it does is decided here, at the moment of release, from what is under the
    // pointer: a segment is branched, a node of a network is joined, a free terminal of
    // a component is connected, and otherwise a wire is drawn to a freshly placed point.
    // Ids are resolved by id and the current viewmodel looked up here: _components is
    // rebuilt after every committed action, and a reference captured earlier would by
    // now belong to a component that no longer exists.
    private async Task CommitTerminalConnectionAsync(DashboardTerminalConnectionGesture gesture)
    {
        // An unparseable id and a terminal that has vanished are reported the same way, as a gone
        // source terminal.
        if (!Guid.TryParse(gesture.SourceComponentId, out var sourceId)
            || !TryGetTerminal(sourceId, gesture.SourceAnchorId, out var sourceComponent, out var sourceTerminal))
        {
            ReportConnectionError(L[nameof(EditorResources.Feed_SourceTerminalGone)]);
            return;
        }

        // One conductor per terminal. A second wire out of the same point is refused
        // outright.
        if (DashboardConnectionNetworkGraph.TerminalIsOccupied(
                Dashboard.ConnectionNetworks, sourceId, gesture.SourceAnchorId))
        {
            ReportConnectionError(L[nameof(EditorResources.Feed_TerminalAlreadyConnected)]);
            return;
        }

        // A drop on a segment is taken first: the network is branched where the
        // wire was dropped.
        if (Guid.TryParse(gesture.TargetSegmentId, out var segmentId))
        {
            // The segment may have been removed since the drag began. That is reported, not
            // thrown.
            var lineNetwork = DashboardConnectionNetworkGraph.FindNetwork(
                Dashboard.ConnectionNetworks, segmentId, out _);
            if (lineNetwork is null)
            {
                ReportConnectionError(L[nameof(EditorResources.Feed_TargetSegmentGone)]);
                return;
            }

            try
            {
                var branched = DashboardConnectionNetworkGraph.BranchFromTerminal(
                    lineNetwork,
                    segmentId,
                    sourceId,
                    gesture.SourceAnchorId,
                    gesture.SourceX,
                    gesture.SourceY,
                    SymbolTerminalResolver.ResolveRole(sourceTerminal.Role),
                    ResolveDirection(sourceComponent, sourceTerminal),
                    sourceComponent.ResolveTerminalType(gesture.SourceAnchorId),
                    gesture.TargetX,
                    gesture.TargetY);
                await SaveNetworksAsync([branched], []);
                // The new branch node is found by its kind and by the drop position within the
                // Nearly tolerance. First throws if no node matches, and the catch below reports
                // that.
                SelectConnectionNode(branched.Nodes
                    .First(node => node.Kind == DashboardConnectionNodeKind.Junction
                        && Nearly(node.X, gesture.TargetX)
                        && Nearly(node.Y, gesture.TargetY)).Id);
                Feed.Report(L[nameof(EditorResources.Feed_BranchCreated)]);
            }
            catch (Exception exception)
            {
                ReportConnectionError(exception);
            }
            return;
        }

        // A node already in a network is taken second.
        if (Guid.TryParse(gesture.TargetNodeId, out var nodeId)
            && DashboardConnectionNetworkGraph.FindNetworkForNode(
                    Dashboard.ConnectionNetworks, nodeId, out var node) is { } existingNetwork
            && node is not null)
        {
            // A branch only takes a terminal when the network has a definite type and the
            // terminal carries that same type.
            var wireType = sourceComponent.ResolveTerminalType(gesture.SourceAnchorId);
            // The type check applies only to branch nodes. Points and open ends accept the
            // terminal, possibly leaving the network undefined.
            if (node.Kind == DashboardConnectionNodeKind.Junction)
            {
                if (existingNetwork.ConnectionTypeKey is null)
                {
                    ReportConnectionError(L[nameof(EditorResources.Feed_UndefinedCannotBranch)]);
                    return;
                }
                if (wireType is null || !string.Equals(
                        wireType, existingNetwork.ConnectionTypeKey, StringComparison.Ordinal))
                {
                    ReportConnectionError(L[nameof(EditorResources.Feed_TypeMustMatchToBranch)]);
                    return;
                }
            }
            // Undefined is allowed here, with a note saying what was produced. Refusing it
            // would leave an operator unable to finish a network whose rest is undefined,
            // and undefined is a reachable state rather than an invalid one.
            await ConnectTerminalAsync(
                nodeId, sourceId, gesture, sourceComponent, existingNetwork, sourceTerminal, allowUndefined: true);
            return;
        }

        // A free terminal of a component is taken third. Dropping a wire back onto
        // the terminal it started from does nothing.
        if (Guid.TryParse(gesture.TargetComponentId, out var targetId)
            && !string.IsNullOrWhiteSpace(gesture.TargetAnchorId))
        {
            // Only the very same terminal on the same component is ignored. Another terminal of
            // the same component can be connected.
            if (sourceId == targetId
                && string.Equals(gesture.SourceAnchorId, gesture.TargetAnchorId, StringComparison.Ordinal))
            {
                return;
            }

            // The null-forgiving operator is sound here because the anchor was checked for
            // whitespace above.
            if (!TryGetTerminal(targetId, gesture.TargetAnchorId!, out var target, out var targetTerminal))
            {
                ReportConnectionError(L[nameof(EditorResources.Feed_TargetTerminalGone)]);
                return;
            }

            // Each terminal has one conductor: checked by what is actually in the
            // aggregate, so a second wire is refused here rather than discovered
            // later in a malformed document.
            if (DashboardConnectionNetworkGraph.TerminalIsOccupied(
                    Dashboard.ConnectionNetworks, targetId, gesture.TargetAnchorId!))
            {
                ReportConnectionError(L[nameof(EditorResources.Feed_TerminalAlreadyConnected)]);
                return;
            }

            await CreateTerminalPairAsync(gesture, sourceId, sourceComponent, sourceTerminal, targetId, target, targetTerminal, allowUndefined: true);
            return;
        }

        // Nothing usable lay under the pointer, so a new network is created from the terminal to a
        // point at the drop position.
        try
        {
            var network = DashboardConnectionNetworkGraph.CreateTerminalToPointConnection(
                Dashboard.Id,
                sourceId,
                gesture.SourceAnchorId,
                gesture.SourceX,
                gesture.SourceY,
                SymbolTerminalResolver.ResolveRole(sourceTerminal.Role),
                ResolveDirection(sourceComponent, sourceTerminal),
                sourceComponent.ResolveTerminalType(gesture.SourceAnchorId),
                gesture.TargetX,
                gesture.TargetY);
            await SaveNetworksAsync([network], []);
            // The freshly created point node is selected, so the operator can drag it on at once.
            SelectConnectionNode(network.Nodes
                .First(node => node.Kind == DashboardConnectionNodeKind.ConnectionPoint).Id);
            Feed.Report(L[nameof(EditorResources.Feed_PointCreated)]);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    // The third commit: a pair of free terminals joined by a single two-node network
    // created in one go, so the operation is one change and one undo step rather than
    // a network plus a separate join.
    private async Task CreateTerminalPairAsync(
        DashboardTerminalConnectionGesture gesture,
        Guid sourceComponentId,
        SymbolComponentViewModel sourceSymbol,
        SymbolTerminalDefinition sourceTerminal,
        Guid targetComponentId,
        SymbolComponentViewModel targetSymbol,
        SymbolTerminalDefinition targetTerminal,
        bool allowUndefined)
    {
        try
        {
            var network = DashboardConnectionNetworkGraph.CreateTerminalConnection(
                Dashboard.Id,
                sourceComponentId,
                gesture.SourceAnchorId,
                gesture.SourceX,
                gesture.SourceY,
                SymbolTerminalResolver.ResolveRole(sourceTerminal.Role),
                ResolveDirection(sourceSymbol, sourceTerminal),
                sourceSymbol.ResolveTerminalType(gesture.SourceAnchorId),
                targetComponentId,
                gesture.TargetAnchorId,
                gesture.TargetX,
                gesture.TargetY,
                SymbolTerminalResolver.ResolveRole(targetTerminal.Role),
                ResolveDirection(targetSymbol, targetTerminal),
                targetSymbol.ResolveTerminalType(gesture.TargetAnchorId),
                allowUndefined);
            // The save happens before the selection, so the segment id is selected against
            // networks that are already stored.
            await SaveNetworksAsync([network], []);
            // The one segment of the wire just drawn, selected by identity.
            SelectConnectionSegment(network.Segments.Single().Id);
            // An undefined result is explained by naming both terminal types. A defined one
            // reports the joined type.
            Feed.Report(network.ConnectionTypeKey is null
                ? UndefinedConnectionNote(
                    sourceSymbol.ResolveTerminalType(gesture.SourceAnchorId),
                    targetSymbol.ResolveTerminalType(gesture.TargetAnchorId),
                    L)
                : L[nameof(EditorResources.Feed_ConnectedTerminals), TypeLabel(network.ConnectionTypeKey, L)].Value);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }
    #endregion
}
