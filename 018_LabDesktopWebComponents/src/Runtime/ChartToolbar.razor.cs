/*
 * Renders a row of chart tool buttons for whichever ChartTool flags are set. Each click either
 * calls a browser chart script on the toolbar's root element or opens one of four dropdown panels.
 * Only one panel is open at a time, held in _popover. Show switches it, reloads the series list
 * when that menu opens, and tells the parent when statistics opens or closes. After each render,
 * an outside-click watcher is started while a panel is open and stopped once none is; it calls
 * back into OnDismiss through a .NET reference made on the first render.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>The buttons one chart offers, tagged by which ones it offers.</summary>
public class ChartToolbar : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Filled by the element reference capture during rendering; every script call passes it so the
    /// browser side can find this toolbar's chart.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Local mirrors of the browser toggles: each click flips the flag first, then sends the new
    /// value to the script and uses it for the button's active class.
    /// </summary>
    private bool _tooltipOn;
    private bool _areaActive;
    /// <summary>
    /// Exactly one panel, or None, is open at any time; opening another replaces the current one
    /// rather than stacking.
    /// </summary>
    private Popover _popover = Popover.None;
    /// <summary>
    /// Refilled from the browser each time the series menu opens; empty until then, or when the
    /// read fails.
    /// </summary>
    private List<SeriesItem> _series = [];

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, making the key unique per toolbar so
    /// closing the watcher removes only this instance's listener.
    /// </summary>
    private readonly string _watchToken = "chart-tools-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// True only after the browser accepted the watcher, so StopWatchingAsync skips the close call
    /// when nothing was registered.
    /// </summary>
    private bool _watching;
    private DotNetObjectReference<ChartToolbar>? _self;

    // The keys live in Application's split list; the surround strings are Web's own.
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> Words { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.DashboardStrings> L { get; set; } = default!;

    [Inject] private IActionFeed Feed { get; set; } = default!;

    // Speaks up when an invocation fails, never bubbles into the render pipe
    private readonly InteropGuard _interop = new(LogSource.Web, "Web chart");
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Defaults leave out ManualScale, WindowStatistics and ReferenceLines, so those three panels
    /// appear only when the parent asks for them.
    /// </summary>
    [Parameter] public ChartTool Tools { get; set; } = ChartTool.Detach | ChartTool.AreaZoom | ChartTool.ResetZoom
        | ChartTool.SavePng | ChartTool.CopyPng | ChartTool.SeriesVisibility | ChartTool.Tooltip | ChartTool.Fullscreen;
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? DetachUrl { get; set; }
    [Parameter] public ChartScalePin Pin { get; set; } = ChartScalePin.Free;
    [Parameter] public ChartXAxisMode XAxisMode { get; set; }
    [Parameter] public EventCallback<ChartScalePin> PinChanged { get; set; }
    [Parameter] public ChartWindowStatistics Statistics { get; set; } = ChartWindowStatistics.Empty;
    [Parameter] public EventCallback<bool> StatisticsOpenChanged { get; set; }
    [Parameter] public ChartReferenceSet References { get; set; } = ChartReferenceSet.Empty;
    [Parameter] public EventCallback<ChartReferenceSet> ReferencesChanged { get; set; }

    private bool HasDetach => !string.IsNullOrEmpty(DetachUrl);
    private bool Has(ChartTool tool) => ChartToolset.Has(Tools, tool);
    private bool Open(Popover panel) => _popover == panel;

    private string NameOf(ChartTool tool) => ChartToolNames.For(tool, Words);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer can diff conditional
        // blocks; a skipped block simply leaves a gap.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chart-toolbar");
        builder.AddElementReferenceCapture(2, element => _root = element);

        // Detach needs both the flag and a non-empty URL, since the button has nowhere to open
        // otherwise.
        if (HasDetach && Has(ChartTool.Detach))
        {
            ToolButton(builder, 3, ChartTool.Detach, null, NameOf(ChartTool.Detach), OpenInWindow);
        }
        if (Has(ChartTool.AreaZoom))
        {
            ToolButton(builder, 4, ChartTool.AreaZoom, _areaActive ? "active" : null, NameOf(ChartTool.AreaZoom), AreaZoom);
        }
        if (Has(ChartTool.ResetZoom))
        {
            ToolButton(builder, 5, ChartTool.ResetZoom, null, NameOf(ChartTool.ResetZoom), ResetZoom);
        }
        if (Has(ChartTool.ManualScale))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "menu");
            // Lit while the panel is open and also while a pin is set, so a pinned scale stays
            // visible after the panel closes.
            ToolButton(builder, 8, ChartTool.ManualScale, Open(Popover.Scale) || Pin.Pinned ? "active" : null, NameOf(ChartTool.ManualScale), ToggleScale);
            if (Open(Popover.Scale))
            {
                builder.OpenComponent<ChartScalePanel>(9);
                builder.AddComponentParameter(10, "Pin", Pin);
                builder.AddComponentParameter(11, "XAxisMode", XAxisMode);
                builder.AddComponentParameter(12, "PinChanged", EventCallback.Factory.Create(this, PinChanged));
                builder.AddComponentParameter(13, "OnLoadFrame", EventCallback.Factory.Create(this, LoadFrame));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        if (Has(ChartTool.WindowStatistics))
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "menu");
            ToolButton(builder, 16, ChartTool.WindowStatistics, Open(Popover.Statistics) ? "active" : null, NameOf(ChartTool.WindowStatistics), ToggleStatistics);
            if (Open(Popover.Statistics))
            {
                builder.OpenComponent<ChartStatisticsPanel>(17);
                builder.AddComponentParameter(18, "Statistics", Statistics);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        if (Has(ChartTool.ReferenceLines))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "menu");
            // Same rule as the scale button: lit when open or when any reference line exists.
            ToolButton(builder, 21, ChartTool.ReferenceLines, Open(Popover.References) || References.Any ? "active" : null, NameOf(ChartTool.ReferenceLines), ToggleReferences);
            if (Open(Popover.References))
            {
                builder.OpenComponent<ChartReferencePanel>(22);
                builder.AddComponentParameter(23, "References", References);
                builder.AddComponentParameter(24, "XAxisMode", XAxisMode);
                builder.AddComponentParameter(25, "ReferencesChanged", EventCallback.Factory.Create(this, ReferencesChanged));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        if (Has(ChartTool.SavePng))
        {
            ToolButton(builder, 26, ChartTool.SavePng, null, NameOf(ChartTool.SavePng), SavePng);
        }
        if (Has(ChartTool.CopyPng))
        {
            ToolButton(builder, 27, ChartTool.CopyPng, null, NameOf(ChartTool.CopyPng), CopyPng);
        }
        if (Has(ChartTool.SeriesVisibility))
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "menu");
            ToolButton(builder, 30, ChartTool.SeriesVisibility, Open(Popover.Series) ? "active" : null, NameOf(ChartTool.SeriesVisibility), ToggleMenu);
            if (Open(Popover.Series))
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "menu-pop");
                // An empty list, including one returned after a failed read, shows the no-series
                // text instead of an empty box.
                if (_series.Count == 0)
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "menu-empty");
                    builder.AddContent(35, L["Toolbar_NoSeries"].Value);
                    builder.CloseElement();
                }
                foreach (var s in _series)
                {
                    builder.OpenElement(36, "label");
                    builder.OpenElement(37, "input");
                    builder.AddAttribute(38, "type", "checkbox");
                    builder.AddAttribute(39, "checked", s.Visible);
                    // The handler captures the series name, not its index, so ToggleSeries looks
                    // the item up again after the script call.
                    builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSeries(s.Name)));
                    builder.CloseElement();
                    builder.AddContent(41, " ");
                    builder.AddContent(42, s.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (Has(ChartTool.Tooltip))
        {
            // The tooltip title switches between its on and off texts instead of using the tool
            // name, so the hover text tells the current state.
            ToolButton(builder, 43, ChartTool.Tooltip, _tooltipOn ? "active" : null,
                _tooltipOn ? L["Toolbar_TooltipOn"] : L["Toolbar_TooltipOff"], ToggleTooltip);
        }
        if (Has(ChartTool.Fullscreen))
        {
            ToolButton(builder, 44, ChartTool.Fullscreen, null, NameOf(ChartTool.Fullscreen), Fullscreen);
        }

        builder.CloseElement();
    }

    private void ToolButton(RenderTreeBuilder builder, int sequence, ChartTool tool, string? cssClass, string title, Func<Task> onClick)
    {
        // The region restarts sequence numbering at 0, so every button can reuse the same inner
        // sequence numbers under a distinct outer one.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "title", title);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.OpenComponent<ChartToolGlyph>(4);
        builder.AddComponentParameter(5, "Tool", tool);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task OpenInWindow()
    {
        if (string.IsNullOrEmpty(DetachUrl))
        {
            return;
        }
        // The link is connected before the window opens; the open call goes through the optional
        // path, so a failure there is handled differently from the connect call.
        await Safe("fentatiaChartLink.connect", () => JS.InvokeVoidAsync("fentatiaChartLink.connect", DetachUrl).AsTask());
        await InteropGuard.OptionalAsync(() => JS.InvokeVoidAsync("open", DetachUrl, DetachUrl).AsTask());
    }

    private Task ResetZoom() => Safe("fentatiaChartTools.resetZoom", () => JS.InvokeVoidAsync("fentatiaChartTools.resetZoom", _root).AsTask());

    private Task SavePng() => Safe("fentatiaChartTools.savePng", () => JS.InvokeVoidAsync("fentatiaChartTools.savePng", _root, Title).AsTask());

    private async Task CopyPng()
    {
        string? outcome = null;
        // If the call throws, the guard handles it with the copy-failed text and outcome stays
        // null, so no second message is reported below.
        await _interop.CommandAsync(Feed, "fentatiaChartTools.copyPng", L["Toolbar_CopyFailed"], async () =>
        {
            outcome = await JS.InvokeAsync<string>("fentatiaChartTools.copyPng", _root);
        });
        if (outcome is not null)
        {
            // "copied" reports success; "unsupported" reports no clipboard; any other string
            // reports a refusal, and both of the latter are marked as errors.
            Feed.Report(outcome == "copied" ? L["Toolbar_Copied"]
                : outcome == "unsupported" ? L["Toolbar_CopyNoClipboard"]
                : L["Toolbar_CopyRefused"], isError: outcome != "copied");
        }
    }

    private Task Fullscreen() => Safe("fentatiaChartTools.fullscreen", () => JS.InvokeVoidAsync("fentatiaChartTools.fullscreen", _root).AsTask());

    private async Task AreaZoom()
    {
        _areaActive = !_areaActive;
        await Safe("fentatiaChartTools.areaZoom", () => JS.InvokeVoidAsync("fentatiaChartTools.areaZoom", _root, _areaActive).AsTask());
    }

    private async Task ToggleTooltip()
    {
        _tooltipOn = !_tooltipOn;
        await Safe("fentatiaChartTools.toggleTooltip", () => JS.InvokeVoidAsync("fentatiaChartTools.toggleTooltip", _root, _tooltipOn).AsTask());
    }

    // Opens that panel or closes it.
    private Task ToggleScale() => Show(Popover.Scale);
    private Task ToggleStatistics() => Show(Popover.Statistics);
    private Task ToggleReferences() => Show(Popover.References);
    private Task ToggleMenu() => Show(Popover.Series);

    private async Task Show(Popover wanted)
    {
        // Picking the open panel closes it, picking another switches to it. Example: Series open,
        // Show(Scale) gives next Scale and previous Series; Show(Scale) again gives None.
        var next = _popover == wanted ? Popover.None : wanted;
        // Reached only when None is asked for while nothing is open, so no state or parent notice
        // changes.
        if (next == _popover)
        {
            return;
        }
        var previous = _popover;
        _popover = next;
        if (next == Popover.Series)
        {
            // The list is read fresh on each opening, so series shown or hidden elsewhere are
            // reflected.
            _series = await SeriesAsync();
        }
        // The parent hears true when statistics opens and false when it closes, including when
        // another panel replaces it; switches between the other panels send nothing.
        if (previous == Popover.Statistics || next == Popover.Statistics)
        {
            await StatisticsOpenChanged.InvokeAsync(next == Popover.Statistics);
        }
    }

    /// <summary>A pointer went down outside the panel ; Escape too, in the browser. The
    /// panel's own device answers that press, so one stroke never shuts it and reopens.</summary>
    [JSInvokable]
    public async Task OnDismiss()
    {
        // A late browser call after the panel already closed is ignored.
        if (_popover == Popover.None)
        {
            return;
        }
        await Show(Popover.None);
        // Invoked from script rather than by a component event, so the re-render has to be
        // requested here; that render then lets OnAfterRenderAsync stop the watcher.
        StateHasChanged();
    }

    // Fentatia read the frame out of Plotly and wrote it back through the pin. The value comes
    // back raw, whatever the desk's reading does to it ; only the date is translated here.
    private async Task LoadFrame()
    {
        // A failed or empty read leaves the pin unchanged, so the scale fields keep their values.
        if (await FrameAsync() is not { } frame)
        {
            return;
        }
        // X ends go through FromAxis; Y values are passed on as read.
        await PinChanged.InvokeAsync(new()
        {
            XStart = FromAxis(frame.XMin), XEnd = FromAxis(frame.XMax),
            YMin = frame.YMin, YMax = frame.YMax,
        });
    }

    /// <summary>The axis tells a date in its own code ; Fentatia's pin holds the OLE one.</summary>
    private double? FromAxis(double? value)
    {
        // Null, NaN and infinities become null, an unbounded side.
        if (value is not { } number || !double.IsFinite(number))
        {
            return null;
        }
        // Outside absolute-time mode the axis value is already what the pin holds.
        if (XAxisMode != ChartXAxisMode.AbsoluteTime)
        {
            return number;
        }
        try
        {
            // Milliseconds are truncated to a whole long, shifted to local time, then turned into
            // an OLE date. Example: 0 is the Unix epoch, which gives 25569 on a machine whose
            // local offset is zero.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)number).LocalDateTime.ToOADate();
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private async Task<FrameExtent?> FrameAsync()
    {
        FrameExtent? frame = null;
        // On failure frame stays null, and LoadFrame then does nothing.
        await _interop.PressAsync("fentatiaChartTools.frame", "the fields keep what they held",
            async () => { frame = await JS.InvokeAsync<FrameExtent?>("fentatiaChartTools.frame", _root); });
        return frame;
    }

    private async Task<List<SeriesItem>> SeriesAsync()
    {
        List<SeriesItem>? series = null;
        await _interop.PressAsync("fentatiaChartTools.series", "the series list reads as empty",
            async () => { series = await JS.InvokeAsync<List<SeriesItem>>("fentatiaChartTools.series", _root); });
        // A failed read or a null reply both come back as an empty list, never null.
        return series ?? [];
    }

    private async Task ToggleSeries(string name)
    {
        // The local flag is flipped after the script call, so the checkbox re-renders with the new
        // state.
        await Safe("fentatiaChartTools.toggleSeries", () => JS.InvokeVoidAsync("fentatiaChartTools.toggleSeries", _root, name).AsTask());
        var index = _series.FindIndex(s => s.Name == name);
        if (index >= 0)
        {
            // Records are immutable, so the item is replaced with a copy that has the flipped
            // flag.
            _series[index] = _series[index] with { Visible = !_series[index].Visible };
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created once before any watcher starts; the browser uses it to call OnDismiss.
            _self = DotNetObjectReference.Create(this);
        }
        // Every render with no panel open also clears any running watcher, so closing by button,
        // by dismissal or by switching to None all end it.
        if (_popover == Popover.None)
        {
            await StopWatchingAsync();
            return;
        }
        // One watcher per toolbar covers every panel, so switching panels does not register
        // another.
        if (_watching)
        {
            return;
        }
        // The flag records whether wiring succeeded; if it failed, the next render with a panel
        // open tries again.
        _watching = await _interop.WiringAsync("fentatiaPopupDismiss.watchOutside", "the panel closes only by its own button",
            () => JS.InvokeVoidAsync("fentatiaPopupDismiss.watchOutside", _watchToken, _root, _self).AsTask());
    }

    private async ValueTask StopWatchingAsync()
    {
        if (!_watching)
        {
            return;
        }
        // Cleared before the call, so a failed close is not retried.
        _watching = false;
        await _interop.WiringAsync("fentatiaPopupDismiss.close", "the closed panel leaves its dismiss watcher behind in the browser",
            () => JS.InvokeVoidAsync("fentatiaPopupDismiss.close", _watchToken).AsTask());
    }

    public async ValueTask DisposeAsync()
    {
        // The watcher is closed before the reference is disposed, so the browser is not left
        // holding a callback into a disposed object.
        await StopWatchingAsync();
        _self?.Dispose();
    }

    /// <summary>
    /// Shared by the plain buttons: a failed call is handled by the guard under the call's name,
    /// with the note that the button did nothing.
    /// </summary>
    private Task Safe(string call, Func<Task> action) => _interop.PressAsync(call, "the button did nothing", action);

    private enum Popover
    {
        /// <summary>
        /// None is the resting state; OnDismiss and the watcher logic treat it as the only closed
        /// state.
        /// </summary>
        None,
        Series,
        Scale,
        Statistics,
        References,
    }

    private sealed record SeriesItem(string Name, bool Visible);

    // A null end is a line to that side ; a null value, a date the bridge did not accept,
    // is no length at all.
    private sealed record FrameExtent(double? XMin, double? XMax, double? YMin, double? YMax);
}
