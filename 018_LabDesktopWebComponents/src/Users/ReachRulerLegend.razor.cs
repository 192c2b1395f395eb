/*
 * Renders one fixed legend: a localized title, then a row of four rungs, each pairing a pip shaded
 * by level with its localized name, then a localized note. The pips reuse ReachStrip's
 * acct-reach-pip and acct-reach-l{level} classes, so the legend's shading matches the per-account
 * strips.
 */
namespace Lab.Desktop.Web.Components.Users;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Resources;

/// <summary>
/// Explains <see cref="ReachStrip"/>'s tiers once, apart from the per-account lines that each
/// would otherwise teach what unlit rungs and "no access" colouring mean one repetition at a
/// time.
/// </summary>
public class ReachRulerLegend : ComponentBase
{
    /// <summary>
    /// Name holds a UsersStrings resource key taken through nameof, so renaming a resource breaks
    /// the build instead of the lookup. The array order is the display order.
    /// </summary>
    private static readonly (int Level, string Name)[] Rungs =
    {
        (0, nameof(UsersStrings.Rung_NoAccess)),
        (1, nameof(UsersStrings.Rung_View)),
        (2, nameof(UsersStrings.Rung_Operate)),
        (3, nameof(UsersStrings.Rung_Manage))
    };

    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "acct-ruler");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "eyebrow acct-ruler-title");
        builder.AddContent(4, L["Ruler_Title"].Value);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "acct-ruler-rungs");
        // Each pass reuses sequence numbers 7–14, which Blazor allows for repeated content. Rungs
        // never changes, so the diff matches rungs by position.
        foreach (var rung in Rungs)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "acct-ruler-rung");

            builder.OpenElement(9, "span");
            // Level 2 yields "acct-reach-pip acct-reach-l2".
            builder.AddAttribute(10, "class", $"acct-reach-pip acct-reach-l{rung.Level}");
            builder.AddMarkupContent(11, "<i></i>");
            builder.CloseElement();

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "acct-reach-name");
            builder.AddContent(14, L[rung.Name].Value);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "field-description acct-ruler-note");
        builder.AddContent(17, L["Ruler_Note"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }
}
