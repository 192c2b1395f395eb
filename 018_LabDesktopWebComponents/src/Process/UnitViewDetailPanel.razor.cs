/*
 * Holds the state behind a detail panel for one unit node. It reads the node's unit and view, and
 * looks up the process's dashboard screens from the shared workspace. It also derives an optional
 * run pill from the workspace's busy flag, run state and pending setpoints through
 * UnitPanel.ActivityFor. The expand and fullscreen glyphs and callbacks come from the parent.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Dashboard;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class UnitViewDetailPanel
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;
    [Parameter] public string? ExpandGlyph { get; set; }
    [Parameter] public string? FullscreenGlyph { get; set; }
    [Parameter] public EventCallback OnToggleExpand { get; set; }
    [Parameter] public EventCallback OnToggleFullScreen { get; set; }

    /// <summary>
    /// Precondition: Node must carry a Unit. The ! only silences the compiler, so a unit-less node
    /// fails with a null reference when UnitActivity reads Unit.Id.
    /// </summary>
    private Unit Unit => Node.Unit!;
    /// <summary>
    /// This carries the same precondition for View.
    /// </summary>
    private ProcessView View => Node.View!;

    /// <summary>The process's card panels, resolved from the workspace's
    /// shared seam.</summary>
    private IReadOnlyList<DashboardDefinition> Screens => Workspace.ScreensOf(Node.Model);

    /// <summary>The run pill, surfaced only while a run owns this unit —
    /// the mapping `UnitPanel.ActivityFor` provides.</summary>
    private (string Label, string Class, Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot.DotState Tone)? UnitActivity =>
        UnitPanel.ActivityFor(
            Workspace.IsUnitBusy(Unit.Id),
            Workspace.UnitRunState(Unit.Id),
            L,
            Workspace.UnitPendingSetpoints(Unit.Id).Count > 0);
}
