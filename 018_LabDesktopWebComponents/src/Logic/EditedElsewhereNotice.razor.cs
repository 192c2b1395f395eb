// Says where an edit more recent than the document lives, and offers the one place that decides it.
namespace Lab.Desktop.Web.Components.Logic;

using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public class EditedElsewhereNotice : ComponentBase
{
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Parameter, EditorRequired] public LogicEditedElsewhereNotice Notice { get; set; } = null!;

    // Whichever of the two permissions this account actually holds. Offering a door it cannot use
    // would only tell it something is the matter with the button.
    private bool CanOpen => Notice.OpenPermission is { } permission &&
        AppShell.Alternatives(permission).Any(Gate.Can);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "lg-elsewhere");
        builder.AddContent(2, Notice.Sentence);
        builder.CloseElement();

        // The button also needs a non-empty route and label, so a notice without a destination is
        // shown as its sentence alone.
        if (CanOpen && Notice.Route is { Length: > 0 } route && Notice.OpenLabel is { Length: > 0 } label)
        {
            builder.OpenComponent<ToolbarButton>(3);
            builder.AddComponentParameter(4, "Glyph", Notice.Glyph);
            builder.AddComponentParameter(5, "Label", label);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, () => Nav.NavigateTo(route)));
            builder.CloseComponent();
        }
    }
}
