/*
 * Declares the parameters a parent passes to this Razor component: an optional result text, a set
 * flag, two optional content fragments, and a required glyph and title.
 */
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Process;

public partial class ProcedureRunStage
{
    [Parameter]
    public string? Result { get; set; }

    [Parameter]
    public bool IsSet { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? Detail { get; set; }

    /// <summary>
    /// EditorRequired only makes tooling warn when a caller omits it, so the empty-string default
    /// keeps Glyph non-null at runtime.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Glyph { get; set; } = string.Empty;

    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = string.Empty;
}
