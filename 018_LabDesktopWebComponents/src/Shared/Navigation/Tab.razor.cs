/*
 * A tab joins the cascaded Tabs when it initializes and leaves it on disposal. Its only output is
 * its child content, drawn while the parent calls it active.
 */
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

public class Tab : ComponentBase, IDisposable
{
    [CascadingParameter]
    public Tabs? Parent { get; set; }

    [Parameter, EditorRequired]
    public string Header { get; set; } = string.Empty;

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized()
    {
        Parent?.Register(this);
    }

    public void Dispose()
    {
        // A tab taken out of the markup leaves the strip with it.
        Parent?.Unregister(this);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A tab with no parent is never active and renders nothing.
        if (Parent?.IsActive(this) == true)
        {
            __builder.AddContent(0, ChildContent);
        }
    }
}
