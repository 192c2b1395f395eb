namespace Lab.Desktop.Web.Components.Users;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Web.Resources;

/// <summary>
/// One pip per area, shaded by the account's level there — the overview's consolidated
/// view of "which areas, at what level". Each pip carries a tooltip, and the whole strip one
/// accessible label naming every area and its level.
/// </summary>
public class ReachStrip : ComponentBase
{
    /// <summary>
    /// Defaults to empty so that an absent value renders an empty strip, whose label lists no
    /// areas, rather than failing.
    /// </summary>
    [Parameter] [EditorRequired] public IReadOnlyList<AreaReach> Reach { get; set; } = Array.Empty<AreaReach>();

    /// <summary>
    /// Draws each area's name beside its pip instead of only the bare pips. Default (off) keeps
    /// the bare strip for list rows.
    /// </summary>
    [Parameter] public bool Labeled { get; set; }

    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = null!;

    private string Tip(AreaReach area) => L["Reach_Tip", area.Area, area.LevelName];

    /// <summary>
    /// Levels are lowercased so that they read as part of the sentence, for example "Alarms: view"
    /// rather than "Alarms: View".
    /// </summary>
    private string AriaLabel
        => L["Reach_AriaLabel", string.Join(", ", Reach.Select(a => L["Reach_AriaArea", a.Area, a.LevelName.ToLowerInvariant()].Value))];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Labeled ? "acct-reach acct-reach-labeled" : "acct-reach");
        // The role "img" lets assistive technology read the single label rather than walking every
        // pip, whose titles it would otherwise repeat.
        builder.AddAttribute(2, "role", "img");
        builder.AddAttribute(3, "aria-label", AriaLabel);

        foreach (var area in Reach)
        {
            if (Labeled)
            {
                // A labeled strip wraps each pip and its name in one element so both stay together
                // when laid out.
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "acct-reach-area");
                RenderPip(builder, area);
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "acct-reach-name");
                builder.AddContent(8, area.Area);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                RenderPip(builder, area);
            }
        }

        builder.CloseElement();
    }

    private void RenderPip(RenderTreeBuilder builder, AreaReach area)
    {
        // Pips keep the same sequence numbers in both layouts because RenderPip is the only place
        // that emits them; labeled and bare pips differ only by their parent.
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", $"acct-reach-pip acct-reach-l{area.Level}");
        builder.AddAttribute(12, "title", Tip(area));
        builder.AddMarkupContent(13, "<i></i>");
        builder.CloseElement();
    }
}
