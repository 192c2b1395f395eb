using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// The grammar a menu's rows are written in. A menu is nothing but rows handed to
/// <see cref="ContextMenu"/>, so naming the row shapes — an action, a submenu, a rule
/// or a grouping — keeps the menus on one vocabulary instead of private copies of it.
/// </summary>
public static class MenuContent
{
    /// <summary>A row that does something when chosen.</summary>
    public static void Item(
        RenderTreeBuilder builder, object receiver, string glyph, string label, Func<Task> onClick,
        bool danger = false, bool disabled = false, string? tooltip = null)
    {
        // Only the builder is checked; a null receiver or onClick is passed on to
        // EventCallback.Factory.
        ArgumentNullException.ThrowIfNull(builder);

        builder.OpenComponent<MenuItem>(0);
        builder.AddAttribute(1, nameof(MenuItem.Glyph), glyph);
        builder.AddAttribute(2, nameof(MenuItem.Label), label);
        builder.AddAttribute(3, nameof(MenuItem.Danger), danger);
        builder.AddAttribute(4, nameof(MenuItem.Disabled), disabled);
        builder.AddAttribute(5, nameof(MenuItem.Tooltip), tooltip);
        // The receiver is the component to re-render once the callback has run.
        builder.AddAttribute(6, nameof(MenuItem.OnClick), EventCallback.Factory.Create(receiver, onClick));
        builder.CloseComponent();
    }

    /// <summary>A row that opens a list of its own beside itself instead of doing anything.</summary>
    public static void Submenu(
        RenderTreeBuilder builder, string glyph, string label, RenderFragment children,
        bool disabled = false, string? tooltip = null)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // No OnClick is set; handing over ChildContent is what makes this row a submenu instead of
        // an action.
        builder.OpenComponent<MenuItem>(0);
        builder.AddAttribute(1, nameof(MenuItem.Glyph), glyph);
        builder.AddAttribute(2, nameof(MenuItem.Label), label);
        builder.AddAttribute(3, nameof(MenuItem.Disabled), disabled);
        builder.AddAttribute(4, nameof(MenuItem.Tooltip), tooltip);
        builder.AddAttribute(5, nameof(MenuItem.ChildContent), children);
        builder.CloseComponent();
    }

    /// <summary>The rule between two groups of rows.</summary>
    public static void Separator(RenderTreeBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // A separator carries no glyph or label, only the Separator flag.
        builder.OpenComponent<MenuItem>(0);
        builder.AddAttribute(1, nameof(MenuItem.Separator), true);
        builder.CloseComponent();
    }

    /// <summary>
    /// A stretch of rows that belong together — a method's constant list, a side's
    /// execution buttons — under the name of what they are, so what you are reaching
    /// for and what is for everything about it are not one undifferentiated stack.
    /// </summary>
    /// <remarks>
    /// It writes the element itself: <c>.ui-ctx-group</c> and <c>.ui-ctx-group-label</c>
    /// are the classes its boxes are drawn with.
    /// </remarks>
    public static void Group(RenderTreeBuilder builder, string label, RenderFragment rows)
    {
        ArgumentNullException.ThrowIfNull(builder);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-ctx-group");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", label);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ui-ctx-group-label");
        // The visible label is hidden from assistive technology because the group's aria-label
        // already reads it out.
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.AddContent(8, rows);
        builder.CloseElement();
    }
}
