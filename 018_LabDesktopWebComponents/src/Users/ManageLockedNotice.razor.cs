/*
 * Renders a Card whose child content is one inline row: an Icon with a fixed glyph, then a caption
 * showing Text or, when Text is null, the localized administrator sign-in wording. For is a
 * separate helper that chooses between the showcase empty-roster wording and that same
 * administrator string.
 */
namespace Lab.Desktop.Web.Components.Users;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;

/// <summary>
/// A card with a lock and plain words, shown instead of the account directory where this
/// circuit may not manage accounts. Without <see cref="Text"/> it asks to sign in as an
/// administrator.
/// </summary>
public class ManageLockedNotice : ComponentBase
{
    /// <summary>
    /// Converted once per type and shared by every instance; Icon receives it as its Glyph.
    /// </summary>
    private static readonly string LockGlyph = char.ConvertFromUtf32(0xEB82);

    [Parameter]
    public string? Text { get; set; }

    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = null!;

    internal static string For(bool visitorShowcase, IStringLocalizer text) => visitorShowcase
        ? SignInWording.EmptyRoster(true, text)
        : text["Locked_SignInAsAdministrator"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The fragment is passed to Card as ChildContent and runs when Card renders it, so Text
        // and L are read at that point.
        RenderFragment content = inner =>
        {
            inner.OpenElement(2, "div");
            inner.AddAttribute(3, "class", "ui-inline acct-notice");

            inner.OpenComponent<Icon>(4);
            inner.AddComponentParameter(5, "Glyph", LockGlyph);
            inner.AddComponentParameter(6, "Size", 21);
            inner.AddComponentParameter(7, "Class", "acct-notice-glyph");
            inner.CloseComponent();

            inner.OpenElement(8, "span");
            inner.AddAttribute(9, "class", "field-description acct-notice-text");
            // Only a null Text falls back; an empty string renders an empty caption.
            inner.AddContent(10, Text ?? L["Locked_SignInAsAdministrator"]);
            inner.CloseElement();

            inner.CloseElement();
        };

        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", content);
        builder.CloseComponent();
    }
}
