using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class UnitsOverviewPanel : IDisposable
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IProcessService Procedures { get; set; } = null!;
    /// <summary>The run-state seam an idle card's staged procedure is read
    /// from.</summary>
    [Inject] private IProcessRunConsole RunConsole { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    [Parameter, EditorRequired] public ProcessNode Folder { get; set; } = null!;
    [Parameter] public EventCallback<ProcessNode> OpenNode { get; set; }

    protected override void OnInitialized()
    {
        // The stop-interlock status changes through an event, so the
        // overview's status word updates as soon as the interlock settles.
        Procedures.StopInterlockChanged += OnStopInterlockChanged;
    }

    /// <summary>
    /// Fires for every unit the service knows of; only units in this folder cause a re-render.
    /// </summary>
    private void OnStopInterlockChanged(object? sender, Guid unitId)
    {
        // The event can fire off the UI thread — re-render on the
        // renderer's sync context.
        InvokeAsync(() =>
        {
            // Folder is read at event time, so a folder swapped by the parent since subscription
            // is the one checked.
            if (Folder.Children.Any(child => child.Unit?.Id == unitId))
            {
                StateHasChanged();
            }
        });
    }

    public void Dispose()
    {
        // Unsubscribing releases the handler that keeps this component reachable from the
        // longer-lived service.
        Procedures.StopInterlockChanged -= OnStopInterlockChanged;
    }

    /// <summary>The unit's current state word and its tint. A unit whose
    /// stop interlock is enabled reads the stop state first, because its
    /// START reaches nothing until that clears.</summary>
    private (string Label, string Class) StatusOf(Domain.Features.Process.Definitions.Unit unit)
    {
        // The interlock status is only consulted when the folder's model enables the interlock;
        // otherwise these states never show.
        if (Folder.Model.StopInterlockEnabled)
        {
            // States not listed here fall through to the busy and idle checks below.
            switch (Procedures.GetStopInterlockStatus(unit.Id).State)
            {
                case StopInterlockState.Tripped:
                    return (L["UnitStatus_StopTripped"], "as-overview-status-critical");
                case StopInterlockState.AwaitingReset:
                    return (L["UnitStatus_AwaitingReset"], "as-overview-status-caution");
                case StopInterlockState.Unavailable:
                    return (L["UnitStatus_StopUnavailable"], "as-overview-status-caution");
            }
        }

        // Pending setpoints outrank the run phase, so a running unit waiting on setpoints reads as
        // waiting.
        if (Workspace.IsUnitBusy(unit.Id))
        {
            // A busy unit waiting on setpoints reads that first; otherwise
            // it reads its run phase — no phase yet is the instant before
            // the run starts.
            if (Workspace.UnitPendingSetpoints(unit.Id).Count > 0)
            {
                return (L["UnitStatus_WaitingSetpoints"], "as-overview-status-caution");
            }

            // Any phase other than the ones listed, such as one reached after saving, reads as
            // finalizing.
            return Workspace.UnitRunState(unit.Id) switch
            {
                DaqSessionState.Running => (L["UnitStatus_Recording"], "as-overview-status-running"),
                DaqSessionState.Held => (L["UnitStatus_Held"], "as-overview-status-caution"),
                DaqSessionState.Saving => (L["UnitStatus_Saving"], string.Empty),
                null => (L["UnitStatus_Preparing"], string.Empty),
                _ => (L["UnitStatus_Finalizing"], string.Empty),
            };
        }

        // A procedure name, when one is ready, is user-authored and stays
        // as written; the fallbacks follow the operator's locale.
        var staged = RunConsole.Staged(unit.Id);
        // Null and empty names both count as nothing staged.
        return string.IsNullOrEmpty(staged.ProcedureName)
            ? (L["UnitStatus_IdleNothingStaged"], string.Empty)
            : (L["UnitStatus_IdleStaged", staged.ProcedureName], string.Empty);
    }
}
