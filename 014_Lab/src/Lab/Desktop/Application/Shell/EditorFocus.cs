namespace Lab.Desktop.Application.Shell;

/// <summary>The query-string convention through which a fresh entity lands with its editor already open.</summary>
/// <remarks>The <c>&amp;screen=</c> parameter is only meaningful with the focus id: without one it is not added to the route.</remarks>
public static class EditorFocus
{
    /// <summary>The key the host reads off the query string. Named once so a route and the page agree on its spelling.</summary>
    public const string QueryKey = "focus";

    /// <summary>The optional key selecting a standard's dedicated screen.</summary>
    public const string ScreenQueryKey = "screen";

    /// <summary>The route that opens <paramref name="entityId"/> for editing — <paramref name="route"/> untouched once the id is empty.</summary>
    public static string On(string route, Guid entityId)
    {
        // A null or empty route throws even when the id is empty, so a bad route surfaces before
        // the empty-id shortcut hides it.
        ArgumentException.ThrowIfNullOrEmpty(route);
        if (entityId == Guid.Empty) return route;
        // A route that already has a query gets the key appended with '&' rather than starting a
        // second '?'.
        var separator = route.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        // The "D" format gives the hyphenated 36-character form, which Parse reads back.
        return $"{route}{separator}{QueryKey}={entityId:D}";
    }

    /// <summary>The same target with the catalog's dedicated screen selected.</summary>
    public static string On(string route, Guid entityId, string screen)
    {
        var target = On(route, entityId);
        // The screen key assumes On added a query; with an empty id nothing was added, so the
        // screen is dropped too.
        return !string.IsNullOrEmpty(screen) && entityId != Guid.Empty
            ? $"{target}&{ScreenQueryKey}={screen}"
            : target;
    }

    /// <summary>The id a querystring value carries, or null for anything that is not one non-empty Guid — nothing to open.</summary>
    public static Guid? Parse(string? value)
        => Guid.TryParse(value, out var id) && id != Guid.Empty ? id : null;
}
