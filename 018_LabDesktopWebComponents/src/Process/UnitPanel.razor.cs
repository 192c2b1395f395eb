using static Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Resources;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>A unit group's landing panel: header plus tiles for the unit's screens.</summary>
public partial class UnitPanel
{
    /// <summary>Per-session workspace state the unit's activity and pending setpoints are read from.</summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;

    /// <summary>Localizer for the unit panel's strings and the activity state words.</summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>The unit group whose landing is shown.</summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    /// <summary>Raised with a screen's node when its tile is selected.</summary>
    [Parameter] public EventCallback<ProcessNode> OpenNode { get; set; }

    /// <summary>
    /// Assumes the node is a unit group; Node.Unit is dereferenced with no null check, so every
    /// member below relies on it being set.
    /// </summary>
    private Domain.Features.Process.Definitions.Unit Unit => Node.Unit!;

    // The unit's own activity. Label, chip tone, and state dot share one mapping.
    private (string Label, string Pill, DotState Dot)? UnitActivity =>
        ActivityFor(Workspace.IsUnitBusy(Unit.Id), Workspace.UnitRunState(Unit.Id), L,
            PendingSetpoints.Count > 0);

    // Setpoints waiting across the unit's screens — read live, so the stamp falls away the
    // moment every screen has its config.
    private IReadOnlyList<string> PendingSetpoints =>
        Workspace.UnitPendingSetpoints(Unit.Id);

    /// <summary>
    /// The subtitle lists the screens still waiting for setpoints, and reverts to the plain note
    /// once the list is empty.
    /// </summary>
    private string HeaderSub =>
        PendingSetpoints is { Count: > 0 } names
            ? L["UnitStatus_WaitingSetpointNames", JoinNames(names)]
            : L["UnitPanel_Sub"];

    /// <summary>
    /// Joins with the current culture's list separator plus a space, e.g. "Feed, Purge" where the
    /// separator is a comma.
    /// </summary>
    private static string JoinNames(IReadOnlyList<string> names) =>
        string.Join(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ", names);

    /// <summary>
    /// Order of checks decides the chip: an idle unit shows nothing, then a wait for setpoints
    /// outranks any session state. A null state on a busy unit reads as preparing; any unlisted
    /// state falls to the finalizing label.
    /// </summary>
    internal static (string Label, string Pill, DotState Dot)? ActivityFor(
        bool unitBusy, DaqSessionState? state, IStringLocalizer text, bool awaitingSetpoints = false) =>
        !unitBusy ? null
        : awaitingSetpoints ? (text["UnitStatus_WaitingSetpoints"].Value, "as-pill-caution", DotState.Caution)
        : state switch
        {
            DaqSessionState.Running => (text["UnitStatus_Recording"].Value, "as-pill-success", DotState.Success),
            DaqSessionState.Held => (text["UnitStatus_Held"].Value, "as-pill-caution", DotState.Caution),
            DaqSessionState.Saving => (text["UnitStatus_Saving"].Value, string.Empty, DotState.Neutral),
            null => (text["UnitStatus_Preparing"].Value, string.Empty, DotState.Neutral),
            _ => (text["UnitStatus_Finalizing"].Value, string.Empty, DotState.Neutral),
        };
}
