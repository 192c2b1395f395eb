/*
 * Stands in for a page the circuit may not open. The subtitle and explanation are chosen from two
 * inputs: the gate's ViewAuthenticated flag and whether CircuitIdentity has a signed-in operator.
 * Localized sentences that name someone are split at the {0} marker so the name renders in bold.
 * The sign-in panel receives the identity's candidates and signs in through CircuitIdentity. The
 * back button is enabled only once the view is authenticated.
 */
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
namespace Lab.Desktop.Web.Components.Users;

/// <summary>The sign-in page shown in place of a page when the circuit is not allowed to
/// open it. It explains why (not signed in from the network, or the signed-in role does not
/// open the page), offers the sign-in candidates, and a button back to the station view.</summary>
public class ViewLogin : ComponentBase
{
    /// <summary>
    /// Adds the framed class to the backdrop; when false, the class attribute ends with a trailing
    /// space.
    /// </summary>
    [Parameter] public bool Framed { get; set; }

    [Inject] private WebCommandGate Gate { get; set; } = default!;

    [Inject] private CircuitIdentity Identity { get; set; } = default!;

    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = default!;

    /// <summary>The placeholder in a localized sentence where the bold name goes.</summary>
    private const string NameMarker = "{0}";

    /// <summary>Splits the sentence at <c>{0}</c> and renders the name in
    /// <c>&lt;strong&gt;</c> between the two halves.</summary>
    private static RenderFragment Naming(string sentence, string name)
    {
        // A count of 2 splits only at the first marker. With no marker, the whole sentence is the
        // opening and the name is appended at the end; a second {0} stays literally in the
        // closing. Example: "Signed in as {0}, welcome" gives "Signed in as " and ", welcome"
        // around the bold name.
        var parts = sentence.Split(NameMarker, 2);
        var opening = parts[0];
        var closing = parts.Length > 1 ? parts[1] : string.Empty;
        // The halves are computed once when the fragment is built, not on each render of it.
        return builder =>
        {
            builder.AddContent(0, opening);
            builder.OpenElement(1, "strong");
            builder.AddContent(2, name);
            builder.CloseElement();
            builder.AddContent(3, closing);
        };
    }

    /// <summary>
    /// This passes straight through to CircuitIdentity. The sign-in panel receives it as its SignIn
    /// delegate, and whatever string CircuitIdentity returns goes back to the panel unchanged.
    /// </summary>
    private Task<string?> SignInAsync(ChipUser user, string pin) => Identity.SignInAsync(user, pin);

    /// <summary>Returns to the station view without a full reload.</summary>
    private void LeavePage() => Nav.NavigateTo(ExitRoute, forceLoad: false);

    internal const string ExitRoute = "/view";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "view-login-backdrop " + (Framed ? "framed" : null));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "view-login-card");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "view-login-header");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "view-login-brand");
        builder.OpenComponent<BrandMark>(8);
        builder.AddComponentParameter(9, "MarkClass", "view-login-mark");
        builder.AddComponentParameter(10, "NameClass", "view-login-wordmark");
        builder.AddComponentParameter(11, "LogoClass", "view-login-logo");
        builder.AddAttribute(12, "WithLogo", (RenderFragment)(logo =>
        {
            logo.OpenElement(13, "span");
            logo.AddAttribute(14, "class", "view-login-powered");
            logo.AddContent(15, L["Login_PoweredBy"].Value);
            logo.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n            ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "view-login-tag");
        builder.AddContent(19, L["Login_Station"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n        ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "view-login-body");
        // When the view is not authenticated, show the network sign-in subtitle. If an operator is
        // signed in, also name them in the no-remote-access sentence.
        if (!Gate.ViewAuthenticated)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "view-login-subtitle");
            builder.AddContent(25, L["Login_FromTheNetwork"].Value);
            builder.CloseElement();
            if (Identity.Operator is { } signedIn)
            {
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "field-description");
                builder.AddContent(28, Naming(L["Login_NoRemoteAccess"].Value, signedIn.DisplayName));
                builder.CloseElement();
            }
        }
        else
        {
            // When the view is authenticated but the page is blocked, name the signed-in operator
            // in the role sentence. With nobody signed in, insert the name FactoryRoleText gives
            // for the anonymous factory role key.
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "view-login-subtitle");
            builder.AddContent(31, L["Login_ToOpenThisPage"].Value);
            builder.CloseElement();
            if (Identity.Operator is { } signedIn)
            {
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "field-description");
                builder.AddContent(34, Naming(L["Login_RoleDoesNotOpen"].Value, signedIn.DisplayName));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "field-description");
                builder.AddContent(37, Naming(L["Login_NobodySignedIn"].Value, FactoryRoleText.NameOf("factory:anonymous", L)));
                builder.CloseElement();
            }
        }

        // Rendered after either explanation branch, using sequence numbers shared by both paths.
        builder.OpenComponent<SignInPanel>(38);
        builder.AddComponentParameter(39, "Users", Identity.Candidates);
        // The method group is wrapped in an explicit Func so the component parameter receives that
        // delegate type.
        builder.AddComponentParameter(40, "SignIn", new Func<ChipUser, string, Task<string>>(SignInAsync));
        builder.AddComponentParameter(41, "EmptyNote", Identity.CandidatesNote);
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\r\n\r\n            ");

        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "class", "ui-btn ui-btn-default view-login-back");
        // Blazor omits a false boolean attribute and a null title. So once the view is
        // authenticated, the button is enabled with no tooltip; before that, it is disabled and
        // shows the explanatory tooltip.
        builder.AddAttribute(46, "disabled", !Gate.ViewAuthenticated);
        builder.AddAttribute(47, "title", Gate.ViewAuthenticated ? null : L["Login_NoPageOpenYet"].Value);
        // LeavePage navigates with forceLoad false, so the app routes to the station view on the
        // client side without reloading the page.
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeavePage));
        builder.AddContent(49, L["Login_BackToTheStation"].Value);
        builder.CloseElement();

        // Closes the body, card and backdrop divs opened at the top, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
