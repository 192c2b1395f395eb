/*
 * The editor turns canvas connection gestures (branching off a segment, redrawing a route, moving
 * a node, reconnecting a loose end) and property-panel edits into new connection network versions
 * built by DashboardConnectionNetworkGraph, then persists them. Each commit method parses the
 * gesture ids and finds the owning network in Dashboard.ConnectionNetworks. Where a terminal is
 * the target, it checks occupancy first. It then computes the new version inside a try block,
 * saves it through SaveNetworksAsync, re-selects the affected segment or node and reports to the
 * feed. Resetting a route, deleting a segment and removing a point capture an undo record before
 * saving and offer it afterwards. Every failure, whether thrown by the graph or by the save, ends
 * in ReportConnectionError.
 */
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor
{
    // Connection editing: the operations below produce new network versions
    // and persist them.
    private async Task CommitSegmentBranchAsync(DashboardSegmentBranchGesture gesture)
    {
        // Any id that fails to parse, a missing terminal, or a segment found in no network ends
        // the gesture silently, with no feed message and nothing saved.
        if (!Guid.TryParse(gesture.SourceSegmentId, out var segmentId)
            || !Guid.TryParse(gesture.TargetComponentId, out var componentId)
            || !TryGetTerminal(
                componentId,
                gesture.TargetAnchorId,
                out var targetSymbol,
                out var targetTerminal)
            || DashboardConnectionNetworkGraph.FindNetwork(
                Dashboard.ConnectionNetworks,
                segmentId,
                out _) is not { } sourceNetwork)
        {
            return;
        }

        // Occupancy is checked across all of the dashboard's networks, not only the source
        // network, and before any new version is built.
        if (DashboardConnectionNetworkGraph.TerminalIsOccupied(
            Dashboard.ConnectionNetworks,
            componentId,
            gesture.TargetAnchorId))
        {
            ReportConnectionError(L["Feed_TerminalAlreadyConnected"]);
            return;
        }

        try
        {
            // Role, direction and type come from the target symbol's current terminal definition;
            // direction takes the symbol's rotation and flips into account. The junction position
            // comes from the gesture.
            var branched = DashboardConnectionNetworkGraph.BranchFromTerminal(
                sourceNetwork,
                segmentId,
                componentId,
                gesture.TargetAnchorId,
                gesture.TargetX,
                gesture.TargetY,
                SymbolTerminalResolver.ResolveRole(targetTerminal.Role),
                ResolveDirection(targetSymbol, targetTerminal),
                targetSymbol.ResolveTerminalType(gesture.TargetAnchorId),
                gesture.JunctionX,
                gesture.JunctionY);

            await SaveNetworksAsync([branched], []);
            // BranchFromTerminal returns the whole network, so the new junction is found again by
            // its position within the Nearly tolerance: a node at 120.00004 matches a gesture at
            // 120. First throws when no junction matches, and that exception reaches the catch
            // after the save has run.
            SelectConnectionNode(branched.Nodes.First(node =>
                node.Kind == DashboardConnectionNodeKind.Junction
                && Nearly(node.X, gesture.JunctionX)
                && Nearly(node.Y, gesture.JunctionY)).Id);
            Feed.Report(L["Feed_BranchCreated"]);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    private async Task CommitManualRouteAsync(DashboardManualRouteGesture gesture)
    {
        // A segment id that parses but belongs to no network makes this a no-op.
        if (!Guid.TryParse(gesture.SegmentId, out var segmentId)
            || DashboardConnectionNetworkGraph.FindNetwork(
                Dashboard.ConnectionNetworks,
                segmentId,
                out _) is not { } network)
        {
            return;
        }

        try
        {
            // Waypoints are handed over as (X, Y) tuples in the order the gesture recorded them.
            var updated = DashboardConnectionNetworkGraph.SetManualRoute(
                network,
                segmentId,
                gesture.Waypoints.Select(point => (point.X, point.Y)).ToList());

            await SaveNetworksAsync([updated], []);
            SelectConnectionSegment(segmentId);
            Feed.Report(L["Feed_ManualRouteSaved"]);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    private async Task CommitNodeMoveAsync(DashboardNodeMoveGesture gesture)
    {
        if (!Guid.TryParse(gesture.NodeId, out var nodeId)
            || DashboardConnectionNetworkGraph.FindNetworkForNode(
                Dashboard.ConnectionNetworks,
                nodeId,
                out _) is not { } network)
        {
            return;
        }

        try
        {
            // A successful move only re-selects the node; no feed message is written.
            var updated = DashboardConnectionNetworkGraph.MoveNode(
                network,
                nodeId,
                gesture.X,
                gesture.Y);
            await SaveNetworksAsync([updated], []);
            SelectConnectionNode(nodeId);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    private async Task CommitNodeReconnectAsync(DashboardNodeReconnectGesture gesture)
    {
        // Unlike the other commit methods, every lookup failure here is reported to the user. This
        // includes a network that is found without an endpoint node.
        if (!Guid.TryParse(gesture.NodeId, out var nodeId)
            || !Guid.TryParse(gesture.TargetComponentId, out var targetComponentId)
            || !TryGetTerminal(
                targetComponentId,
                gesture.TargetAnchorId,
                out var targetSymbol,
                out var targetTerminal)
            || DashboardConnectionNetworkGraph.FindNetworkForNode(
                Dashboard.ConnectionNetworks,
                nodeId,
                out var endpoint) is not { } network
            || endpoint is null)
        {
            ReportConnectionError(L["Feed_LooseEndGone"]);
            return;
        }

        // Only connection points and open ends can be attached to a terminal; other node kinds,
        // such as junctions, are refused before anything is built.
        if (endpoint.Kind is not DashboardConnectionNodeKind.ConnectionPoint
            and not DashboardConnectionNodeKind.OpenEnd)
        {
            ReportConnectionError(L["Feed_OnlyLooseEndReconnects"]);
            return;
        }

        if (DashboardConnectionNetworkGraph.TerminalIsOccupied(
            Dashboard.ConnectionNetworks,
            targetComponentId,
            gesture.TargetAnchorId))
        {
            ReportConnectionError(L["Feed_TerminalAlreadyConnected"]);
            return;
        }

        // The terminal type, the endpoint's stored type and whether the node already carried a
        // segment are read from the pre-change network, because the feed message below depends on
        // them.
        var terminalType =
            targetSymbol.ResolveTerminalType(gesture.TargetAnchorId);
        var endpointType = endpoint.ConnectionTypeKeySnapshot;
        var carriedSegment = network.Segments.Any(segment =>
            segment.StartNodeId == nodeId || segment.EndNodeId == nodeId);

        try
        {
            var updated = DashboardConnectionNetworkGraph.ConnectTerminalToNode(
                network,
                nodeId,
                targetComponentId,
                gesture.TargetAnchorId,
                gesture.TargetX,
                gesture.TargetY,
                SymbolTerminalResolver.ResolveRole(targetTerminal.Role),
                ResolveDirection(targetSymbol, targetTerminal),
                terminalType,
                true);

            await SaveNetworksAsync([updated], []);
            // The node's segment in the updated network is selected. If the node has no segment
            // there, only the node selection is cleared.
            if (updated.Segments.FirstOrDefault(
                    segment => segment.StartNodeId == nodeId
                        || segment.EndNodeId == nodeId)
                is { } joined)
            {
                SelectConnectionSegment(joined.Id);
            }
            else
            {
                _selectedConnectionNodeId = null;
            }

            // When the resulting network has a connection type, the message tells a reconnected
            // wire end (carriedSegment) apart from a standalone point. When it has none,
            // UndefinedConnectionNote explains the point from both the endpoint's type and the
            // terminal's type.
            Feed.Report(updated.ConnectionTypeKey is not null
                ? (carriedSegment
                    ? L["Feed_LooseEndReconnected"].Value
                    : L["Feed_PointConnectedToTerminal"].Value)
                : UndefinedConnectionNote(endpointType, terminalType, L));
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    private async Task ResetSelectedRouteAsync()
    {
        if (SelectedConnectionNetwork is not { } network
            || SelectedConnectionSegment is not { } segment)
        {
            return;
        }

        try
        {
            // The undo record is captured from the current Dashboard and the original network
            // before the save replaces them. The segment id is passed so undo can restore the
            // selection.
            var updated = DashboardConnectionNetworkGraph.ResetAutomaticRoute(
                network,
                segment.Id);
            var removal = DashboardConnectionRemoval.Capture(
                Dashboard,
                network,
                [updated],
                Words["Undo_ManualRoute"],
                segment.Id,
                null);
            await SaveNetworksAsync([updated], []);
            OfferConnectionUndo(L["Feed_RouteRebuilt"], removal);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    private async Task DeleteSelectedSegmentAsync()
    {
        if (SelectedConnectionNetwork is not { } network
            || SelectedConnectionSegment is not { } segment)
        {
            return;
        }

        try
        {
            var mutation = DashboardConnectionNetworkGraph.DeleteSegment(
                network,
                segment.Id);
            // DeleteSegment returns no upserts when nothing of the network survives, so an empty
            // Upserts list means the whole connection was removed. The undo label and the feed
            // text follow that case.
            var wholeConnection = mutation.Upserts.Count == 0;
            var removal = DashboardConnectionRemoval.Capture(
                Dashboard,
                network,
                mutation.Upserts,
                wholeConnection
                    ? Words["Undo_WholeConnection"]
                    : Words["Undo_ConnectionSegment"],
                segment.Id,
                null);
            await SaveNetworksAsync(mutation.Upserts, mutation.Removals);
            // Both selections are cleared because the deleted segment, or its whole network, no
            // longer exists.
            _selectedSegmentId = null;
            _selectedConnectionNodeId = null;
            OfferConnectionUndo(wholeConnection
                ? L["Feed_ConnectionRemoved"].Value
                : L["Feed_SegmentRemoved"].Value,
                removal);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    private async Task RemoveSelectedConnectionPointAsync()
    {
        // Only nodes of kind ConnectionPoint can be removed this way; any other selection is a
        // no-op.
        if (SelectedConnectionNetwork is not { } network
            || SelectedConnectionNode is not { Kind: DashboardConnectionNodeKind.ConnectionPoint }
                point)
        {
            return;
        }

        try
        {
            var mutation = DashboardConnectionNetworkGraph.RemoveConnectionPoint(
                network,
                point.Id);
            // The point id is handed to the undo record in the node slot, and no segment id is
            // given.
            var removal = DashboardConnectionRemoval.Capture(
                Dashboard,
                network,
                mutation.Upserts,
                Words["Undo_ConnectionPoint"],
                null,
                point.Id);
            await SaveNetworksAsync(mutation.Upserts, mutation.Removals);
            // Non-empty upserts mean the network still exists, so the point's id is selected
            // again, matching the kept-end feed text. Otherwise the network is gone and the node
            // selection is dropped.
            if (mutation.Upserts.Count > 0)
            {
                SelectConnectionNode(point.Id);
                OfferConnectionUndo(L["Feed_PointRemovedKeptEnd"], removal);
            }
            else
            {
                _selectedConnectionNodeId = null;
                OfferConnectionUndo(L["Feed_PointRemoved"], removal);
            }
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    // Property panel - name/type apply at once.
    private Task UpdateSelectedPointNameAsync(ChangeEventArgs e)
        => UpdateSelectedPointAsync(name: e.Value?.ToString());

    private Task UpdateSelectedPointTypeAsync(string type)
        => UpdateSelectedPointAsync(type: type);

    private Task UpdateSelectedPointRoleAsync(DashboardConnectionRole role)
        => UpdateSelectedPointAsync(role: role);

    private Task UpdateSelectedPointDirectionAsync(
        DashboardConnectionDirection direction)
        => UpdateSelectedPointAsync(direction: direction);

    // The open options show the connection's own name; they edit the stored
    // key - the display name is never what gets saved.
    private string ConnectionTypeOptionLabel(string key)
        => key.Length == 0 ? L["Type_NotSelected"] : ConnectionTypeNames.NameOf(key, L) ?? key;

    /// <summary>
    /// Each argument left null keeps the point's current value. For example,
    /// UpdateSelectedPointRoleAsync passes only a role, and the name, type and direction are copied
    /// from the point. A null ChangeEventArgs value therefore leaves the name unchanged rather than
    /// clearing it.
    /// </summary>
    private async Task UpdateSelectedPointAsync(
        string? name = null,
        string? type = null,
        DashboardConnectionRole? role = null,
        DashboardConnectionDirection? direction = null)
    {
        if (SelectedConnectionNetwork is not { } network
            || SelectedConnectionNode is not
            { Kind: DashboardConnectionNodeKind.ConnectionPoint } point)
        {
            return;
        }

        try
        {
            // Every property edit writes a full new network version and a save, even when only one
            // field changed.
            var updated = DashboardConnectionNetworkGraph.UpdateConnectionPoint(
                network,
                point.Id,
                name ?? point.Name,
                type ?? point.ConnectionTypeKeySnapshot,
                role ?? point.Role,
                direction ?? point.Direction);
            await SaveNetworksAsync([updated], []);
            SelectConnectionNode(point.Id);
        }
        catch (Exception exception)
        {
            ReportConnectionError(exception);
        }
    }

    // One save at a time.
    private async Task SaveNetworksAsync(
        IReadOnlyCollection<DashboardConnectionNetwork> upserts,
        IReadOnlyCollection<DashboardConnectionNetworkRemoval> removals)
    {
        // The busy flag is set and the previous error cleared only after the wait ends, so a
        // queued save does not change the UI state of one still running.
        await _connectionSave.WaitAsync();
        _connectionBusy = true;
        _connectionError = null;
        try
        {
            // The busy state is rendered before the save is awaited. InvokeAsync runs
            // StateHasChanged on the component's dispatcher.
            await InvokeAsync(StateHasChanged);
            await Dashboards.SaveConnectionNetworksAsync(
                Dashboard,
                upserts,
                removals);
        }
        finally
        {
            // The finally block clears the busy flag and releases the wait even when the save
            // throws. The exception then goes on to the calling method's catch.
            _connectionBusy = false;
            _connectionSave.Release();
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Selecting a segment clears the node selection and calls SetSelected(null), so one kind of
    /// selection is active at a time; it then opens the properties and focuses the canvas.
    /// </summary>
    private void SelectConnectionSegment(Guid segmentId)
    {
        SetSelected(null);
        _selectedConnectionNodeId = null;
        _selectedSegmentId = segmentId;
        ActivateProperties();
        FocusCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Mirrors SelectConnectionSegment, with the node selected and the segment selection cleared.
    /// </summary>
    private void SelectConnectionNode(Guid nodeId)
    {
        SetSelected(null);
        _selectedSegmentId = null;
        _selectedConnectionNodeId = nodeId;
        ActivateProperties();
        FocusCanvas();
        StateHasChanged();
    }

    /// <summary>
    /// Unlike the select methods, this neither re-renders nor changes focus; the caller decides
    /// when to render.
    /// </summary>
    private void ClearConnectionSelection()
    {
        _selectedSegmentId = null;
        _selectedConnectionNodeId = null;
        _connectionError = null;
    }

    /// <summary>
    /// Selection ids whose network is no longer in Dashboard.ConnectionNetworks are dropped, for
    /// example after another change removed the segment or node.
    /// </summary>
    private void ClearMissingConnectionSelection()
    {
        if (_selectedSegmentId is { } segmentId
            && DashboardConnectionNetworkGraph.FindNetwork(
                Dashboard.ConnectionNetworks,
                segmentId,
                out _) is null)
        {
            _selectedSegmentId = null;
        }

        if (_selectedConnectionNodeId is { } nodeId
            && DashboardConnectionNetworkGraph.FindNetworkForNode(
                Dashboard.ConnectionNetworks,
                nodeId,
                out _) is null)
        {
            _selectedConnectionNodeId = null;
        }
    }

    private void ReportConnectionError(string message)
    {
        _connectionError = message;
        // The message is wrapped in the localized "not saved" text and reported as an error, and
        // it also stays in _connectionError until the next save or clear.
        Feed.Report(L["Feed_ConnectionNotSaved", message], isError: true);
        StateHasChanged();
    }

    /// <summary>
    /// A localized refusal text from DashboardRefusalText is preferred; the raw exception message
    /// is used only when that yields null.
    /// </summary>
    private void ReportConnectionError(Exception exception)
        => ReportConnectionError(
            DashboardRefusalText.Of(exception, Words) ?? exception.Message);

    private void OnConnectionGestureFailed(string message)
        => ReportConnectionError(message);

    private bool TryGetTerminal(
        Guid componentId,
        string anchorId,
        out SymbolComponentViewModel symbol,
        out SymbolTerminalDefinition terminal)
    {
        // The null-forgiving operators let both out values be null when false is returned; callers
        // read them only after a true result.
        symbol = _components
            .OfType<SymbolComponentViewModel>()
            .FirstOrDefault(candidate => candidate.Component.Id == componentId)!;
        terminal = symbol?.CurrentTerminals.FirstOrDefault(candidate =>
            string.Equals(
                candidate.AnchorId,
                anchorId,
                StringComparison.Ordinal))!;
        return symbol is not null && terminal is not null;
    }

    private static DashboardConnectionDirection ResolveDirection(
        SymbolComponentViewModel symbol,
        SymbolTerminalDefinition terminal)
        => SymbolTerminalResolver.ResolveDirection(
            terminal,
            symbol.RotationDegrees,
            symbol.FlipHorizontal,
            symbol.FlipVertical);

    /// <summary>
    /// Coordinates within 0.0001 count as equal, which absorbs floating-point drift between the
    /// gesture and the stored node.
    /// </summary>
    private static bool Nearly(double first, double second)
        => Math.Abs(first - second) < 0.0001;

    /// <summary>
    /// The component identity is hidden from the properties panel whenever a connection segment or
    /// node is selected, or several items are selected at once.
    /// </summary>
    private DashboardComponentListItem? PropertiesIdentity(
        DashboardComponentListItem? selectedItem)
        => SelectedConnectionSegment is not null
            || SelectedConnectionNode is not null
            || Selection.IsMultiple
            ? null
            : selectedItem;

    /// <summary>
    /// Labels follow the same priority as PropertiesIdentity: a segment first, then a node, then a
    /// multiple selection, and otherwise the prompt to select from the canvas.
    /// </summary>
    private string PropertiesContextLabel()
    {
        if (SelectedConnectionSegment is not null)
        {
            return L["Props_SelectedSegment"];
        }

        if (SelectedConnectionNode is { } node)
        {
            return NodeKindLabel(node, L);
        }

        if (Selection.IsMultiple)
        {
            return L["Props_BatchSelected", BatchSelectionLabel(Selection, L)];
        }

        return L["Props_SelectFromCanvas"];
    }
}
