using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared;

/// <summary>
/// Interop-safe focus. Focuses the element only when the reference belongs to a web
/// element context and carries an id; a refusal by the browser is logged and reported
/// as <c>false</c> instead of throwing, as is a call whose circuit is gone.
/// </summary>
public static class ElementFocus
{
    private const string Component = "Web focus";

    public static async ValueTask<bool> TryFocusAsync(
        this ElementReference element,
        bool preventScroll = false)
    {
        // Only a reference captured in a rendered web element has both a web context and an id. A
        // default or not-yet-rendered reference returns false without calling the browser.
        if (element.Context is not WebElementReferenceContext
            || string.IsNullOrEmpty(element.Id))
        {
            return false;
        }

        try
        {
            await element.FocusAsync(preventScroll);

            return true;
        }
        catch (JSException exception)
        {
            AppLog.For(LogSource.Web, Component).Warning(exception,
                "The browser refused focus for element '{ElementId}'; the keyboard stays where it was.",
                element.Id);

            // False means focus did not move. Callers should not assume the keyboard is on the
            // element.
            return false;
        }
        catch (Exception ex) when (InteropGuard.IsUnanswered(ex))
        {
            // The circuit is gone; the shell's reload path owns that, not this call.
            return false;
        }
    }
}
