/*
 * Renders one row of the users tree as a div holding the glyph icon, the node name and then either
 * a reach strip or a trail text. The node's kind decides two things: whether the label gets the
 * root style, and whether the tour's Roles anchor attribute is spread onto the row. The component
 * holds no state beyond its two parameters.
 */
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace Lab.Desktop.Web.Components.Users;


public class UsersNodeRow : ComponentBase
{
    [Parameter][EditorRequired]
    public UsersNode Node { get; set; } = default!;

    /// <summary>
    /// Station, factory and roles-root nodes get the extra acct-tree-root label class; every other
    /// kind renders the label class followed by a trailing space.
    /// </summary>
    private bool IsRoot => Node.Kind is UsersNodeKind.Station
        or UsersNodeKind.Factory
        or UsersNodeKind.RolesRoot;

    /// <summary>Only the Roles branch carries the tour's permissions anchor; every other
    /// row gets no extra attributes.</summary>
    private IReadOnlyDictionary<string, object>? TourMark =>
        Node.Kind == UsersNodeKind.RolesRoot ? RolesTourMark : null;

    /// <summary>
    /// A single static dictionary is reused by every Roles row, so no dictionary is allocated per
    /// render; nothing in this class modifies it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> RolesTourMark =
        new Dictionary<string, object>(StringComparer.Ordinal) { ["data-tour"] = "users-roles" };

    /// <summary>The row glyph, supplied by the tree builder.</summary>
    [Parameter][EditorRequired]
    public string Glyph { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        builder.AddMultipleAttributes(2, TourMark);

        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Glyph", Glyph);
        builder.AddComponentParameter(5, "Size", 17);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n    ");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "ui-tree-label " + (IsRoot ? "acct-tree-root" : null));
        builder.AddAttribute(9, "title", Node.Name);
        builder.AddContent(10, Node.Name);
        builder.CloseElement();

        // Reach takes precedence over Trail. A null or empty Reach falls through to the trail, and
        // a row with neither ends after the label.
        var reach = Node.Reach;
        if (reach is { Count: > 0 })
        {
            builder.OpenComponent<ReachStrip>(11);
            builder.AddComponentParameter(12, "Reach", reach);
            builder.CloseComponent();
        }
        else if (!string.IsNullOrEmpty(Node.Trail))
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "ui-tree-info acct-tree-trail");
            builder.AddAttribute(15, "title", Node.Trail);
            builder.AddContent(16, Node.Trail);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
