// Stand-in for Xilium.CefGlue.Common: the handler base classes a browser control takes.
namespace Xilium.CefGlue.Common.Handlers;

public class ContextMenuHandler : CefContextMenuHandler
{
}

public class DisplayHandler : CefDisplayHandler
{
}
