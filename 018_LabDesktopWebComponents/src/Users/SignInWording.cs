namespace Lab.Desktop.Web.Components.Users;

using Lab.Desktop.Domain.Features.LocalUsers;
using Microsoft.Extensions.Localization;
/// <summary>
/// How the sign-in screen words what the user just heard: the throttle and the PIN-recovery
/// outcomes share the one kiosk voice, so the screen speaks it once.
/// </summary>
internal static class SignInWording
{
    /// <summary>A wait in the plain words a guest uses — "Try again in about a minute".</summary>
    public static string Wait(TimeSpan retryAfter, IStringLocalizer text)
    {
        // Rounds up with a one-second floor: 0.2 s reads as 1 second, 59.1 s as 60 and so moves to
        // minutes.
        int seconds = (int)Math.Ceiling(Math.Max(retryAfter.TotalSeconds, 1));
        if (seconds < 60)
            return text["Wait_Seconds", seconds];

        // Minutes round up as well: 61 s gives 2 minutes, 60 s gives exactly 1.
        int minutes = (int)Math.Ceiling(seconds / 60.0);
        return minutes == 1 ? text["Wait_OneMinute"] : text["Wait_Minutes", minutes];
    }

    /// <summary>A wait for the audit line — English, exact seconds, nobody reads it.</summary>
    public static string WaitInJournal(TimeSpan retryAfter)
    {
        // Same rounding as Wait, so the journal and the screen always agree on the number shown.
        int seconds = (int)Math.Ceiling(Math.Max(retryAfter.TotalSeconds, 1));
        // Invariant culture keeps digits in the journal independent of the signed-in language.
        if (seconds < 60) return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{seconds} seconds");

        int minutes = (int)Math.Ceiling(seconds / 60.0);
        return minutes == 1 ? "1 minute" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{minutes} minutes");
    }

    /// <summary>The warning a refused selection or code attempt shows.</summary>
    public static string Refusal(LocalSignInOutcome outcome, bool hasPin, IStringLocalizer text)
        => outcome.IsLockedOut
            ? text["SignIn_LockedOut", Wait(outcome.RetryAfter, text)]
            : hasPin ? text["SignIn_WrongPin"] : text["SignIn_Failed"];

    /// <summary>The words an empty roster shows — the demo's lead-in, or the plain note.</summary>
    public static string EmptyRoster(bool publicDemo, IStringLocalizer text)
        => publicDemo ? text["Roster_PublicDemo"] : text["Roster_NoUsersYet"];

    /// <summary>The words a wrong recovery key shows.</summary>
    public static string WrongRecoveryKey(IStringLocalizer text) => text["Recovery_WrongKey"];

    /// <summary>The words a PIN that breaks the shape rule shows while a new one is being chosen.</summary>
    public static string NewPinShape(IStringLocalizer text) => text["Recovery_NewPinShape", 4, 6];

    /// <summary>The lead sentence of the first-time offer and of a recovery — after them the RECOVERY KEY label reads.</summary>
    public static string RecoveryKeyLead(bool reset, IStringLocalizer text)
        => reset ? text["Recovery_LeadReset"] : text["Recovery_LeadFirst"];
}
