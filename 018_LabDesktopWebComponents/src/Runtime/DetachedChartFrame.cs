using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// One chart in its own browser window: a title bar with a control that links the chart to the
/// other charts on the same sync channel, and the chart itself as the body.
/// </summary>
public class DetachedChartFrame : ComponentBase, IAsyncDisposable
{
    /// <summary>The window's own title line.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>The sync channel this window's chart links on.</summary>
    [Parameter, EditorRequired] public string SyncChannel { get; set; } = null!;

    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>The chart itself.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Whether the chart follows the linked charts; on from the start.</summary>
    private bool _sync = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detached-chart");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "detached-chart-bar");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "detached-chart-title");
        builder.AddContent(6, Title);
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "detached-chart-sync");
        builder.AddAttribute(10, "title", L["Detached_SyncTitle"]);
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "checkbox");
        builder.AddAttribute(13, "checked", _sync);
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSyncChanged));
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");
        builder.OpenElement(16, "span");
        builder.AddContent(17, L["Detached_Sync"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "detached-chart-body");
        builder.AddContent(20, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Linking waits until after the first render, because the JS call needs the rendered chart to
    /// be present.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && _sync) await Connect();
    }

    private async Task OnSyncChanged(ChangeEventArgs e)
    {
        // Any value other than a boolean true switches sync off.
        _sync = e.Value is bool on && on;
        if (_sync) await Connect();
        else await Disconnect();
    }

    private Task Connect() => Safe("fentatiaChartLink.connect",
        "this window's chart will not follow the main one",
        () => JS.InvokeVoidAsync("fentatiaChartLink.connect", SyncChannel).AsTask());

    private Task Disconnect() => Safe("fentatiaChartLink.disconnect",
        "the window stays on the sync channel",
        () => JS.InvokeVoidAsync("fentatiaChartLink.disconnect", SyncChannel).AsTask());

    /// <summary>
    /// Disposing always disconnects, even when sync was already off. Safe swallows the error this
    /// raises if the circuit is already gone.
    /// </summary>
    public async ValueTask DisposeAsync() => await Disconnect();

    /// <summary>
    /// A failed sync call costs only the sync: a browser that did not answer is logged as a
    /// warning, while a gone circuit, a cancelled call or an unavailable runtime is ignored.
    /// </summary>
    private static async Task Safe(string call, string consequence, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (JSException e)
        {
            // Only a browser-side failure is logged. A lost circuit, a cancelled call or an
            // unavailable runtime is expected during teardown and is ignored.
            AppLog.For(LogSource.Web, "Web chart").Warning(e,
                "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (TaskCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
