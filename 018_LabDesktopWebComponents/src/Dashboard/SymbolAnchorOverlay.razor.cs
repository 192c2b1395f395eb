/*
 * Code-behind for a Blazor overlay that draws a symbol's terminals as anchor dots over the symbol
 * surface. Each time parameters are set, the ViewBox string is parsed into _viewBox, which
 * SurfaceStyle merges with Style. Per-terminal helpers find the matching presentation by anchor
 * id, normalize its visual state, and build the CSS classes, accent style and localized accessible
 * label. Click and key handlers pass the anchor id to TerminalInvoked unless the terminal is
 * disabled, and Escape raises TerminalDismissed.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lab.Desktop.Web.Components.Dashboard;

public partial class SymbolAnchorOverlay : ComponentBase
{
    /// <summary>
    /// SVG path command letters used when building the warning stem path.
    /// </summary>
    private const string MoveTo = "M";
    private const string LineTo = "L";

    /// <summary>
    /// Null when the ViewBox parameter fails to parse, so the surface style is built without a view
    /// box.
    /// </summary>
    private SymbolSurfaceLayout.ViewBox? _viewBox;

    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = default!;

    [Parameter, EditorRequired]
    public IReadOnlyList<SymbolTerminalDefinition> Terminals { get; set; } = Array.Empty<SymbolTerminalDefinition>();

    [Parameter]
    public IReadOnlyList<SymbolAnchorPresentation> Presentations { get; set; } = Array.Empty<SymbolAnchorPresentation>();

    [Parameter]
    public string ComponentId { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> TerminalInvoked { get; set; }

    [Parameter]
    public EventCallback TerminalDismissed { get; set; }

    [Parameter]
    public bool ShowHandles { get; set; }

    [Parameter]
    public string ViewBox { get; set; } = string.Empty;

    [Parameter]
    public string? Style { get; set; }

    [Parameter]
    public string FitMode { get; set; } = "contain";

    [Parameter]
    public int RotationDegrees { get; set; }

    [Parameter]
    public bool FlipHorizontal { get; set; }

    [Parameter]
    public bool FlipVertical { get; set; }

    /// <summary>
    /// Only quarter turns get the class. 0, 180 and any other value add nothing.
    /// </summary>
    private string RotationClass => RotationDegrees is 90 or 270 ? "symbol-rotation-quarter" : string.Empty;

    private string SurfaceStyle => SymbolSurfaceLayout.CombineStyle(Style, _viewBox);

    /// <summary>
    /// With handles hidden, the dots keep their base class plus is-measurement-only rather than
    /// being left out.
    /// </summary>
    private string TerminalDotClass => ShowHandles
        ? "symbol-anchor-dot"
        : "symbol-anchor-dot is-measurement-only";

    /// <summary>
    /// Matching is ordinal and case-sensitive. With duplicate ids the first entry wins, and with no
    /// match the terminal has no presentation.
    /// </summary>
    private SymbolAnchorPresentation? PresentationFor(string anchorId) => Presentations
        .FirstOrDefault(candidate => string.Equals(candidate.AnchorId, anchorId, StringComparison.Ordinal));

    protected override void OnParametersSet()
    {
        // A failed parse clears any earlier view box instead of keeping the previous value.
        _viewBox = SymbolSurfaceLayout.TryParseViewBox(ViewBox, out var parsedViewBox)
            ? parsedViewBox
            : null;
    }

    /// <summary>
    /// An anchor with no state flags is shown as free, so it still gets the is-free class and the
    /// free label.
    /// </summary>
    private static SymbolAnchorVisualState NormalizeState(SymbolAnchorVisualState state)
        => state == SymbolAnchorVisualState.None ? SymbolAnchorVisualState.Free : state;

    /// <summary>
    /// The accent reaches the stylesheet as a CSS custom property. A blank color gives no inline
    /// style.
    /// </summary>
    private static string? AnchorStyle(SymbolAnchorPresentation? presentation)
        => string.IsNullOrWhiteSpace(presentation?.AccentColor)
            ? null
            : $"--symbol-anchor-accent:{presentation.AccentColor}";

    private static bool IsActive(SymbolAnchorVisualState state)
        => state.HasFlag(SymbolAnchorVisualState.Active);

    /// <summary>
    /// Each flag set in the state adds its own class in this fixed order. For example, Active plus
    /// Compatible, interactive, gives "symbol-anchor is-active is-compatible symbol-anchor-action".
    /// </summary>
    private static string AnchorClass(SymbolAnchorVisualState state, bool interactive, bool disabled)
    {
        var classes = new List<string> { "symbol-anchor" };
        AddStateClass(classes, state, SymbolAnchorVisualState.Free, "is-free");
        AddStateClass(classes, state, SymbolAnchorVisualState.Active, "is-active");
        AddStateClass(classes, state, SymbolAnchorVisualState.Compatible, "is-compatible");
        AddStateClass(classes, state, SymbolAnchorVisualState.Occupied, "is-occupied");
        AddStateClass(classes, state, SymbolAnchorVisualState.Forced, "is-forced");
        AddStateClass(classes, state, SymbolAnchorVisualState.Incompatible, "is-incompatible");
        if (interactive)
            classes.Add("symbol-anchor-action");
        if (disabled)
            classes.Add("is-disabled");
        return string.Join(' ', classes);
    }

    private static void AddStateClass(
        ICollection<string> classes,
        SymbolAnchorVisualState state,
        SymbolAnchorVisualState value,
        string cssClass)
    {
        if (state.HasFlag(value))
            classes.Add(cssClass);
    }

    private static string AccessibleLabel(
        SymbolTerminalDefinition terminal,
        SymbolAnchorPresentation? presentation,
        SymbolAnchorVisualState state,
        IStringLocalizer text)
    {
        // Lists the localized name of every set flag except None, in the ascending value order
        // returned by Enum.GetValues.
        var states = Enum.GetValues<SymbolAnchorVisualState>()
            .Where(value => value != SymbolAnchorVisualState.None && state.HasFlag(value))
            .Select(value => StateName(value, text));
        // The leading space lets the description be appended straight after the state list. A
        // blank description adds nothing.
        var description = string.IsNullOrWhiteSpace(presentation?.Description)
            ? string.Empty
            : " " + presentation.Description.Trim();
        // When no type name is given, a localized phrase built from the type configuration takes
        // its place.
        var type = terminal.Type ?? text["Anchor_TypeConfiguration", terminal.TypeConfiguration].Value;
        // Format arguments in order: anchor id, lower-case role, type, lower-case direction,
        // comma-joined states, description.
        return text["Anchor_Label",
            terminal.AnchorId,
            terminal.Role.ToString().ToLowerInvariant(),
            type,
            terminal.Direction.ToString().ToLowerInvariant(),
            string.Join(", ", states),
            description].Value;
    }

    /// <summary>
    /// Any value not named here falls through to the incompatible text.
    /// </summary>
    private static string StateName(SymbolAnchorVisualState state, IStringLocalizer text) => state switch
    {
        SymbolAnchorVisualState.Free => text["Anchor_StateFree"].Value,
        SymbolAnchorVisualState.Active => text["Anchor_StateActive"].Value,
        SymbolAnchorVisualState.Compatible => text["Anchor_StateCompatible"].Value,
        SymbolAnchorVisualState.Occupied => text["Anchor_StateOccupied"].Value,
        SymbolAnchorVisualState.Forced => text["Anchor_StateForced"].Value,
        _ => text["Anchor_StateIncompatible"].Value
    };

    /// <summary>
    /// Vertical stroke from 0.64 radius above the centre to 0.15 radius below it. For x=10, y=20,
    /// radius=10 it runs from (10, 13.6) to (10, 21.5).
    /// </summary>
    private static string WarningStemPath(double x, double y, double radius)
        => $"{MoveTo} {SymbolSurfaceLayout.Format(x)} {SymbolSurfaceLayout.Format(y - radius * 0.64)} " +
           $"{LineTo} {SymbolSurfaceLayout.Format(x)} {SymbolSurfaceLayout.Format(y + radius * 0.15)}";

    private async Task InvokeTerminalAsync(string anchorId, bool disabled)
    {
        // Does nothing when the terminal is disabled or no handler is bound.
        if (!disabled && TerminalInvoked.HasDelegate)
            await TerminalInvoked.InvokeAsync(anchorId);
    }

    private async Task OnTerminalKeyDownAsync(KeyboardEventArgs e, string anchorId, bool disabled)
    {
        // "Esc" covers an older key name. Dismissal fires even for disabled terminals.
        if (e.Key is "Escape" or "Esc")
        {
            if (TerminalDismissed.HasDelegate)
                await TerminalDismissed.InvokeAsync();
        }
        else if (e.Key is "Enter" or " " or "Spacebar")
        {
            // Enter and Space (including the older "Spacebar" name) act like a click and go
            // through the same disabled check.
            await InvokeTerminalAsync(anchorId, disabled);
        }
    }
}
