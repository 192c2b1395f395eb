namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Brings the one item a page has marked for attention to the screen, once, when it arrives.</summary>
/// <remarks>
/// The editing grids mark the item a create made; this type spends that mark, so a grid repeats only the few lines that put it on screen.
/// </remarks>
public sealed class MarkReveal {
    /// <summary>The mark's own CSS class.</summary>
    public const string MarkedClass = "ui-marked";

    /// <summary>The mark's attributes, or null where there is no mark.</summary>
    public static IReadOnlyDictionary<string, object?>? Attributes(bool marked)
        => marked ? MarkedAttributes : null;

    /// <summary><see cref="MarkedClass"/>, or null where there is no mark.</summary>
    public static string? ClassOf(bool marked)
        => marked ? MarkedClass : null;

    private readonly InteropGuard _interop;

    public MarkReveal(string component, LogSource area = LogSource.Web) {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        _interop = new(area, component);
    }

    /// <summary>Named once: "aria-current=true" for accessibility, data attributes to style and reveal by.</summary>
    private static readonly IReadOnlyDictionary<string, object?> MarkedAttributes =
        new Dictionary<string, object?> {
            ["aria-current"] = "true",
            ["data-marked"] = "true",
            ["data-grid-reveal"] = "true"
        };

    /// <summary>
    /// _revealed keeps the last mark seen so a repeated Track of the same item does not reveal it
    /// again; _pending is the mark still owed.
    /// </summary>
    private object? _revealed, _pending;

    /// <summary>True while a mark is waiting on its way to the screen.</summary>
    public bool Owes { get => _pending is not null; }

    /// <summary>
    /// Records the page's mark; a new one becomes due on the next render, an old one is ignored.
    /// </summary>
    public void Track(object? marked) {
        // A null mark clears both, so the same item marked again later is revealed anew.
        if (marked is null) {
            _revealed = null;
            _pending = null;
        }
        else if (!Equals(marked, _revealed)) {
            _revealed = marked;
            _pending = marked;
        }
    }

    /// <summary>
    /// Brings the page's current mark into view — once, and only while the container is mounted.
    /// </summary>
    /// <returns>True when a mark was due and the request raised.</returns>
    /// <remarks>
    /// The mark spends BEFORE the call: a re-entrant render between the await's start and its return would otherwise bring the item
    /// into view a second time. An empty <c>Id</c> defers whole — no spend, no request, the mark stays owed for a later render.
    /// </remarks>
    public async Task<bool> SpendAsync(IJSRuntime js, ElementReference container) {
        ArgumentNullException.ThrowIfNull(js);
        // An empty Id means the container is not yet mounted; returning before the spend keeps the
        // mark owed.
        if (_pending is null || string.IsNullOrEmpty(container.Id)) return false;
        // Cleared before the await so a render during the call cannot reveal the item a second
        // time.
        _pending = null;
        await _interop.WiringAsync("fentatiaGrid.reveal", "the item a create made is not brought into view", async () =>
            await js.InvokeVoidAsync("fentatiaGrid.reveal", container, -1));
        return true;
    }
}
