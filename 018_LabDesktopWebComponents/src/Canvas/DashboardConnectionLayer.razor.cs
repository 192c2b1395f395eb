/*
 * Draws one dashboard's connection networks as SVG and gives the browser script each segment's
 * geometry through data attributes. The base svg is always built, with stroke paths and
 * symbol-internal paths; in runtime mode it also holds the node markers. In editable mode a second
 * svg adds hit paths, branch handles, focusable nodes and one preview path. After rendering,
 * OnAfterRenderAsync attaches the script, and in editable mode the script calls back through the
 * JSInvokable methods, which forward gestures and selections to the parent's EventCallbacks.
 * Changes in connection appearance re-render the layer until DisposeAsync unsubscribes, detaches
 * and releases the .NET reference.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// Renders one dashboard's value-based connection networks above its grid and
/// component surface. The element id is scoped to this component instance, so
/// two cards using the same dashboard template cannot address each other's
/// component names.
/// </summary>
public class DashboardConnectionLayer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Each instance gets a new id. The "N" format writes the Guid as 32 hex digits with no
    /// hyphens, so the id stays usable as a DOM id. Attach and detach both use this same id.
    /// </summary>
    private readonly string _layerId =
        $"connections-{Guid.NewGuid():N}";

    /// <summary>
    /// The grid this overlay attaches to in the browser. It is required rather
    /// than defaulted.
    /// </summary>
    [Parameter, EditorRequired] public string GridId { get; set; } = string.Empty;

    [Inject] internal IStringLocalizer<Resources.DashboardStrings> L { get; set; } = default!;
    /// <summary>
    /// This is a second localizer, separate from L. It is used only when an attach failure is
    /// reported.
    /// </summary>
    [Inject] internal IStringLocalizer<Application.Resources.DashboardStrings> Words { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IActionFeed Feed { get; set; } = default!;
    [Inject] private IConnectionTypeAppearanceService
        ConnectionAppearances { get; set; } = default!;

    /// <summary>
    /// Created on first use by Outage. Its loss kind is fixed at that moment, even if Editable
    /// changes later.
    /// </summary>
    private CanvasInteropNotice? _outage;

    /// <summary>
    /// Both the base and control layers iterate this dashboard's ConnectionNetworks on every
    /// render.
    /// </summary>
    [Parameter, EditorRequired] public DashboardDefinition Dashboard { get; set; } = default!;
    /// <summary>
    /// This value is subtracted from every rendered node and waypoint Y, and the result is clamped
    /// at zero. With an offset of 3, Y 5 becomes 2 and Y 1 becomes 0.
    /// </summary>
    [Parameter] public int GridRowOffset { get; set; }
    [Parameter] public bool Editable { get; set; }
    /// <summary>
    /// Only symbol view models in this list are consulted, to find terminal internal paths.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<ComponentViewModel> Components { get; set; } =
        [];

    /// <summary>
    /// Compared with each segment id while rendering. A null value selects nothing, so no branch
    /// handle becomes focusable.
    /// </summary>
    [Parameter] public Guid? SelectedSegmentId { get; set; }
    [Parameter] public Guid? SelectedNodeId { get; set; }
    /// <summary>
    /// Invoking an unbound callback completes without effect. A bound one also re-renders its
    /// receiver, which re-renders this layer.
    /// </summary>
    [Parameter] public EventCallback<DashboardTerminalConnectionGesture>
        TerminalConnectionCommitted { get; set; }
    [Parameter] public EventCallback<DashboardSegmentBranchGesture> SegmentBranchCommitted { get; set; }
    [Parameter] public EventCallback<DashboardManualRouteGesture> ManualRouteCommitted { get; set; }
    [Parameter] public EventCallback<DashboardNodeMoveGesture> NodeMoveCommitted { get; set; }
    [Parameter] public EventCallback<DashboardNodeReconnectGesture>
        NodeReconnectCommitted { get; set; }
    [Parameter] public EventCallback<Guid> SegmentSelected { get; set; }
    [Parameter] public EventCallback<Guid> NodeSelected { get; set; }
    [Parameter] public EventCallback<string> GestureFailed { get; set; }

    /// <summary>
    /// Web defaults match the camelCase names the script reads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Created on the first attach and reused on later renders, so repeated editable attaches pass
    /// the same reference. DisposeAsync releases it.
    /// </summary>
    private DotNetObjectReference<DashboardConnectionLayer>? _self;
    /// <summary>
    /// Set first in DisposeAsync, so a late appearance change does not schedule a render.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Each source location keeps a fixed sequence number, which Blazor's diff relies on. SetKey on
    /// network, segment and node ids keeps elements matched when their lists reorder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _layerId);
        builder.AddAttribute(2, "class", $"dashboard-connection-layer {(Editable ? "is-editable" : "is-runtime")}");
        builder.AddAttribute(3, "aria-label", L["Layer_Label"].Value);

        builder.OpenElement(4, "svg");
        builder.AddAttribute(5, "class", "dashboard-connection-base");
        builder.AddAttribute(6, "role", "group");
        builder.AddAttribute(7, "aria-label", L["Layer_Network"].Value);
        foreach (var network in Dashboard.ConnectionNetworks)
        {
            // A null appearance means the type key is unknown. The network is still drawn, with
            // fallback colour and width and the "is-undefined" class.
            var appearance = ConnectionAppearances.Find(network.ConnectionTypeKey);
            var defined = appearance is not null;
            builder.OpenElement(8, "g");
            builder.AddAttribute(9, "class", $"dashboard-connection-network {(defined ? "is-defined" : "is-undefined")}");
            builder.AddAttribute(10, "data-network-id", network.Id);
            builder.AddAttribute(11, "data-type-key", network.ConnectionTypeKey);
            builder.AddAttribute(12, "style", NetworkStyle(appearance));
            // SetKey applies to the g just opened, so networks keep their DOM elements across
            // renders.
            builder.SetKey(network.Id);

            foreach (var segment in network.Segments)
            {
                // Nodes are found by linear search on id. A segment whose start or end node is
                // missing is skipped rather than drawn or thrown on.
                var start = network.Nodes.FirstOrDefault(node => node.Id == segment.StartNodeId);
                var end = network.Nodes.FirstOrDefault(node => node.Id == segment.EndNodeId);
                if (start is null || end is null) continue;

                var selected = SelectedSegmentId == segment.Id;
                builder.OpenElement(13, "g");
                builder.AddAttribute(14, "class",
                    $"dashboard-connection-segment {(selected ? "is-selected" : null)} {(segment.NeedsAdjustment ? "needs-adjustment" : null)}");
                builder.AddAttribute(15, "data-segment-id", segment.Id);
                builder.AddAttribute(16, "data-route-mode", segment.RouteMode.ToString().ToLowerInvariant());
                // Waypoints are sorted by Order and shifted by the same row offset as the end
                // points.
                builder.AddAttribute(17, "data-waypoints", WaypointsJson(segment, GridRowOffset));
                builder.AddAttribute(18, "data-start-node-id", start.Id);
                builder.AddAttribute(19, "data-start-kind", NodeKind(start));
                // Blazor omits an attribute whose value is null, so free-standing nodes carry no
                // component or anchor attribute.
                builder.AddAttribute(20, "data-start-component", start.ComponentId);
                builder.AddAttribute(21, "data-start-anchor", start.AnchorId);
                builder.AddAttribute(22, "data-start-direction", start.Direction.ToString().ToLowerInvariant());
                builder.AddAttribute(23, "data-start-x", F(start.X));
                builder.AddAttribute(24, "data-start-y", F(ProjectedY(start.Y)));
                builder.AddAttribute(25, "data-end-node-id", end.Id);
                builder.AddAttribute(26, "data-end-kind", NodeKind(end));
                builder.AddAttribute(27, "data-end-component", end.ComponentId);
                builder.AddAttribute(28, "data-end-anchor", end.AnchorId);
                builder.AddAttribute(29, "data-end-direction", end.Direction.ToString().ToLowerInvariant());
                builder.AddAttribute(30, "data-end-x", F(end.X));
                builder.AddAttribute(31, "data-end-y", F(ProjectedY(end.Y)));
                builder.SetKey(segment.Id);
                // Both paths start empty and are meant to receive their d from the script, which
                // reads the segment attributes above. The casing is drawn under the stroke.
                builder.AddMarkupContent(32,
                    "<path class=\"dashboard-connection-casing\" data-fentatia-connection-path></path>\n" +
                    "<path class=\"dashboard-connection-stroke\" data-fentatia-connection-path></path>");
                builder.CloseElement();
            }

            // Only terminal nodes that are bound to both a component and an anchor get an internal
            // path.
            foreach (var terminalNode in network.Nodes.Where(node =>
                         node.Kind == DashboardConnectionNodeKind.Terminal
                         && node.ComponentId.HasValue
                         && node.AnchorId != null))
            {
                // If the component is not a symbol, or no current terminal has an ordinally equal
                // anchor id, the node gets no internal path.
                var symbol = Components.OfType<SymbolComponentViewModel>()
                    .FirstOrDefault(candidate => candidate.Component.Id == terminalNode.ComponentId);
                var terminal = symbol?.CurrentTerminals.FirstOrDefault(candidate =>
                    string.Equals(candidate.AnchorId, terminalNode.AnchorId, StringComparison.Ordinal));
                if (terminal is null) continue;

                builder.OpenElement(33, "path");
                builder.AddAttribute(34, "class", "dashboard-connection-internal");
                builder.AddAttribute(35, "data-fentatia-internal-path");
                builder.AddAttribute(36, "data-component-id", terminalNode.ComponentId);
                builder.AddAttribute(37, "data-anchor-id", terminalNode.AnchorId);
                // Internal points are serialized as stored, without the row offset that is applied
                // to other coordinates.
                builder.AddAttribute(38, "data-internal-points", InternalPathJson(terminal));
                builder.CloseElement();
            }

            // In runtime mode non-terminal nodes are drawn here as passive images. In editable
            // mode they are drawn only in the controls layer, so each node appears once.
            if (!Editable)
            {
                // Terminal nodes never get a marker of their own; they are drawn through component
                // anchors instead.
                foreach (var node in network.Nodes.Where(node => node.Kind != DashboardConnectionNodeKind.Terminal))
                {
                    builder.OpenElement(39, "g");
                    builder.AddAttribute(40, "class", $"dashboard-connection-node {NodeKind(node)}");
                    builder.AddAttribute(41, "data-connection-node-id", node.Id);
                    builder.AddAttribute(42, "data-node-kind", NodeKind(node));
                    builder.AddAttribute(43, "data-node-x", F(node.X));
                    builder.AddAttribute(44, "data-node-y", F(ProjectedY(node.Y)));
                    builder.AddAttribute(45, "role", "img");
                    builder.AddAttribute(46, "aria-label", NodeLabel(node));
                    builder.SetKey(node.Id);
                    // The halo radius is fixed at 9. The dot radius comes from NodeRadius: 4 for
                    // junctions and 5 otherwise.
                    builder.AddMarkupContent(47, "<circle class=\"dashboard-connection-node-halo\" r=\"9\"></circle>\n");
                    builder.OpenElement(48, "circle");
                    builder.AddAttribute(49, "class", "dashboard-connection-node-dot");
                    builder.AddAttribute(50, "r", NodeRadius(node));
                    builder.CloseElement();
                    if (node.Kind == DashboardConnectionNodeKind.OpenEnd)
                    {
                        // The cross spans -4 to 4 around the group's own origin.
                        builder.AddMarkupContent(51,
                            "<path class=\"dashboard-connection-open-mark\" d=\"M -4 -4 L 4 4 M 4 -4 L -4 4\"></path>");
                    }
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        // The controls svg comes later in the DOM than the base svg, so its hit targets sit above
        // the drawn strokes.
        if (Editable)
        {
            builder.OpenElement(52, "svg");
            builder.AddAttribute(53, "class", "dashboard-connection-controls");
            builder.AddAttribute(54, "role", "group");
            builder.AddAttribute(55, "aria-label", L["Layer_Controls"].Value);
            foreach (var network in Dashboard.ConnectionNetworks)
            {
                // Appearance is looked up again per network, because this loop is separate from
                // the base layer's loop.
                var appearance = ConnectionAppearances.Find(network.ConnectionTypeKey);
                var defined = appearance is not null;
                builder.OpenElement(56, "g");
                builder.AddAttribute(57, "class", $"dashboard-connection-network {(defined ? "is-defined" : "is-undefined")}");
                builder.AddAttribute(58, "data-network-id", network.Id);
                builder.AddAttribute(59, "data-type-key", network.ConnectionTypeKey);
                builder.AddAttribute(60, "style", NetworkStyle(appearance));
                builder.SetKey(network.Id);

                foreach (var segment in network.Segments)
                {
                    var start = network.Nodes.FirstOrDefault(node => node.Id == segment.StartNodeId);
                    var end = network.Nodes.FirstOrDefault(node => node.Id == segment.EndNodeId);
                    if (start is null || end is null) continue;

                    var selected = SelectedSegmentId == segment.Id;
                    builder.OpenElement(61, "g");
                    builder.AddAttribute(62, "class",
                        $"dashboard-connection-segment dashboard-connection-control-segment {(selected ? "is-selected" : null)} {(segment.NeedsAdjustment ? "needs-adjustment" : null)}");
                    builder.AddAttribute(63, "data-segment-id", segment.Id);
                    builder.AddAttribute(64, "data-route-mode", segment.RouteMode.ToString().ToLowerInvariant());
                    builder.AddAttribute(65, "data-waypoints", WaypointsJson(segment, GridRowOffset));
                    builder.AddAttribute(66, "data-start-node-id", start.Id);
                    builder.AddAttribute(67, "data-start-kind", NodeKind(start));
                    builder.AddAttribute(68, "data-start-component", start.ComponentId);
                    builder.AddAttribute(69, "data-start-anchor", start.AnchorId);
                    builder.AddAttribute(70, "data-start-direction", start.Direction.ToString().ToLowerInvariant());
                    builder.AddAttribute(71, "data-start-x", F(start.X));
                    builder.AddAttribute(72, "data-start-y", F(ProjectedY(start.Y)));
                    builder.AddAttribute(73, "data-end-node-id", end.Id);
                    builder.AddAttribute(74, "data-end-kind", NodeKind(end));
                    builder.AddAttribute(75, "data-end-component", end.ComponentId);
                    builder.AddAttribute(76, "data-end-anchor", end.AnchorId);
                    builder.AddAttribute(77, "data-end-direction", end.Direction.ToString().ToLowerInvariant());
                    builder.AddAttribute(78, "data-end-x", F(end.X));
                    builder.AddAttribute(79, "data-end-y", F(ProjectedY(end.Y)));
                    builder.SetKey(segment.Id);

                    // This is a keyboard-focusable button with an empty d, drawn over the visible
                    // stroke as the interaction target.
                    builder.OpenElement(80, "path");
                    builder.AddAttribute(81, "class", "dashboard-connection-hit");
                    builder.AddAttribute(82, "data-fentatia-connection-path");
                    builder.AddAttribute(83, "tabindex", "0");
                    builder.AddAttribute(84, "role", "button");
                    builder.AddAttribute(85, "aria-label", SegmentLabel(network, segment, appearance));
                    builder.CloseElement();
                    // Emits a text newline between the hit path and the handle.
                    builder.AddMarkupContent(86, "\n");

                    // Every segment gets a handle, but tabindex, role and label are null unless
                    // the segment is selected. Null attributes are omitted, so unselected handles
                    // stay out of the tab order.
                    builder.OpenElement(87, "circle");
                    builder.AddAttribute(88, "class", "dashboard-connection-branch-handle");
                    builder.AddAttribute(89, "data-fentatia-branch-handle");
                    builder.AddAttribute(90, "data-segment-id", segment.Id);
                    builder.AddAttribute(91, "r", "5");
                    builder.AddAttribute(92, "tabindex", selected ? "0" : null);
                    builder.AddAttribute(93, "role", selected ? "button" : null);
                    builder.AddAttribute(94, "aria-label", selected ? L["Layer_BranchHandle"].Value : null);
                    builder.CloseElement();

                    // Segments of an unknown connection type get a "!" badge in the controls layer
                    // only.
                    if (!defined)
                    {
                        builder.AddMarkupContent(95,
                            "<g class=\"dashboard-connection-warning\" data-fentatia-connection-warning><circle r=\"8\"></circle>\n" +
                            "<text text-anchor=\"middle\" dominant-baseline=\"central\">!</text></g>");
                    }
                    builder.CloseElement();
                }

                foreach (var node in network.Nodes.Where(node => node.Kind != DashboardConnectionNodeKind.Terminal))
                {
                    var nodeSelected = SelectedNodeId == node.Id;
                    builder.OpenElement(96, "g");
                    builder.AddAttribute(97, "class", $"dashboard-connection-node {NodeKind(node)} {(nodeSelected ? "is-selected" : null)}");
                    builder.AddAttribute(98, "data-connection-node-id", node.Id);
                    builder.AddAttribute(99, "data-node-kind", NodeKind(node));
                    // Exposes the node's own type snapshot to the script alongside the network's
                    // type key.
                    builder.AddAttribute(100, "data-connection-type", node.ConnectionTypeKeySnapshot);
                    builder.AddAttribute(101, "data-node-x", F(node.X));
                    builder.AddAttribute(102, "data-node-y", F(ProjectedY(node.Y)));
                    builder.AddAttribute(103, "tabindex", "0");
                    builder.AddAttribute(104, "role", "button");
                    builder.AddAttribute(105, "aria-label", NodeLabel(node));
                    builder.SetKey(node.Id);
                    builder.AddMarkupContent(106, "<circle class=\"dashboard-connection-node-halo\" r=\"9\"></circle>\n");
                    builder.OpenElement(107, "circle");
                    builder.AddAttribute(108, "class", "dashboard-connection-node-dot");
                    builder.AddAttribute(109, "r", NodeRadius(node));
                    builder.CloseElement();
                    if (node.Kind == DashboardConnectionNodeKind.OpenEnd)
                    {
                        builder.AddMarkupContent(110,
                            "<path class=\"dashboard-connection-open-mark\" d=\"M -4 -4 L 4 4 M 4 -4 L -4 4\"></path>");
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            // One shared preview path sits after all networks, so it renders above them.
            builder.AddMarkupContent(111, "<path class=\"dashboard-connection-preview\" data-fentatia-connection-preview></path>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Paired with the unsubscribe in DisposeAsync. Without that unsubscribe, the service would
    /// keep referencing this component after it is gone.
    /// </summary>
    protected override void OnInitialized()
    {
        ConnectionAppearances.Changed += OnAppearancesChanged;
    }

    /// <summary>
    /// The notice raised when the browser side of this surface fails. A
    /// designer edits routes; a runner only watches them, so each gets its own
    /// wording.
    /// </summary>
    private CanvasInteropNotice Outage =>
        _outage ??= new(Editable
            ? CanvasInteropLoss.DesignerSurface
            : CanvasInteropLoss.RunnerDisplay);

    /// <summary>
    /// In runtime mode the attach happens only after the first render. In editable mode it repeats
    /// after every render and passes the .NET reference so the script can call back. Runtime passes
    /// null, so no callbacks arrive.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender && !Editable) return;

        try
        {
            // The reference is created before the call, so it already exists when the script
            // receives it.
            _self ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("fentatiaConnections.attach",
                GridId,
                _layerId,
                Editable ? _self : null,
                Editable);
        }
        // The connection artwork is not allowed to turn a missed attach into a
        // crash on every dashboard, but it can no longer do it quietly: the
        // next page load looks completely normal while its connections are dead.
        catch (InvalidOperationException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
        }
        catch (JSException ex)
        {
            // Only a script-side error reaches the action feed, tagged with the call name. The
            // other three exceptions, which come from unavailable interop, a disconnected circuit
            // or a cancelled call, pass silently.
            Outage.Report(Feed, ex, "fentatiaConnections.attach", Words);
        }
    }

    /// <summary>
    /// The script's gesture payload is deserialized into the typed gesture and handed to the parent
    /// unchanged.
    /// </summary>
    [JSInvokable]
    public Task CommitTerminalConnection(DashboardTerminalConnectionGesture gesture) => TerminalConnectionCommitted.InvokeAsync(gesture);

    [JSInvokable]
    public Task CommitSegmentBranch(DashboardSegmentBranchGesture gesture) => SegmentBranchCommitted.InvokeAsync(gesture);

    [JSInvokable]
    public Task CommitManualRoute(DashboardManualRouteGesture gesture) => ManualRouteCommitted.InvokeAsync(gesture);

    [JSInvokable]
    public Task CommitNodeMove(DashboardNodeMoveGesture gesture) => NodeMoveCommitted.InvokeAsync(gesture);

    [JSInvokable]
    public Task CommitNodeReconnect(DashboardNodeReconnectGesture gesture) => NodeReconnectCommitted.InvokeAsync(gesture);

    /// <summary>
    /// Ids arrive from the script as strings. A string that does not parse as a Guid is dropped,
    /// with no selection event.
    /// </summary>
    [JSInvokable]
    public Task SelectSegment(string segmentId)
    {
        if (!Guid.TryParse(segmentId, out var id)) return Task.CompletedTask;
        return SegmentSelected.InvokeAsync(id);
    }

    [JSInvokable]
    public Task SelectNode(string nodeId)
    {
        if (!Guid.TryParse(nodeId, out var id)) return Task.CompletedTask;
        return NodeSelected.InvokeAsync(id);
    }

    /// <summary>
    /// The script reports the failed call and its reason; the parent receives one localized
    /// sentence.
    /// </summary>
    [JSInvokable]
    public Task ReportGestureFailure(string method, string message)
    {
        return GestureFailed.InvokeAsync(FormatGestureFailure(method, message));
    }

    /// <summary>
    /// A blank or whitespace message picks the shorter template with the method only. Otherwise
    /// both method and reason are inserted.
    /// </summary>
    private string FormatGestureFailure(string method, string message) =>
        string.IsNullOrWhiteSpace(message)
            ? L["Layer_GestureFailed", method].Value
            : L["Layer_GestureFailedWhy", method, message].Value;

    /// <summary>
    /// Sets two CSS custom properties. An unknown type falls back to the disabled text colour and
    /// 1.5, giving "--connection-width:1.5px"; a width of 2.25 gives "2.25px".
    /// </summary>
    private static string NetworkStyle(ConnectionTypeAppearance? appearance) =>
        $"--connection-color:{appearance?.Color ?? "var(--color-text-disabled)"};--connection-width:{F(appearance?.StrokeWidth ?? 1.5)}px";

    /// <summary>
    /// Builds the hit path's accessible label from type name, route mode and an optional adjustment
    /// warning. The warning slot is filled with an empty string when the segment needs no
    /// adjustment.
    /// </summary>
    private string SegmentLabel(DashboardConnectionNetwork network, DashboardConnectionSegment segment, ConnectionTypeAppearance? appearance)
    {
        var typeName = ConnectionTypeNames.NameOf(appearance?.TypeKey, L)
            ?? L["Conn_Undefined"].Value;
        var route = segment.RouteMode == DashboardConnectionRouteMode.Automatic
            ? L["Layer_RouteAutomatic"]
            : L["Layer_RouteManual"];
        var warning = segment.NeedsAdjustment ? L["Layer_NeedsAdjustment"].Value : string.Empty;
        return L["Layer_SegmentLabel", typeName, route, warning];
    }

    /// <summary>
    /// A connection point with a non-blank name is announced by that name. A blank name falls back
    /// to the generic point label.
    /// </summary>
    private string NodeLabel(DashboardConnectionNode node) => node.Kind switch
    {
        DashboardConnectionNodeKind.ConnectionPoint =>
            !string.IsNullOrWhiteSpace(node.Name)
                ? L["Layer_NamedPoint", node.Name]
                : L["Node_ConnectionPoint"],
        DashboardConnectionNodeKind.Junction => L["Layer_Junction"],
        DashboardConnectionNodeKind.OpenEnd => L["Layer_OpenEnd"],
        _ => L["Layer_Node"]
    };

    /// <summary>
    /// Junction dots are drawn 1 unit smaller than the other non-terminal nodes.
    /// </summary>
    private static double NodeRadius(DashboardConnectionNode node) =>
        node.Kind == DashboardConnectionNodeKind.Junction ? 4 : 5;

    /// <summary>
    /// The lowercased enum name serves as both a class and a data value; for example, OpenEnd
    /// becomes "openend".
    /// </summary>
    private static string NodeKind(DashboardConnectionNode node) => node.Kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Offset 2 with waypoints (Order 1, X 10, Y 5) and (Order 0, X 4, Y 1) serializes as
    /// [{"x":4,"y":0},{"x":10,"y":3}].
    /// </summary>
    private static string WaypointsJson(
        DashboardConnectionSegment segment,
        int rowOffset) => JsonSerializer.Serialize(
        segment.Waypoints.OrderBy(point => point.Order)
            .Select(point => new
            {
                x = point.X,
                y = Math.Max(0, point.Y - rowOffset)
            }),
        JsonOptions);

    /// <summary>
    /// Points keep their stored order and values; there is no sorting or shifting here.
    /// </summary>
    private static string InternalPathJson(SymbolTerminalDefinition terminal) => JsonSerializer.Serialize(
        terminal.InternalPath.Select(point => new
        {
            x = point.X,
            y = point.Y
        }),
        JsonOptions);

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator in every user locale. Up to six
    /// decimals are kept and trailing zeros dropped: 2.0 gives "2" and 0.1234567 gives "0.123457".
    /// </summary>
    private static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Same shift and clamp as the waypoints: with an offset of 4, Y 3 becomes 0 and Y 10 becomes
    /// 6.
    /// </summary>
    private double ProjectedY(double y) => Math.Max(0, y - GridRowOffset);

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whichever thread raised
    /// Changed.
    /// </summary>
    private void OnAppearancesChanged(object? sender, EventArgs e)
    {
        if(!_disposed) InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Order matters here. Setting the flag and unsubscribing first stops change-driven renders
    /// during teardown. The reference is released only after the detach call returns or fails.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        ConnectionAppearances.Changed -= OnAppearancesChanged;
        try
        {
            await JS.InvokeVoidAsync("fentatiaConnections.detach", _layerId);
        }
        // The browser did not release this layer; the failure is logged and
        // goes no further.
        catch (JSException ex)
        {
            // A detach failure is only logged as a warning, naming the call; disposal still
            // continues and releases the reference.
            Lab.Desktop.Application.Diagnostics.AppLog
                .For(Domain.Components.Communication.Primitives.LogSource.Web, "Web canvas")
                .Warning(ex, "The browser did not answer '{Call}'; this layer's observers and geometry stay behind.",
                    "fentatiaConnections.detach");
        }
        catch (Exception ex) when (InteropGuard.IsUnanswered(ex))
        {
        }
        // The reference is null if no attach was ever tried, so there is nothing to release.
        _self?.Dispose();
    }
}
