using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// What the stopped band and its paused screen say, and where (#384, #435):
/// restart from the host shell, reopen from a connected station. A stop
/// that did not stand down carries its reason in <see cref="StopFailure"/>
/// (#467), worded as a problem the viewer can act on.
/// </summary>
internal readonly record struct RuntimeStoppedState(
    bool IsStopped,
    bool IsHostShell,
    LicenseState License,
    RuntimeStopFailure? StopFailure = null)
{
    /// <summary>
    /// A stop that did not finish never offers a restart, even from the host shell.
    /// </summary>
    public bool CanRestart => IsStopped && IsHostShell && StopFailure is null;

    public string BandTitle(IStringLocalizer text)
        => StopFailure is null ? text["Runtime_BandStopped"] : text["Runtime_BandNotStopped"];

    /// <summary>
    /// Whether <paramref name="path"/> is reachable while the runtime is
    /// stopped. The one page allowed is the license page (#462).
    /// </summary>
    public bool AllowsRoute(string? path)
        => !IsStopped || IsLicenseRoute(path);

    /// <summary>Whether <paramref name="path"/> is the license route.</summary>
    internal static bool IsLicenseRoute(string? path)
        => string.Equals(path, LicenseRoute, StringComparison.OrdinalIgnoreCase);

    /// <summary>The title-bar band detail.</summary>
    public string BandDetail(IStringLocalizer text)
        => StopFailure is { } failure
            ? RuntimeStopFailureText.Detail(failure, text)
            : text["Runtime_BandDetail"];

    /// <summary>
    /// Where to reopen or restart. Null when the runtime can be restarted
    /// right here, the restart control then being the instruction.
    /// </summary>
    public string? BandInstruction(IStringLocalizer text)
        => StopFailure != null
            ? text[IsHostShell ? ReopenInstructionKey : ReopenAtStationInstructionKey].Value
            : CanRestart
                ? null
                : text[StationInstructionKey].Value;

    /// <summary>
    /// The screen shown in place of the page while stopped (#435, #467).
    /// </summary>
    public string PausedTitle(IStringLocalizer text) => text["Runtime_PausedTitle"];
    public string PausedBody(IStringLocalizer text) => text["Runtime_PausedBody"];

    /// <summary>
    /// The failure detail and the reopen instruction are joined with one space into a single note.
    /// </summary>
    public string PausedNote(IStringLocalizer text) => StopFailure is { } failure
        ? $"{RuntimeStopFailureText.Detail(failure, text)} {text[IsHostShell ? ReopenInstructionKey : ReopenAtStationInstructionKey]}"
        : CanRestart
            ? text["Runtime_PausedNoteHere"]
            : text["Runtime_PausedNoteElsewhere"];

    /// <summary>
    /// The status line: what to do next (#384), or a short statement that
    /// the stop did not finish (#467).
    /// </summary>
    public string StatusText(IStringLocalizer text)
    {
        // A failed stop takes precedence over any license prompt.
        if (StopFailure is not null)
        {
            return text["Runtime_StatusDidNotStop"].Value!;
        }

        // License prompts come before the restart or station instruction, so a missing account or
        // license is asked for first.
        return License switch
        {
            LicenseState.Anonymous => text["Runtime_StatusSignIn"].Value!,
            LicenseState.SignedInUnlicensed => text["Runtime_StatusAddLicense"].Value!,
            _ => CanRestart
                ? text["Runtime_StatusRestart"].Value!
                : text[StationInstructionKey].Value!,
        };
    }

    /// <summary>
    /// The license route when the status line asks for a sign-in or a
    /// license; null otherwise and the status line stays plain.
    /// </summary>
    public string? StatusRoute
        => StopFailure is null
            && License is LicenseState.Anonymous or LicenseState.SignedInUnlicensed
                ? LicenseRoute
                : null;

    /// <summary>The route of the license page.</summary>
    internal const string LicenseRoute = "/account";

    /// <summary>
    /// The instruction for viewers without a restart control.
    /// </summary>
    private const string StationInstructionKey = "Runtime_StationInstruction";

    private const string ReopenInstructionKey = "Runtime_ReopenInstruction";
    private const string ReopenAtStationInstructionKey = "Runtime_ReopenAtStationInstruction";
}
