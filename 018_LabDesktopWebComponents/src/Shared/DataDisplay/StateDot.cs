using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>
/// A small round status mark in one of the semantic tones. With a <see cref="Title"/> it is read
/// out and shown as a tooltip; without one it is decoration beside a text that says the same.
/// </summary>
public sealed class StateDot : ComponentBase
{
    /// <summary>The semantic tones a dot can take, from quiet to most urgent.</summary>
    public enum DotState
    {
        Neutral,
        Success,
        Attention,
        Caution,
        Critical
    }

    [Parameter] public DotState State { get; set; } = DotState.Neutral;

    /// <summary>The diameter in CSS pixels.</summary>
    [Parameter] public int Size { get; set; } = 8;

    [Parameter] public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "ui-state-dot ui-state-dot-" + State.ToString().ToLowerInvariant());
        builder.AddAttribute(2, "style", $"width:{Size}px;height:{Size}px");
        if (string.IsNullOrEmpty(Title))
        {
            builder.AddAttribute(3, "aria-hidden", "true");
        }
        else
        {
            builder.AddAttribute(4, "role", "img");
            builder.AddAttribute(5, "title", Title);
            builder.AddAttribute(6, "aria-label", Title);
        }
        builder.CloseElement();
    }
}
