/*
 * Moves, resizes and wires canvas components picked by id. For a move or resize, the new bounds
 * are clamped to the dashboard grid. Nothing is saved or redrawn unless the clamped bounds differ
 * from the current ones. Symbols save their geometry on their own path, while any other component
 * saves through the general persist call. A terminal connection builds a new network from the old
 * one and saves it, then selects the segment at the new terminal and reports the outcome to the
 * feed.
 */
using System.Runtime.InteropServices;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor : Microsoft.AspNetCore.Components.ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// An id that matches no component is ignored. Only the position changes and the size is kept.
    /// </summary>
    private async Task MoveByIdAsync(string id, int x, int y)
    {
        var c = Find(id);
        if (c is null)
        {
            return;
        }

        // The with-expression copies the current bounds and replaces only X and Y, so the clamp
        // sees the old width and height.
        var bounds = c.Bounds with { X = x, Y = y };
        var placed = DashboardLayout.Clamp(bounds, Dashboard.Columns, Dashboard.Rows);
        // A drop on the same cell, or a clamp that pushes the component back to where it already
        // is, gives equal bounds. In that case there is no save and no redraw.
        if (placed != c.Bounds)
        {
            c.ApplyBounds(placed);
            if (c is SymbolComponentViewModel symbol)
            {
                await PersistSymbolGeometryAsync(symbol);
            }
            else
            {
                await PersistAsync();
            }

            // InvokeAsync runs StateHasChanged through the renderer's dispatcher, so the redraw
            // comes after the save has finished.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task ResizeByIdAsync(string id, int w, int h)
    {
        var c = Find(id);
        if (c is null)
        {
            return;
        }

        // Width and height are raised to at least 1 before the clamp. For example, w = 0 and h =
        // -3 become a 1 by 1 box.
        var bounds = c.Bounds with { W = Math.Max(1, w), H = Math.Max(1, h) };
        var placed = DashboardLayout.Clamp(bounds, Dashboard.Columns, Dashboard.Rows);
        if (placed != c.Bounds)
        {
            c.ApplyBounds(placed);
            if (c is SymbolComponentViewModel symbol)
            {
                await PersistSymbolGeometryAsync(symbol);
            }
            else
            {
                await PersistAsync();
            }

            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task ConnectTerminalAsync(
        Guid nodeId,
        Guid componentId,
        DashboardTerminalConnectionGesture gesture,
        SymbolComponentViewModel symbol,
        DashboardConnectionNetwork network,
        SymbolTerminalDefinition terminal,
        bool allowUndefined)
    {
        // The source type is read from the symbol before the network changes. It feeds both the
        // connect call and the untyped note.
        var sourceType = symbol.ResolveTerminalType(gesture.SourceAnchorId);
        var targetNode = network.Nodes.FirstOrDefault(node => node.Id == nodeId);
        // A junction carries the network's own type, while any other node offers its snapshot;
        // this key only feeds the note shown when the result stays untyped.
        var connectionTypeKey = targetNode is { Kind: DashboardConnectionNodeKind.Junction }
            ? network.ConnectionTypeKey
            : targetNode?.ConnectionTypeKeySnapshot;
        try
        {
            var next = DashboardConnectionNetworkGraph.ConnectTerminalToNode(
                network,
                nodeId,
                componentId,
                gesture.SourceAnchorId,
                gesture.SourceX,
                gesture.SourceY,
                SymbolTerminalResolver.ResolveRole(terminal.Role),
                ResolveDirection(symbol, terminal),
                sourceType,
                allowUndefined);
            // The new network is the only one saved, passed with an empty second collection.
            await SaveNetworksAsync([next], []);
            // The new terminal node is found by component and anchor. The first segment touching
            // it is selected, and if there is no such node or segment, the selection is left
            // alone.
            var terminalNode = next.Nodes.FirstOrDefault(node => node.ComponentId == componentId && node.AnchorId == gesture.SourceAnchorId);
            var segment = terminalNode is null
                ? null
                : next.Segments.FirstOrDefault(value => value.StartNodeId == terminalNode.Id || value.EndNodeId == terminalNode.Id);
            if (segment is not null)
            {
                SelectConnectionSegment(segment.Id);
            }

            // The untyped note is shown only when the new network has no type key. Otherwise the
            // plain connected message is shown.
            Feed.Report(
                next.ConnectionTypeKey is null
                    ? UndefinedConnectionNote(sourceType, connectionTypeKey, L)
                    : L["Feed_ConnectedToEndpoint"].Value,
                false);
        }
        catch (Exception ex)
        {
            // A failure in either the connect or the save lands here. It skips the selection and
            // the success message.
            ReportConnectionError(ex);
        }
    }
}
