/*
 * Renders a dashboard symbol as an outer element carrying its reference and resolution message, an
 * artwork surface, and an anchor overlay drawn over it only when some terminals remain after
 * resolution. Terminals come from the Terminals parameter or, when that is null, from the model,
 * and an optional filter narrows them by anchor id. The overlay receives the same view box, fit
 * mode, rotation and transform string as the artwork, so its anchors sit in the drawing's frame.
 * Terminal clicks and dismissals are passed up through the parent's callbacks.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Dashboard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// A symbol renders its artwork and, when it has terminals, its anchor
/// overlay.
/// </summary>
public class SymbolView : ComponentViewBase<SymbolComponentViewModel>
{
    [Parameter]
    public IReadOnlyList<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols.SymbolTerminalDefinition>? Terminals { get; set; }

    [Parameter]
    public IReadOnlySet<string>? TerminalFilter { get; set; }

    [Parameter]
    public EventCallback<string> TerminalInvoked { get; set; }

    [Parameter]
    public EventCallback TerminalDismissed { get; set; }

    [Parameter]
    public bool? ShowTerminals { get; set; }

    [Parameter]
    public IReadOnlyList<SymbolAnchorPresentation> AnchorPresentations { get; set; } = [];

    /// <summary>
    /// Evaluated afresh on each access, and read twice per render when the overlay shows. A null
    /// filter leaves the list as is. A set filter keeps only terminals whose AnchorId it contains,
    /// so terminals a, b and c with filter {b} yield one terminal, and an empty filter yields none.
    /// </summary>
    IReadOnlyList<Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols.SymbolTerminalDefinition> ResolvedTerminals =>
        TerminalFilter is null
            ? Terminals ?? Model.CurrentTerminals
            : (Terminals ?? Model.CurrentTerminals)
                .Where(terminal => TerminalFilter.Contains(terminal.AnchorId))
                .ToList();

    /// <summary>
    /// When resolution leaves no terminals, the overlay component is not rendered at all.
    /// </summary>
    bool TerminalOverlayVisible => ResolvedTerminals.Count > 0;

    /// <summary>
    /// An explicit ShowTerminals value wins; null makes the handles follow whether the model is
    /// selected.
    /// </summary>
    bool TerminalHandlesVisible => ShowTerminals ?? Model.IsSelected;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-symbol");
        __builder.AddAttribute(2, "data-fentatia-reference", Model.Reference);
        __builder.AddAttribute(3, "title", Model.ResolutionMessage);
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "cmp-symbol-image");
        __builder.AddAttribute(6, "role", "img");
        __builder.AddAttribute(7, "aria-label", Model.CurrentName);
        __builder.OpenComponent<SymbolRuntimeSurface>(8);
        __builder.AddComponentParameter(9, "Svg", (object)(Model.CurrentSvg));
        __builder.AddComponentParameter(10, "Revision", (object)(Model.ArtworkRevision));
        __builder.AddComponentParameter(11, "Bindings", (object)(Model.AppliedBindings));
        __builder.AddComponentParameter(12, "ViewBox", (object)(Model.CurrentViewBox));
        __builder.AddComponentParameter(13, "FitMode", (object)(Model.CurrentFitMode));
        __builder.AddComponentParameter(14, "RotationDegrees", (object)(Model.RotationDegrees));
        __builder.AddComponentParameter(15, "CssClass", (object)("cmp-symbol-artwork"));
        // The same prefixed transform string is given to the overlay below.
        __builder.AddComponentParameter(16, "Style", (object)("transform:" + Model.TransformStyle));
        __builder.CloseComponent();
        __builder.CloseElement();
        if (TerminalOverlayVisible)
        {
            __builder.OpenComponent<SymbolAnchorOverlay>(17);
            __builder.AddComponentParameter(18, "Terminals", (object)(ResolvedTerminals));
            __builder.AddComponentParameter(19, "Presentations", (object)(AnchorPresentations));
            // The component id is passed as text formatted with the "D" specifier.
            __builder.AddComponentParameter(20, "ComponentId", (object)(Model.Component.Id.ToString("D")));
            // Each callback is re-created with this view as receiver, so an overlay event reaches
            // the parent's handler through this component.
            __builder.AddComponentParameter(21, "TerminalInvoked", (object)(EventCallback.Factory.Create<string>(this, TerminalInvoked)));
            __builder.AddComponentParameter(22, "TerminalDismissed", (object)(EventCallback.Factory.Create(this, TerminalDismissed)));
            __builder.AddComponentParameter(23, "ShowHandles", (object)(TerminalHandlesVisible));
            __builder.AddComponentParameter(24, "ViewBox", (object)(Model.CurrentViewBox));
            __builder.AddComponentParameter(25, "FitMode", (object)(Model.CurrentFitMode));
            __builder.AddComponentParameter(26, "RotationDegrees", (object)(Model.RotationDegrees));
            __builder.AddComponentParameter(27, "FlipHorizontal", (object)(Model.FlipHorizontal));
            __builder.AddComponentParameter(28, "FlipVertical", (object)(Model.FlipVertical));
            __builder.AddComponentParameter(29, "Style", (object)("transform:" + Model.TransformStyle));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }
}
