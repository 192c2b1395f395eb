/*
 * Moves its child content into a cascaded PopupRegistry under Token when a registry is present,
 * Raised is true and content exists; otherwise it renders the content in place. Each parameter
 * update registers the fragment again. A token change, a switch to inline rendering, or disposal
 * removes the earlier entry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

public class PopupContent : ComponentBase, IDisposable
{
    private string? _drawn;

    [CascadingParameter]
    public PopupRegistry? Registry { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    [EditorRequired]
    public string Token { get; set; } = string.Empty;

    [Parameter]
    public bool Raised { get; set; } = true;

    private bool Drawing => Registry != null && Raised && ChildContent != null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Drawing)
        {
            builder.AddContent(0, ChildContent);
        }
    }

    protected override void OnParametersSet()
    {
        if (!Drawing)
        {
            Clear();
            return;
        }

        // A new token removes the old entry first, so the registry never keeps both.
        if (_drawn != null && !string.Equals(_drawn, Token, StringComparison.Ordinal))
        {
            Clear();
        }

        _drawn = Token;
        Registry!.Set(Token, ChildContent!);
    }

    public void Dispose()
    {
        Clear();
    }

    private void Clear()
    {
        if (Registry != null && _drawn != null)
        {
            Registry.Remove(_drawn);
        }

        _drawn = null;
    }
}
