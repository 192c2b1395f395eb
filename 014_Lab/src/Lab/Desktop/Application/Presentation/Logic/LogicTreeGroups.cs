using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
/// The two kinds of top-level node a page's tree can hold.
/// </summary>
public static class LogicTreeGroups
{
    /// <summary>
    /// The group heading a top-level node says it belongs under.
    /// </summary>
    public static string Of(LogicNode root, IStringLocalizer text)
    {
        // Both arguments are checked even though the localizer is only read for the heading text.
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(text);

        return IsFromOtherPages(root)
            ? text["Tree_FromOtherPages"]
            : text["Tree_DefinedHere"];
    }

    /// <summary>
    /// Whether a top-level node is the page's own implicit copy of something it does not own.
    /// </summary>
    public static bool IsFromOtherPages(LogicNode root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // A node with no address passes a null root, so whether it counts as from other pages
        // rests on how that check treats null.
        return LogicEditedElsewhereNotice.IsShownOnly(root.Address?.Root);
    }

    /// <summary>
    /// The page's own roots first, in their original order, what another page edits after them.
    /// </summary>
    public static List<LogicNode> Order(IEnumerable<LogicNode> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);

        var own = new List<LogicNode>();
        var others = new List<LogicNode>();

        // Each group keeps the order the roots came in, because both lists are filled in one pass,
        // for example own A, other X, own B gives A, B, X.
        foreach (var root in roots)
        {
            (IsFromOtherPages(root) ? others : own).Add(root);
        }

        own.AddRange(others);

        return own;
    }
}
