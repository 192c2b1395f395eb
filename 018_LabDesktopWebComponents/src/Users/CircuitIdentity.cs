using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     The chip's identity, per circuit. A local circuit signs the operator in and out through the
///     station's local user session; any other circuit signs its own operator in and out through the
///     gate. Everything here reads the gate's operator, so the chip matches what the gate assumes.
/// </summary>
public sealed class CircuitIdentity(
    WebCommandGate gate,
    ILocalUserSession station,
    ILocalUserService users,
    IStringLocalizer<UsersStrings> text,
    IActionFeed? feed = null)
{
    /// <summary>
    /// Subscriptions go straight to the gate's event, so the chip hears exactly the changes the
    /// gate raises and holds no handler of its own.
    /// </summary>
    public event EventHandler? Changed
    {
        add => gate.Changed += value;
        remove => gate.Changed -= value;
    }

    /// <summary>The operator the CIRCUIT is signed in as — the same variable the gate reads, so the
    ///     chip matches what <c>RequirePermission</c> assumes. May be null.</summary>
    public LocalUser? Operator => gate.Operator;

    /// <summary>True when a signed-in operator is present.</summary>
    public bool IsSignedIn => Operator is not null;

    /// <summary>The name of a SIGNED-IN operator only — never the standing affordance.</summary>
    public string? SignedInName => gate.Operator?.DisplayName;

    /// <summary>The name of the operator the gate reports as signed in over the circuit's bearer.</summary>
    public string? SignedInOverName => gate.SignedInOperator?.DisplayName;

    /// <summary>The permissions the gate grants this circuit right now.</summary>
    public LocalPermission EffectivePermissions => gate.EffectivePermissions;

    /// <summary>The signed-in operator's role, or anonymous when nobody is signed in.</summary>
    public LocalRole Role => users.FindRole(Operator?.RoleId ?? FactoryRoles.AnonymousRoleId);

    /// <summary>
    ///     The sign-in candidates the gate offers. Re-derived on every read, so a user deleted on another
    ///     circuit drops out here exactly when the picker loses them.
    /// </summary>
    public IReadOnlyList<ChipUser> Candidates
    {
        get
        {
            return [.. gate.Candidates.Select(u => new ChipUser(u.Id, u.DisplayName, u.HasPin, u.IsMaster))];
        }
    }

    /// <summary>Why the candidate list is what it is — or null when there is nothing to explain.</summary>
    public string? CandidatesNote => gate.CandidatesNote;

    /// <summary>
    ///     Sign the circuit in, or refuse — naming a locked-out account AS locked.
    ///     Returns the refusal copy to show, or null when the sign-in took.
    /// </summary>
    public async Task<string?> SignInAsync(ChipUser user, string pin)
    {
        // Captured before the attempt so a refusal can report who was signed in before it, not
        // after.
        string? previous = SignedInName;
        // A local circuit goes through the station session, which answers only yes or no, so it
        // never yields a lockout outcome; a remote circuit gets the gate's full outcome.
        var outcome = gate.IsLocal
            ? await station.SignInAsync(user.Id, pin) ? LocalSignInOutcome.Accepted : LocalSignInOutcome.Refused
            : await gate.SignInOperatorAsync(user.Id, pin);
        if (outcome.Succeeded)
        {
            feed?.Report(text["Feed_SignedInAs", user.Name]);
            return null;
        }

        // Reported as an error so the refusal stays visible in the feed longer than
        // routine reports.
        feed?.Report(RefusedSignInText(previous, outcome), isError: true);
        return SignInWording.Refusal(outcome, user.HasPin, text);
    }

    public async Task SignOutAsync()
    {
        // Read before signing out, since afterwards the gate no longer reports anyone.
        string? who = SignedInOverName;
        if (gate.IsLocal)
        {
            await station.SignOutAsync();
        }
        else
        {
            gate.SignOutOperator();
        }

        feed?.Report(who is null ? text["Feed_SignedOut"] : text["Feed_UserSignedOut", who]);
    }

    private string RefusedSignInText(string? signedIn, LocalSignInOutcome outcome)
    {
        string lead = outcome.IsLockedOut
            ? text["Feed_SignInBlocked", SignInWording.Wait(outcome.RetryAfter, text)]
            : text["Feed_SignInRefused"];
        // Example: a lockout while someone remains signed in reads as the blocked lead with its
        // wait, then the "still signed in as" phrase with that name.
        return $"{lead} {(signedIn is null ? text["Feed_NobodySignedIn"] : text["Feed_StillSignedInAs", signedIn])}";
    }
}
