/*
 * Shows the local users card with one of three bodies: a set-up card when no users exist, a locked
 * notice when the viewer may not manage users, or the clickable user list. Each parameter change
 * re-tracks the marked row with the reveal helper. After every render, the helper gets the list
 * element captured during rendering. A click on a row or on the set-up button only raises OnOpen
 * or OnSetUp, so the parent decides what happens next.
 */
using System.Threading.Tasks;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
namespace Lab.Desktop.Web.Components.Users;

public class UsersOverviewPanel : ComponentBase
{
    /// <summary>The local user rows shown in the list.</summary>
    [Parameter] public IReadOnlyList<LocalUserRow> Rows { get; set; } = Array.Empty<LocalUserRow>();

    /// <summary>Whether the viewer may manage users; without it only a locked notice is shown.</summary>
    [Parameter] public bool CanManage { get; set; }

    /// <summary>Whether any local users exist; without them the set-up card is shown.</summary>
    [Parameter] public bool HasUsers { get; set; }

    [Inject] private Lab.Desktop.Web.Hosting.WebHostOptions Host { get; set; } = default!;

    /// <summary>The locked notice text, which differs for a visitor showcase host.</summary>
    private string ManageLockedText => ManageLockedNotice.For(
        Host.IsVisitorShowcase, L);

    /// <summary>Disables the set-up button.</summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// This text is placed before the localized summary tail in the list card. It has no default
    /// and is read only when the list renders.
    /// </summary>
    [Parameter] public string Summary { get; set; } = default!;
    /// <summary>
    /// Raised with the clicked row; the panel does nothing else on a click.
    /// </summary>
    [Parameter] public EventCallback<LocalUserRow> OnOpen { get; set; }
    [Parameter] public EventCallback OnSetUp { get; set; }

    /// <summary>The row to reveal and briefly emphasize after it was saved.</summary>
    [Parameter] public Guid? MarkedId { get; set; }

    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = default!;

    /// <summary>
    /// The helper is kept per panel instance, so whatever it tracks carries across renders of this
    /// panel.
    /// </summary>
    private readonly MarkReveal _reveal = new("Users list", LogSource.Web);

    private static readonly string PersonGlyph = char.ConvertFromUtf32(0xED85);

    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override void OnParametersSet()
    {
        // Only track a mark that names a row actually present in the list.
        var marked = MarkedId is { } id && Rows.Any(row => row.Id == id) ? id : (Guid?)null;
        // Track is called on every parameter set. It receives null when MarkedId is null or names
        // a row that is not in Rows, for example a saved row that has since been removed from the
        // list.
        _reveal.Track(marked);
    }

    /// <summary>
    /// This runs after every render, not just the first. _list is assigned only once the list card
    /// has rendered, so before that the helper receives a default element reference.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) =>
        await _reveal.SpendAsync(JS, _list);

    private ElementReference _list;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The no-users case is checked first, so the set-up card shows even to a viewer without
        // manage rights; its button is disabled only by ReadOnly.
        if (!HasUsers)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderBootstrap);
            builder.CloseComponent();
            return;
        }

        // When users exist but the viewer cannot manage them, only the notice renders. Its text
        // depends on whether the host is a visitor showcase.
        if (!CanManage)
        {
            builder.OpenComponent<ManageLockedNotice>(18);
            builder.AddComponentParameter(19, "Text", ManageLockedText);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<Card>(20);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)RenderUserList);
        builder.CloseComponent();
    }

    private void RenderBootstrap(RenderTreeBuilder card)
    {
        card.OpenElement(2, "div");
        card.AddAttribute(3, "class", "eyebrow acct-card-eyebrow");
        card.AddContent(4, L["Users_Eyebrow"].Value);
        card.CloseElement();
        card.AddMarkupContent(5, "\r\n        ");

        card.OpenElement(6, "div");
        card.AddAttribute(7, "class", "field-description acct-bootstrap-text");
        card.AddContent(8, L["Users_BootstrapText"].Value);
        card.CloseElement();
        card.AddMarkupContent(9, "\r\n        ");

        card.OpenElement(10, "div");
        card.AddAttribute(11, "class", "acct-bootstrap-action");
        card.OpenComponent<Button>(12);
        card.AddComponentParameter(13, "Accent", true);
        card.AddComponentParameter(14, "Disabled", ReadOnly);
        card.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create(this, OnSetUp));
        card.AddAttribute(16, "ChildContent", (RenderFragment)(label => label.AddContent(17, L["Users_SetUp"].Value)));
        card.CloseComponent();
        card.CloseElement();
    }

    private void RenderUserList(RenderTreeBuilder card)
    {
        card.OpenElement(22, "div");
        card.AddAttribute(23, "class", "eyebrow acct-card-eyebrow");
        card.AddContent(24, L["Users_Eyebrow"].Value);
        card.CloseElement();
        card.AddMarkupContent(25, "\r\n        ");

        card.OpenElement(26, "div");
        card.AddAttribute(27, "class", "field-description");
        card.AddContent(28, Summary);
        card.AddContent(29, " ");
        card.AddContent(30, L["Users_SummaryTail"].Value);
        card.CloseElement();
        card.AddMarkupContent(31, "\r\n\r\n        ");

        card.OpenElement(32, "div");
        card.AddAttribute(33, "class", "acct-list acct-detail-list");
        // Stores the list div so OnAfterRenderAsync can hand it to the reveal helper after this
        // render completes.
        card.AddElementReferenceCapture(34, element => _list = element);

        // The sequence numbers inside the loop repeat for every row. Without keys, Blazor's diff
        // matches rows by position, so a row inserted at the top updates the following rows in
        // place instead of moving them.
        foreach (var user in Rows)
        {
            // This compares against MarkedId directly. A Guid? equals a Guid only when it has a
            // value and the two match, so no row is marked when MarkedId is null.
            var marked = user.Id == MarkedId;

            card.OpenElement(35, "button");
            card.AddAttribute(36, "type", "button");
            card.AddAttribute(37, "class", "acct-row " + MarkReveal.ClassOf(marked));
            card.AddMultipleAttributes(38, MarkReveal.Attributes(marked));
            // The foreach variable is fresh on each pass, so each button's lambda raises OnOpen
            // with its own row. Passing this as the receiver makes the panel re-render after the
            // handler completes.
            card.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(user)));

            card.OpenElement(40, "span");
            card.AddAttribute(41, "class", "acct-avatar acct-avatar-sm");
            card.OpenComponent<Icon>(42);
            card.AddComponentParameter(43, "Glyph", PersonGlyph);
            card.AddComponentParameter(44, "Size", 21);
            card.AddComponentParameter(45, "Class", "acct-avatar-glyph");
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(46, "\r\n                    ");

            card.OpenElement(47, "div");
            card.AddAttribute(48, "class", "acct-row-main");
            card.OpenElement(49, "div");
            card.AddAttribute(50, "class", "acct-row-title");
            card.OpenElement(51, "span");
            card.AddAttribute(52, "class", "field-label");
            card.AddContent(53, user.DisplayName);
            card.CloseElement();
            // The two badges are independent: a row can show both, either or neither.
            if (user.IsCurrent)
            {
                card.OpenElement(54, "span");
                card.AddAttribute(55, "class", "acct-badge acct-badge-accent");
                card.AddContent(56, L["Badge_You"].Value);
                card.CloseElement();
            }
            if (user.IsMaster)
            {
                card.OpenElement(57, "span");
                card.AddAttribute(58, "class", "acct-badge acct-badge-outline");
                card.AddContent(59, L["Badge_PrimaryAdministrator"].Value);
                card.CloseElement();
            }
            card.CloseElement();
            card.AddMarkupContent(60, "\r\n                        ");
            card.OpenElement(61, "div");
            card.AddAttribute(62, "class", "field-description");
            card.AddContent(63, user.SubText);
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(64, "\r\n                    ");

            card.OpenElement(65, "span");
            card.AddAttribute(66, "class", "field-description acct-row-trail");
            card.AddContent(67, user.RoleName);
            card.CloseElement();

            card.CloseElement();
        }

        card.CloseElement();
    }
}
