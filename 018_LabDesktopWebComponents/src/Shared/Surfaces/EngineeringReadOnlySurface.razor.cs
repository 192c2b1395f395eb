/*
 * Wraps content in a surface that can lock it, and tells descendants through a named bool cascade
 * whether edits are held anywhere above them. An optional reason note is drawn first, outside the
 * lock. A locked readable surface becomes a disabled fieldset, a locked unreadable one becomes a
 * div carrying inert and aria-disabled, and an unlocked one is a plain div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

/// <summary>Whole-surface read-only wrapper for engineering lab content.</summary>
public class EngineeringReadOnlySurface : ComponentBase
{
    /// <summary>
    /// Matches the name of the cascading parameter below, so a nested surface receives the value
    /// its ancestor provides.
    /// </summary>
    public const string HoldsEditsName = "EngineeringReadOnlySurface.HoldsEdits";

    [CascadingParameter(Name = HoldsEditsName)]
    public bool OuterHoldsEdits { get; set; }

    /// <summary>When false, the wrapper adds no lock but still exposes the HoldsEdits cascade for subactions.</summary>
    [Parameter]
    public bool Locked { get; set; }

    [Parameter]
    public bool Readable { get; set; }

    [Parameter]
    public string? Reason { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Once any ancestor holds edits, every nested surface passes true on, even when it is not
    /// locked itself. For example, a locked outer surface with an unlocked inner one still cascades
    /// true.
    /// </summary>
    private bool HoldsEdits => Locked || OuterHoldsEdits;

    /// <summary>
    /// Shared with PanelHeader. The empty string renders inert with an empty value, which the
    /// browser treats as present.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> InertAttributes { get; } = new Dictionary<string, object>
    {
        ["inert"] = string.Empty,
        ["aria-disabled"] = "true",
    };

    private IReadOnlyDictionary<string, object>? InteractionAttributes => Locked ? InertAttributes : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrEmpty(Reason))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "engineering-readonly-reason ui-note-caution");
            builder.AddAttribute(2, "role", "note");
            builder.AddContent(3, Reason);
            builder.CloseElement();
        }

        if (Locked && Readable)
        {
            builder.OpenElement(4, "fieldset");
            builder.AddAttribute(5, "class", "engineering-readonly-surface " + Class);
            // A disabled fieldset disables its form controls while leaving the content itself
            // shown.
            builder.AddAttribute(6, "disabled");
            builder.AddAttribute(7, "aria-disabled", "true");
            builder.OpenComponent<CascadingValue<bool>>(8);
            builder.AddComponentParameter(9, "Name", HoldsEditsName);
            builder.AddComponentParameter(10, "Value", HoldsEdits);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(inner => inner.AddContent(12, ChildContent)));
            builder.CloseComponent();
            builder.CloseElement();

            return;
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "engineering-readonly-surface " + Class);
        builder.AddMultipleAttributes(15, InteractionAttributes);
        builder.OpenComponent<CascadingValue<bool>>(16);
        builder.AddComponentParameter(17, "Name", HoldsEditsName);
        builder.AddComponentParameter(18, "Value", HoldsEdits);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(inner => inner.AddContent(20, ChildContent)));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
