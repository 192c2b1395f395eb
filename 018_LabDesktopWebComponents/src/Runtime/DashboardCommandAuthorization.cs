using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Users;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>Where a command card is hosted; the surface changes what the authorization asks for.</summary>
public enum DashboardCommandSurface
{
    /// <summary>An ordinary screen opened from the catalog.</summary>
    Dashboard,
    /// <summary>A screen being laid out in the editor.</summary>
    CustomDashboard,
    /// <summary>A unit's materialized model screen.</summary>
    UnitView,
    /// <summary>A screen hosted inside the process workspace.</summary>
    Process,
}

/// <summary>
/// Judges a command card's write against the circuit's operator: a view-only device refuses
/// everything; a process command, comment or staged field needs the right to run processes; a
/// point write needs the right to operate screens. On an ordinary screen the operate right is
/// needed for every command, process ones included.
/// </summary>
internal static class DashboardCommandAuthorization
{
    public static CommandAuthorizationResult Evaluate(
        CommandComponentViewModel command,
        object? target,
        DashboardCommandSurface surface,
        WebCommandGate gate,
        IStringLocalizer text)
    {
        if (gate.DeviceRefusal is { } refusal) return CommandAuthorizationResult.Deny(refusal);

        var processTarget = target is ProcessCommandTarget or ProcessCommentTarget or ProcessStagedFieldTarget;
        var onScreen = surface is DashboardCommandSurface.Dashboard or DashboardCommandSurface.CustomDashboard;
        if ((!processTarget || onScreen) && !gate.Can(LocalPermission.DashboardOperate))
            return CommandAuthorizationResult.Deny(text["Command_NeedsOperate"]);
        if (processTarget && !gate.Can(LocalPermission.ProcessRun))
            return CommandAuthorizationResult.Deny(text["Command_NeedsProcessRun"]);
        return CommandAuthorizationResult.Permit;
    }

    /// <summary>Who a command is recorded against: the circuit's operator, else the station.</summary>
    public static RunActor ActorOf(WebCommandGate gate) =>
        RunActor.ForUser(gate.Operator?.Id, gate.Operator?.DisplayName);

    /// <summary>Binds a command card to the gate's judgment on this surface and to the gate's actor.</summary>
    public static void Bind(CommandComponentViewModel command, DashboardCommandSurface surface, WebCommandGate gate, IStringLocalizer text)
    {
        command.ConfigureAuthorization(target => Evaluate(command, target, surface, gate, text));
        command.ConfigureActor(() => ActorOf(gate));
    }
}
