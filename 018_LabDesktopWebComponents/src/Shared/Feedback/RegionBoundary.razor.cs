using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Feedback;

/// <summary>
/// Failure isolation, drawn. When a panel's render pass throws, the rest of the
/// screen stays usable: the region shows a labelled, recoverable banner in
/// place of its content and offers <b>Try again</b>.
/// </summary>
/// <remarks>
/// <para>
/// Error boundaries only catch failures raised during the child's synchronous
/// render and lifecycle execution. An exception thrown inside a <c>@onclick</c>
/// handler propagates to the Blazor Server circuit; it does not reach this
/// boundary.
/// </para>
/// <para>
/// The boundary logs through the <see cref="AppLog"/> path, never
/// <c>ILogger&lt;T&gt;</c>.
/// </para>
/// </remarks>
public class RegionBoundary : ErrorBoundaryBase
{
    /// <summary>
    /// Operator-visible name of the guarded region, logged on failure so the
    /// incident record identifies which part of the screen faulted.
    /// </summary>
    [Parameter, EditorRequired] public string Region { get; set; } = string.Empty;

    /// <summary>Source that owns this boundary.</summary>
    [Parameter] public LogSource Source { get; set; }

    /// <summary>
    /// This only records the failure; returning a completed task lets the boundary carry on to
    /// render its fallback.
    /// </summary>
    protected override Task OnErrorAsync(global::System.Exception exception)
    {
        AppLog.For(Source).Error(
            exception,
            "The {Region:l} failed to render; it shows its fallback and the rest of the screen stays live.",
            Region);
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // While no exception is held, the boundary renders its children unchanged and adds no
        // markup of its own.
        if (CurrentException is null)
        {
            __builder.AddContent(0, ChildContent);
            return;
        }
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "ui-region-fault");
        // The alert role makes screen readers announce the fault banner as soon as it replaces the
        // region.
        __builder.AddAttribute(3, "role", "alert");
        __builder.OpenComponent<Banner>(4);
        __builder.AddComponentParameter(5, nameof(Banner.Severity),   Banner.BannerSeverity.Caution);
        __builder.AddComponentParameter(6, nameof(Banner.Title),      L["Region_FaultTitle"].Value);
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(8, L["Region_FaultBody"].Value);
        }));
        __builder.AddAttribute(9, "Action", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(10, "button");
            __builder2.AddAttribute(11, "type",    "button");
            __builder2.AddAttribute(12, "class",   "ui-btn ui-btn-default");
            // Recover clears the captured exception and re-renders, so the children get a fresh
            // attempt; if they throw again, the banner comes back.
            __builder2.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, Recover));
            __builder2.AddContent(14, L["Region_TryAgain"].Value);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = null!;
}
