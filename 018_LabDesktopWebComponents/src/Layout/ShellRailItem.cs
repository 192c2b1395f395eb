using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>One navigable entity on the rail.</summary>
/// <param name="LabelKey">Resource key under Rail_ — its page name.</param>
/// <param name="Route">In-app route the entity is open at.</param>
/// <param name="Glyph">The icon it wears on the rail.</param>
/// <param name="Permission">What a person must hold to see it; null when any signed-in person may.</param>
/// <param name="Brand">True for the workbench's own name at the top of the rail.</param>
/// <param name="HiddenOnPublishedDemo">True when the entity is hidden on a published demo.</param>
/// <param name="Dismissible">True when the entity may be removed from the rail.</param>
/// <param name="WrappedLabelKey">An alternative label key for wrapping surfaces. Null takes the bare page name.</param>
public sealed record ShellRailItem(
    string LabelKey,
    string Route,
    string Glyph,
    LocalPermission? Permission,
    Boolean Brand = false,
    Boolean HiddenOnPublishedDemo = false,
    Boolean Dismissible = false,
    string? WrappedLabelKey = null)
{
    /// <summary>The page's name on its own, without the rail's prefix.</summary>
    public String Page => LabelKey["Rail_".Length..];
}
