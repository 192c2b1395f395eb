using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Presentation.Process;

using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Resources;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// A unit's screen surfaced in its group: its own dashboard `<see cref="ProcessScreenHost"/>`
/// under the screen's page toolbar, or an empty-state note when the screen has no components.
///
/// The toolbar offers no copy or edit; expand and fullscreen glyphs and presses are supplied by
/// the embedding shell.
/// </summary>
public partial class UnitScreenPanel
{
    /// <summary>The unit's screen node; the unit, the screen and the process model are read from it.</summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    /// <summary>
    /// Assumes a screen node; Node.Screen is dereferenced with no null check.
    /// </summary>
    private DashboardDefinition Screen => Node.Screen!;

    /// <summary>Localizer for the empty-state text.</summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>Glyph for the toolbar's expand control, supplied by the embedding shell.</summary>
    [Parameter] public string? ExpandGlyph { get; set; }

    /// <summary>Glyph for the toolbar's fullscreen control, supplied with the expand glyph.</summary>
    [Parameter] public string? FullscreenGlyph { get; set; }

    /// <summary>Fires on expand — the embedding shell's expand/collapse press.</summary>
    [Parameter] public EventCallback OnToggleExpand { get; set; }

    /// <summary>Fires on fullscreen — the embedding shell's fullscreen toggle.</summary>
    [Parameter] public EventCallback OnToggleFullScreen { get; set; }

    /// <summary>
    /// The screen descriptor the host mounts — the selected unit's overrides resolved into the
    /// screen (<see cref="ProcessWorkspaceState.ScreenFor"/>), memoized per (unit, screen) so it
    /// is only rebuilt when the unit's id or the screen instance changes.
    /// </summary>
    private DashboardDefinition? _resolved;
    /// <summary>
    /// Key of the last resolution. It starts as the empty Guid with a null snapshot, so the first
    /// pass with a unit always resolves.
    /// </summary>
    private (Guid UnitId, DashboardDefinition Snapshot) _resolvedFrom;

    /// <summary>
    /// Resolution runs on every parameter set but is skipped unless the unit id or the screen
    /// instance changes. A screen edited in place keeps its reference and so keeps the old
    /// descriptor.
    /// </summary>
    protected override void OnParametersSet()
    {
        var unit = Node.Unit;
        // Without a unit, _resolved keeps its previous value, and stays null if no unit was ever
        // set.
        if (unit is null) return;
        if (_resolvedFrom.UnitId == unit.Id && ReferenceEquals(_resolvedFrom.Snapshot, Screen)) return;

        _resolvedFrom = (unit.Id, Screen);
        _resolved = ProcessWorkspaceState.ScreenFor(Node.Model, unit, Screen);
    }
}
