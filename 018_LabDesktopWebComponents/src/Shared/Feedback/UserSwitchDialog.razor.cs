/*
 * Shows a dialog that lets someone sign in as one of the listed users or, when a current user name
 * is given, sign out or switch user. The dialog hosts a SignInPanel and passes it the users and
 * the sign-in delegate. It keeps a reference to the panel so Show and Close can reset it, and so
 * the title can depend on whether the panel is at a PIN step. Open state lives in a private flag.
 * Show sets it from outside, and Close runs through event callbacks from the dialog, the panel and
 * sign-out.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Feedback;

public class UserSwitchDialog : ComponentBase
{
    [Parameter]
    public IReadOnlyList<ChipUser> Users { get; set; } = Array.Empty<ChipUser>();

    [Parameter]
    public Func<ChipUser, string, Task<string?>> SignIn { get; set; } = (_, _) => Task.FromResult((string?)"Sign-in failed.");

    [Parameter]
    public Func<Task> SignOut { get; set; } = () => Task.CompletedTask;

    [Parameter]
    public string? CurrentUserName { get; set; }

    [Parameter]
    public string? EmptyNote { get; set; }

    [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = null!;

    private SignInPanel? _panel;
    private bool _open;

    /// <summary>
    /// Stays false until the panel reference has been captured after its first render.
    /// </summary>
    private bool PanelHasPinStep => _panel?.HasPinStep ?? false;

    /// <summary>
    /// With a current user and no PIN step shown, the title reads as switching user. A PIN step or
    /// a missing current user gives the sign-in title.
    /// </summary>
    private string TitleText =>
        !PanelHasPinStep && !string.IsNullOrEmpty(CurrentUserName)
            ? L["SignIn_SwitchUser"]
            : L["SignIn_SignIn"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Dialog>(0);
        builder.AddComponentParameter(1, "Open", _open);
        builder.AddComponentParameter(2, "Title", TitleText);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(4, "Scrollable", true);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(body =>
        {
            if (!string.IsNullOrEmpty(CurrentUserName))
            {
                body.OpenElement(6, "div");
                body.AddAttribute(7, "class", "signin-current");
                body.OpenElement(8, "span");
                body.AddAttribute(9, "class", "signin-current-name");
                body.AddContent(10, L["SignIn_SignedInAs"].Value);
                body.AddContent(11, " ");
                body.OpenElement(12, "strong");
                body.AddContent(13, CurrentUserName);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(14, "\n");
                body.OpenComponent<Button>(15);
                body.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, SignOutAsync));
                body.AddAttribute(17, "ChildContent", (RenderFragment)(label => label.AddContent(18, L["SignIn_SignOut"].Value)));
                body.CloseComponent();
                body.CloseElement();
            }

            body.OpenComponent<SignInPanel>(19);
            body.AddComponentParameter(20, "Users", Users);
            body.AddComponentParameter(21, "SignIn", SignIn);
            body.AddComponentParameter(22, "SignedIn", EventCallback.Factory.Create(this, Close));
            body.AddComponentParameter(23, "EmptyNote", EmptyNote);
            // Captures the panel so Show, Close and the title can reach it; it stays null until
            // this content has rendered once.
            body.AddComponentReferenceCapture(24, panel => _panel = (SignInPanel)panel);
            body.CloseComponent();
        }));
        builder.CloseComponent();
    }

    public void Show()
    {
        _panel?.Reset();
        _open = true;
        // Show is called from outside the render cycle, so it asks for a render itself. Close
        // needs no such call because event callbacks render after they finish.
        StateHasChanged();
    }

    private async Task SignOutAsync()
    {
        await SignOut();
        // Closes only after the sign-out delegate completes, and does not close if that delegate
        // throws.
        Close();
    }

    private void Close()
    {
        _open = false;
        _panel?.Reset();
    }
}
