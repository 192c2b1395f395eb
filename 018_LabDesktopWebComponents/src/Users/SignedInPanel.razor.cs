/*
 * Renders the account summary as two stacked cards. The first card shows either the signed-in
 * identity, with switch-user and sign-out buttons, or the anonymous sign-in prompt. The second
 * card, always present, shows the current role and the areas it reaches. All buttons forward to
 * the parent's OnSignIn, OnSwitch and OnSignOut callbacks, and every line of text comes from
 * parameters or the localizer, so the component keeps no state of its own. An empty Reach hides
 * the summary and strip, and an empty RoleName is replaced by a no-role label.
 */
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Resources;
using System;
using System.Collections.Generic;
using Icon = Lab.Desktop.Web.Components.Shared.DataDisplay.Icon;
using Card = Lab.Desktop.Web.Components.Shared.Surfaces.Card;
using Button = Lab.Desktop.Web.Components.Shared.Inputs.Button;

namespace Lab.Desktop.Web.Components.Users;

public class SignedInPanel : ComponentBase
{
    /// <summary>The avatar glyph of the signed-in card's identity row.</summary>
    private static readonly string PersonGlyph = char.ConvertFromUtf32(0xED85);

    [Parameter] public bool SignedIn { get; set; }
    [Parameter] public string? Name { get; set; }
    /// <summary>The signed-in user's role, null when none.</summary>
    [Parameter] public string? RoleName { get; set; }
    /// <summary>What the anonymous card says about who may sign in; null or
    /// empty for the plain anyone-is-welcome line.</summary>
    [Parameter] public string? CandidatesNote { get; set; }
    /// <summary>The areas the current role reaches — empty hides both the
    /// summary and the strip.</summary>
    [Parameter] public IReadOnlyList<AreaReach> Reach { get; set; } = Array.Empty<AreaReach>();
    [Parameter] public EventCallback OnSignIn { get; set; }
    [Parameter] public EventCallback OnSwitch { get; set; }
    [Parameter] public EventCallback OnSignOut { get; set; }
    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The identity card and the sign-in card use different sequence numbers (0 and 1). Signing
        // in or out therefore swaps the whole first card instead of diffing one body into the
        // other.
        if (SignedIn)
            RenderCard(builder, 0, RenderIdentity);
        else
            RenderCard(builder, 1, RenderSignIn);
        // The reach card renders in both states with its own sequence 2, so its frames stay stable
        // when the first card changes.
        RenderCard(builder, 2, RenderReach);
    }

    /// <summary>
    /// The region lets each card body reuse inner sequence numbers 0 and 1 without clashing with
    /// its siblings.
    /// </summary>
    private static void RenderCard(RenderTreeBuilder builder, int sequence, RenderFragment body)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", body);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Accent is added only when requested, so other buttons leave that parameter unset. The parent
    /// callback is wrapped with this component as receiver. The label is looked up again on every
    /// render.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, EventCallback onClick, string labelKey, bool accent = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Button>(0);
        if (accent)
            builder.AddComponentParameter(1, "Accent", true);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, onClick));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, L[labelKey].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>The signed-in card: avatar, name with badge, role line and actions.</summary>
    private void RenderIdentity(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "acct-identity");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "acct-avatar");
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Glyph", PersonGlyph);
        builder.AddComponentParameter(6, "Size", 26);
        builder.AddComponentParameter(7, "Class", "acct-avatar-glyph");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "acct-identity-text");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "acct-row-title");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "field-label acct-name");
        builder.AddContent(15, Name);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "acct-badge acct-badge-accent");
        builder.AddContent(19, L["Badge_SignedInHere"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "field-description sentences");
        // The role sentence is dropped for a null or empty RoleName, while the sign-out sentence
        // always follows.
        if (!string.IsNullOrEmpty(RoleName))
        {
            builder.OpenElement(23, "span");
            // RoleName is passed as a format argument to the localized string rather than appended
            // to it.
            builder.AddContent(24, L["SignedIn_HoldsRole", RoleName].Value);
            builder.CloseElement();
        }
        builder.OpenElement(25, "span");
        builder.AddContent(26, L["SignedIn_SignOutReturns"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "acct-identity-actions");
        // Neither identity button is accented. Only the anonymous card's sign-in button is.
        RenderButton(builder, 30, OnSwitch, "SignedIn_SwitchUser");
        builder.AddMarkupContent(31, "\n");
        RenderButton(builder, 32, OnSignOut, "SignedIn_SignOut");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The anonymous card: nobody signed in, the sign-in action and the note.</summary>
    private void RenderSignIn(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eyebrow acct-card-eyebrow");
        builder.AddContent(2, L["SignedIn_Eyebrow"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ui-inline acct-signin-head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "field-label ui-row-grow");
        builder.AddContent(8, L["SignedIn_Nobody"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        RenderButton(builder, 10, OnSignIn, "SignedIn_SignIn", accent: true);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "field-description acct-signin-text");
        // A non-empty CandidatesNote is shown verbatim in place of the localized anyone-is-welcome
        // line. The two branches use sequence numbers 14 and 15 so they stay distinct.
        if (string.IsNullOrEmpty(CandidatesNote))
            builder.AddContent(14, L["SignedIn_AnyoneNote"].Value);
        else
            builder.AddContent(15, CandidatesNote);
        builder.CloseElement();
    }

    /// <summary>The reach card: the role, its summary and strip, and the note.</summary>
    private void RenderReach(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eyebrow acct-card-eyebrow");
        builder.AddContent(2, L["SignedIn_ReachEyebrow"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ui-inline acct-card-head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "field-label ui-row-grow");
        // A null or empty role falls back to the localized no-role label, so the head row never
        // shows a blank name.
        builder.AddContent(8, string.IsNullOrEmpty(RoleName) ? L["SignedIn_NoRole"].Value : RoleName);
        builder.CloseElement();
        // This check and the one below it test the same condition. The summary sits inside the
        // head row, but the strip needs its own block after it.
        if (Reach.Count > 0)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "field-description");
            builder.AddContent(11, StationReach.SummaryOf(Reach, L));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Reach.Count > 0)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "acct-detail-reach");
            builder.OpenComponent<ReachStrip>(14);
            builder.AddComponentParameter(15, "Reach", Reach);
            // Labeled is set only here. The roles list passes Reach alone.
            builder.AddComponentParameter(16, "Labeled", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "field-description acct-detail-note");
        // The closing note explains where the reach comes from: the role when signed in, or the
        // anonymous reach otherwise.
        if (SignedIn)
            builder.AddContent(19, L["SignedIn_FromTheRole"].Value);
        else
            builder.AddContent(20, L["SignedIn_AnonymousReach"].Value);
        builder.CloseElement();
    }
}
