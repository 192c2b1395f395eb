using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The Interlock read-out as it sits on the canvas: nothing while the interlock is armed,
/// otherwise a banner with the state, its cause and the source behind it — red for a fault,
/// orange for the rest — with a Rearm button while the state asks for one. Without a unit
/// bound, a single line says so.
/// </summary>
public partial class InterlockStatusView
{
    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;

    /// <summary>
    /// Only the tripped (alarming) state turns the banner red and loud; every other non-armed state shows as
    /// a caution.
    /// </summary>
    private Banner.BannerSeverity Severity =>
        Model.State == StopInterlockState.Tripped
            ? Banner.BannerSeverity.Critical
            : Banner.BannerSeverity.Caution;

    /// <summary>
    /// The button lights only for a user who holds <see cref="LocalPermission.ProcessRun"/>.
    /// <see cref="RearmAsync"/> asks again before acting.
    /// </summary>
    private bool RolePermitsRearm => Gate.Can(LocalPermission.ProcessRun);

    /// <summary>
    /// Operating rights, the model's rearm readiness and an idle model must all hold, so a second
    /// click while a rearm runs is refused.
    /// </summary>
    private bool CanRearm =>
        InterlockStatusComponentViewModel.CanRequestRearm(Model.CanOperate, Model.CanRearm, Model.IsBusy);

    /// <summary>The authenticated user rides on the transition as who acted; nobody typed it.</summary>
    private async Task RearmAsync()
    {
        // The button's own gating can be outrun by a stale render or a direct event, so both
        // checks are repeated here before anything is sent.
        if (!RolePermitsRearm || !CanRearm)
        {
            return;
        }

        // With no operator signed in both parts are null; the actor is still built and handed on
        // rather than refused here.
        var actor = RunActor.ForUser(Gate.Operator?.Id, Gate.Operator?.DisplayName).Display;
        await Model.RearmAsync(actor);
    }
}
