/*
 * Renders the roles panel. It shows a locked notice when there are no users or the viewer cannot
 * manage roles; otherwise it shows a card that lists the anonymous row, the admin row and every
 * configurable role, in that order. OnParametersSet resolves MarkedId against those rows and hands
 * the result to the MarkReveal tracker. Rendering the card captures the list element into _list,
 * and OnAfterRenderAsync then passes that element and the JS runtime to the tracker so it can
 * reveal the marked row. Clicking any row raises OnOpen with that row.
 */
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Hosting;
using System;
using System.Collections.Generic;
using Lab.Desktop.Web.Resources;
using System.Linq;
using System.Threading.Tasks;
using Icon = Lab.Desktop.Web.Components.Shared.DataDisplay.Icon;
using Card = Lab.Desktop.Web.Components.Shared.Surfaces.Card;

namespace Lab.Desktop.Web.Components.Users;

public class RolesOverviewPanel : ComponentBase
{
    /// <summary>The glyph of the fixed anonymous (walk-up) row.</summary>
    private static readonly string WalkupGlyph = char.ConvertFromUtf32(0xEDFB);

    /// <summary>The glyph of the fixed admin row.</summary>
    private static readonly string LockGlyph = char.ConvertFromUtf32(0xEB82);

    /// <summary>
    /// Read only through ManageLockedText, whose wording depends on the hosting mode flag.
    /// </summary>
    [Inject] private WebHostOptions Host { get; set; } = null!;

    /// <summary>The manage-locked caption, phrased by the hosting mode.</summary>
    private string ManageLockedText => ManageLockedNotice.For(Host.IsVisitorShowcase, L);

    [Parameter] public bool CanManage { get; set; }
    [Parameter] public bool HasUsers { get; set; }
    [Parameter] public LocalRoleRow? AnonymousRow { get; set; }
    [Parameter] public LocalRoleRow? AdminRow { get; set; }
    [Parameter] public IReadOnlyList<LocalRoleRow> Rows { get; set; } = Array.Empty<LocalRoleRow>();
    [Parameter] public EventCallback<LocalRoleRow> OnOpen { get; set; }
    /// <summary>The role whose row is marked; null when none.</summary>
    [Parameter] public Guid? MarkedId { get; set; }

    /// <summary>Reveals the marked row once it is rendered; a mark that
    /// names no listed row is tracked as none.</summary>
    private readonly MarkReveal _reveal = new("Roles list", LogSource.Web);

    protected override void OnParametersSet()
    {
        // A mark counts only if it matches a row this panel actually lists. For example, the id of
        // a role that is neither a fixed row nor in Rows resolves to false, so the tracker is
        // given null.
        var marked = MarkedId;
        var resolved = marked is { } id
            && (AnonymousRow?.Id == id
                || AdminRow?.Id == id
                || Rows.Any(row => row.Id == id));
        // Tracking runs on every parameter update, so a mark that disappears from the rows is
        // cleared on the next pass.
        _reveal.Track(resolved ? marked : null);
    }

    /// <summary>The list container holding the role rows.</summary>
    private ElementReference _list;

    /// <summary>
    /// Used only to hand the JS runtime to the reveal tracker after render.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = null!;

    /// <summary>Spends the pending reveal after each render.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
        => await _reveal.SpendAsync(JS, _list);

    /// <summary>
    /// The no-users check comes first, so with no users the no-admin notice wins even when
    /// CanManage is true. Each branch has its own sequence number (0, 1 or 2), so changing branches
    /// replaces the output rather than diffing one form into another.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!HasUsers)
        {
            RenderLockedNotice(builder, 0, L["Roles_LockedNoAdmin"].Value);
            return;
        }
        if (!CanManage)
        {
            RenderLockedNotice(builder, 1, ManageLockedText);
            return;
        }

        builder.OpenComponent<Card>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderCardBody);
        builder.CloseComponent();
    }

    /// <summary>
    /// The region scopes the notice's inner sequence numbers. The caller's sequence number keeps
    /// the two notice variants distinct frames.
    /// </summary>
    private static void RenderLockedNotice(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ManageLockedNotice>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderCardBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eyebrow acct-card-eyebrow");
        builder.AddContent(2, L["Roles_Eyebrow"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "field-description");
        builder.AddContent(6, L["Roles_Lead"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "acct-list acct-detail-list");
        // The list element is captured only in the card branch. While a locked notice is shown,
        // this render sets no new reference.
        builder.AddElementReferenceCapture(10, value => _list = value);
        if (AnonymousRow is { } anonymous)
            RenderFixedRow(builder, 11, anonymous, WalkupGlyph, "Badge_InForceBeforeSignIn");
        if (AdminRow is { } admin)
            RenderFixedRow(builder, 12, admin, LockGlyph, "Badge_FullAccessLocked");
        // Every configurable row shares sequence 13. Each row opens its own region, so its inner
        // numbers start over. With no key, rows are diffed by position.
        foreach (var role in Rows)
            RenderRoleRow(builder, 13, role);
        builder.CloseElement();

        // The fixed rows are still listed above, so this note only explains that there are no
        // configurable roles.
        if (Rows.Count == 0)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "field-description acct-detail-note");
            builder.AddContent(16, L["Roles_OnlyTheFixedOnes"].Value);
            builder.CloseElement();
        }
    }

    /// <summary>One of the built-in rows: glyph, name with its badge, sub-text and reach.</summary>
    private void RenderFixedRow(RenderTreeBuilder builder, int sequence, LocalRoleRow row, string glyph, string badgeKey)
    {
        // A Guid? compared with a Guid is false when MarkedId is null, so no row is marked in that
        // case.
        var marked = MarkedId == row.Id;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // ClassOf and Attributes get the same flag, so the marking class and the marking
        // attributes always agree on a row.
        builder.AddAttribute(2, "class", "acct-row acct-row-fixed " + MarkReveal.ClassOf(marked));
        builder.AddMultipleAttributes(3, MarkReveal.Attributes(marked));
        // The lambda captures this row, so a click reports exactly the row that was pressed.
        // Creating the callback with this as receiver lets the framework re-render this component
        // after the handler.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(row)));

        builder.OpenComponent<Icon>(5);
        builder.AddComponentParameter(6, "Glyph", glyph);
        builder.AddComponentParameter(7, "Size", 16);
        builder.AddComponentParameter(8, "Class", "acct-row-glyph");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "acct-row-main");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "acct-row-title");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "field-label");
        builder.AddContent(16, row.Name);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "acct-badge acct-badge-outline");
        builder.AddContent(20, L[badgeKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "field-description");
        builder.AddContent(24, row.SubTextOf(L));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        builder.OpenComponent<ReachStrip>(26);
        builder.AddComponentParameter(27, "Reach", row.Reach);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A configurable role row: name, sub-text and reach.</summary>
    private void RenderRoleRow(RenderTreeBuilder builder, int sequence, LocalRoleRow role)
    {
        // Built like a fixed row but with no glyph and no badge, and the name is a div rather than
        // a span.
        var marked = MarkedId == role.Id;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "acct-row " + MarkReveal.ClassOf(marked));
        builder.AddMultipleAttributes(3, MarkReveal.Attributes(marked));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(role)));

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "acct-row-main");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "field-label");
        builder.AddContent(9, role.Name);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "field-description");
        builder.AddContent(13, role.SubTextOf(L));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        builder.OpenComponent<ReachStrip>(15);
        builder.AddComponentParameter(16, "Reach", role.Reach);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
