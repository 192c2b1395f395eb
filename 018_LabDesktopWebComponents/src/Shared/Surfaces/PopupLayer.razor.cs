/*
 * Draws every registered popup surface in registration order and renders again whenever the
 * registry raises Changed. It subscribes in OnParametersSet, moves the handler when a different
 * registry instance is passed, and unsubscribes on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

public class PopupLayer : ComponentBase, IDisposable
{
    private PopupRegistry? _subscribed;

    [Parameter]
    [EditorRequired]
    public PopupRegistry Registry { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-popup-layer");

        foreach (var surface in Registry.Surfaces)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ui-popup-slot");
            // Keying each slot by its token lets rendering keep a surface's components when other
            // surfaces before it are added or removed.
            builder.SetKey(surface.Key);
            builder.AddContent(4, surface.Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // With the same instance the handler is already attached, and adding it again would render
        // twice per change.
        if (ReferenceEquals(_subscribed, Registry))
        {
            return;
        }

        Unsubscribe();
        _subscribed = Registry;
        _subscribed.Changed += OnRegistryChanged;
    }

    private void OnRegistryChanged()
    {
        StateHasChanged();
    }

    public void Dispose()
    {
        Unsubscribe();
    }

    private void Unsubscribe()
    {
        if (_subscribed == null)
        {
            return;
        }

        _subscribed.Changed -= OnRegistryChanged;
        _subscribed = null;
    }
}
