using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// Asks the browser to bring the tree's selected row into view, and answers whether it did.
/// </summary>
public static class TreeReveal
{
    /// <summary>The script function that scrolls to the selected row.</summary>
    public const string Call = "fentatiaMasterDetail.revealSelectedTreeRow";

    public static ValueTask<bool> SelectedAsync(IJSRuntime js)
    {
        ArgumentNullException.ThrowIfNull(js);
        // The returned bool reports whether the row was found and scrolled to.
        return js.InvokeAsync<bool>(Call);
    }
}
