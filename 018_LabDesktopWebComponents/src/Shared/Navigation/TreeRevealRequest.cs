using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

/// <summary>
/// One request to scroll the tree to its selected row. The selection and the tree's rows
/// are on opposite sides of the render, so the request is kept until a draw can answer it.
/// </summary>
/// <remarks>
/// Caller-owned state: <c>CollectionMaster</c> holds it and chooses every moment it looks.
/// </remarks>
public sealed class TreeRevealRequest
{
    /// <summary>Whether a request is waiting to be answered.</summary>
    public bool Pending { get; private set; }

    /// <summary>Remembers that a request was made, until the tree that could answer it has drawn.</summary>
    public void Raise() => Pending = true;

    /// <summary>Forgets a request that will never be answered, e.g. after disposal.</summary>
    public void Clear() => Pending = false;

    /// <summary>
    /// Asks the tree to scroll to its selected row, consuming the request only when it did —
    /// and only when it was waiting, so a tree that drew without one still costs its renders
    /// nothing. Staying pending otherwise is the mechanism: the next render carries the
    /// answer.
    /// </summary>
    public async Task ServeAsync(IJSRuntime js)
    {
        ArgumentNullException.ThrowIfNull(js);

        // The short-circuit skips the script call when nothing is pending, so a render without a
        // request makes no round trip to the browser.
        if (Pending && await TreeReveal.SelectedAsync(js))
        {
            // A false answer leaves the request pending, so a later ServeAsync tries again.
            Pending = false;
        }
    }
}
