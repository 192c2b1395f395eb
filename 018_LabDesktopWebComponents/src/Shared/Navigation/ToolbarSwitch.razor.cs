using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

public class ToolbarSwitch : ComponentBase
{
    /// <summary>The switch's label. A toolbar switch states its setting in the word
    /// itself (auto-lock).</summary>
    [Parameter, EditorRequired]
    public string Label { get; set; } = string.Empty;

    [Parameter]
    public bool Value { get; set; }

    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }

    /// <summary>The extra explanation: when <see cref="BlockReason"/> states why the switch cannot be
    /// thrown, this is folded after it; with no reason given it is the switch's title, falling back
    /// to the label.</summary>
    [Parameter]
    public string? Tooltip { get; set; }

    /// <summary>Why the switch cannot be thrown — the setting is enforced, the save is
    /// mid-flight. While set, the switch is drawn disabled rather than hidden.</summary>
    [Parameter]
    public string? BlockReason { get; set; }

    /// <summary>
    /// An empty reason counts as no block.
    /// </summary>
    private bool Blocked => !string.IsNullOrEmpty(BlockReason);

    /// <summary>The block reason leads when there is one: it is what a reader who cannot reach the
    /// switch needs first. With none, the tooltip or else the label.</summary>
    private string? Title =>
        Blocked
            ? string.IsNullOrEmpty(Tooltip)
                ? (BlockReason!.EndsWith('.') ? BlockReason : BlockReason + ".")
                : (BlockReason!.EndsWith('.') ? BlockReason : BlockReason + ".") + " " + Tooltip
            : string.IsNullOrEmpty(Tooltip) ? Label : Tooltip;

    /// <summary>Whether the switch is drawn at all. A host hides it for a user who has no business with the
    /// setting.</summary>
    [Parameter] public bool Permitted { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Permitted)
        {
            return;
        }

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "ui-toolbar-switch");
        builder.AddAttribute(2, "title", Title);
        builder.OpenComponent<Switch>(3);
        builder.AddComponentParameter(4, "Value", Value);
        // Re-created on this component, so the host re-renders after the switch reports a change.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, ValueChanged));
        builder.AddComponentParameter(6, "Label", Label);
        // Only a block reason disables the switch; there is no separate disabled flag.
        builder.AddComponentParameter(7, "Disabled", Blocked);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
