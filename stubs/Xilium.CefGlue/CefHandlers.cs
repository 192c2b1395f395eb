// Stand-in for Xilium.CefGlue: the context-menu and display handlers a browser calls, with what they are given.
namespace Xilium.CefGlue;

public sealed class CefContextMenuParams : IDisposable
{
    internal CefContextMenuParams(bool isEditable) => IsEditable = isEditable;

    /// <summary>Whether the menu was opened on an editable field.</summary>
    public bool IsEditable { get; }

    public void Dispose()
    {
    }
}

public sealed class CefMenuModel : IDisposable
{
    private readonly List<string> _items = [];

    internal CefMenuModel()
    {
    }

    /// <summary>Removes every item; true when done.</summary>
    public bool Clear()
    {
        _items.Clear();
        return true;
    }

    public void Dispose() => _items.Clear();
}

public abstract class CefContextMenuHandler
{
    /// <summary>Called before a context menu shows; the model may be changed or cleared.</summary>
    protected virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
    {
    }
}

public abstract class CefDisplayHandler
{
    /// <summary>Called when the page enters or leaves HTML5 fullscreen.</summary>
    protected virtual void OnFullscreenModeChange(CefBrowser browser, bool fullscreen)
    {
    }
}
