/*
 * Shows a process-screen dashboard on a canvas and keeps its component view models updated with
 * live values. When the Screen instance changes, the old view models are disposed and rebuilt from
 * the catalog provider. Command components then get the runtime and authorization bound to them,
 * and live values are pumped once. After the first render, a repeating tick pumps live values and
 * re-renders, and any gate change rebinds commanding. Disposal unhooks the gate handler, cancels
 * the tick and disposes the view models.
 */
using System.Runtime.ExceptionServices;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Web.Components.Canvas;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public class ProcessScreenHost : ComponentBase, IAsyncDisposable
{
    private IReadOnlyList<ComponentViewModel> _components = Array.Empty<ComponentViewModel>();
    /// <summary>
    /// The definition instance the current view models were built from, checked by reference so a
    /// new but equal definition still triggers a rebuild.
    /// </summary>
    private DashboardDefinition? _builtFrom;
    private readonly LiveTick _tick = new(LogSource.Web, "Process screen");
    private CancellationTokenSource? _tickCts;
    private EventHandler? _gateHandler;

    [Inject] private DashboardCatalogProvider? Provider { get; set; }
    [Inject] private ILogicAddressSpace? AddressSpace { get; set; }
    [Inject] private ILogicRuntime? Runtime { get; set; }
    [Inject] private WebCommandGate? Gate { get; set; }
    [Inject] private WebHostOptions? Options { get; set; }
    [Inject] private IStringLocalizer<Web.Resources.DashboardStrings>? ScreenText { get; set; }

    [Parameter, EditorRequired] public DashboardDefinition Screen { get; set; } = null!;

    [Parameter] public bool FillsDetail { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When FillsDetail is false, the null concatenates as nothing and leaves only a trailing
        // space.
        builder.AddAttribute(1, "class", "dnav-canvas-host as-screen-stage " + (FillsDetail ? "as-screen-fill" : null));
        builder.OpenComponent<DashboardCanvas>(2);
        builder.AddComponentParameter(3, nameof(DashboardCanvas.Dashboard), Screen);
        builder.AddComponentParameter(4, nameof(DashboardCanvas.Components), _components);
        builder.AddComponentParameter(5, nameof(DashboardCanvas.AddressSpace), AddressSpace);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The gate event can be raised outside the renderer's context, so rebinding and
        // re-rendering are marshalled through InvokeAsync.
        _gateHandler = (_, _) => InvokeAsync(() =>
        {
            ApplyCommanding();
            StateHasChanged();
        });
        Gate!.Changed += _gateHandler;
    }

    protected override void OnParametersSet()
    {
        // If the parent re-renders with the same Screen instance, this keeps the existing view
        // models instead of recreating them.
        if (ReferenceEquals(_builtFrom, Screen))
        {
            return;
        }

        _builtFrom = Screen;
        // Old view models are disposed before being replaced.
        ComponentViewModel.DisposeAll(_components);
        _components = Provider!.BuildComponents(Screen);
        ApplyCommanding();
        PumpLive();
    }

    private void ApplyCommanding()
    {
        foreach (var command in _components.OfType<CommandComponentViewModel>())
        {
            command.Runtime = Runtime!;
            DashboardCommandAuthorization.Bind(command, DashboardCommandSurface.Process, Gate!, ScreenText!);
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            StartTicking();
        }
    }

    private void StartTicking()
    {
        // Cancels any earlier loop so only one tick loop drives this component.
        _tickCts?.Cancel();
        _tickCts = new CancellationTokenSource();
        // Not awaited; the loop is stopped by cancelling this token in DisposeAsync.
        _ = TickLoopAsync(_tickCts.Token);
    }

    /// <summary>
    /// Ticks every 400 ms when serving remote clients, otherwise every 200 ms.
    /// </summary>
    private Task TickLoopAsync(CancellationToken cancellationToken) =>
        _tick.RunAsync(
            TimeSpan.FromMilliseconds(Options!.ServesRemoteClients ? 400 : 200),
            () => InvokeAsync(() =>
            {
                var failure = PumpLive();
                StateHasChanged();
                if (failure is not null)
                {
                    // Rethrows the first pump failure only after the render, keeping its original
                    // stack trace.
                    ExceptionDispatchInfo.Throw(failure);
                }
            }),
            cancellationToken);

    private Exception? PumpLive()
    {
        // One failing component does not stop the rest. For example, if A and C throw among A, B
        // and C, B still updates and A's exception is returned while C's is dropped.
        Exception? first = null;
        // One timestamp is shared by every component in a single pump.
        var now = DateTimeOffset.Now;
        foreach (var component in _components)
        {
            try
            {
                component.UpdateLive(AddressSpace!, now);
                if (component is CommandComponentViewModel command)
                {
                    command.RefreshAuthorization();
                }
            }
            catch (Exception ex)
            {
                first ??= ex;
            }
        }

        return first;
    }

    public async ValueTask DisposeAsync()
    {
        if (_gateHandler is not null)
        {
            Gate!.Changed -= _gateHandler;
        }

        if (_tickCts is not null)
        {
            await _tickCts.CancelAsync();
            _tickCts.Dispose();
            _tickCts = null;
        }

        ComponentViewModel.DisposeAll(_components);
        // Resetting to empty means any late pump or render finds no disposed view models.
        _components = Array.Empty<ComponentViewModel>();
    }
}
