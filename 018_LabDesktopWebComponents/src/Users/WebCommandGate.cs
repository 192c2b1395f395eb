namespace Lab.Desktop.Web.Components.Users;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.LocalUsers;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;

/// <summary>
/// What the web screens hold on to while someone may use them. The shell's own webview
/// relays the account the desktop is signed into; any other circuit is a browser that
/// signs in for itself, acts as the fixed account of the device it paired as, or stays
/// anonymous. Every screen reads its permissions through this, and
/// <see cref="Changed"/> is how a screen learns that the operator or the roster moved
/// underneath it.
/// </summary>
public sealed class WebCommandGate : IDisposable
{
    /// <summary>
    /// Names the journal component for successful sign-ins and time-outs; refusals pass the same
    /// text literally in Journal.
    /// </summary>
    private const string JournalComponent = "Station access";

    private readonly ILocalUserSession _station;
    private readonly ILocalUserService _users;
    private readonly CircuitOrigin _origin;
    private readonly WebHostOptions _host;
    private readonly LocalSignInThrottle _attempts;
    private readonly IStringLocalizer<UsersStrings> _text;
    private readonly StationDeviceContext? _device;
    private readonly EventHandler _forward;
    /// <summary>
    /// Only set by a successful sign-in on a browser circuit; holds an id rather than the account,
    /// so a removed account stops counting as signed in.
    /// </summary>
    private Guid? _operatorId;

    public WebCommandGate(
        ILocalUserSession station,
        ILocalUserService users,
        CircuitOrigin origin,
        WebHostOptions host,
        LocalSignInThrottle attempts,
        IStringLocalizer<UsersStrings> text,
        StationDeviceContext? device = null)
    {
        _station = station;
        _users = users;
        _origin = origin;
        _host = host;
        _attempts = attempts;
        _text = text;
        IsLocal = origin.IsHost;
        // The shell webview ignores any paired device, so a device's fixed account or view-only
        // flag never applies there.
        _device = IsLocal ? null : device;
        // One delegate for all three sources so Dispose can unsubscribe exactly what the
        // constructor added; it re-raises with this gate as sender.
        _forward = (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _station.Changed += _forward;
        _users.Changed += _forward;
        if (_device is not null)
            _device.Changed += _forward;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Detaches from the longer-lived session, service and device, which would otherwise keep this
    /// circuit's gate reachable and keep calling it.
    /// </summary>
    public void Dispose()
    {
        _station.Changed -= _forward;
        _users.Changed -= _forward;
        if (_device is not null)
            _device.Changed -= _forward;
    }

    /// <summary>Whether this circuit is the desktop app's own webview.</summary>
    public bool IsLocal { get; }

    /// <summary>Whether the store holds any accounts.</summary>
    public bool StationHasLocalUsers => _users.Users.Count > 0;

    /// <summary>
    /// Whether the current circuit may see data at all: the shell webview and browsers on this
    /// machine always may, any other browser only when its role grants viewing.
    /// </summary>
    public bool ViewAuthenticated => IsLocal || _origin.IsLoopback || Can(LocalPermission.DashboardView);

    /// <summary>Permissions this circuit carries right now.</summary>
    public LocalPermission EffectivePermissions
    {
        // A missing role resolves through PermissionsOf(null); an operator whose role was deleted
        // gets whatever that yields, not Anonymous.
        get
        {
            // The local webview relays the station's identity, the same way Operator does.
            if (IsLocal)
                return _station.EffectivePermissions;

            // Anyone else works under the role of its operator, or the Anonymous role while
            // there is none.
            return RolePermissions(Operator?.RoleId ?? FactoryRoles.AnonymousRoleId);
        }
    }

    /// <summary>
    /// All requested flags must be present: asking for two flags when only one is held returns
    /// false.
    /// </summary>
    public bool Can(LocalPermission permission) => (EffectivePermissions & permission) == permission;

    /// <summary>
    /// Whether this circuit's role may see <paramref name="dashboard"/>. A materialized
    /// dashboard needs administration; whoever manages dashboards sees every other one.
    /// Otherwise the dashboard's own list of roles (see
    /// <see cref="DashboardDefinition.VisibleRoleIds"/>) decides, counting only roles that
    /// still exist; a list that names no existing role leaves the dashboard open to all.
    /// </summary>
    public bool CanSee(DashboardDefinition dashboard)
    {
        // Materialized dashboards are checked first, so even a dashboard manager without
        // administration cannot see one.
        if (dashboard.IsMaterialized)
            return Can(LocalPermission.SettingsChange);

        if (Can(LocalPermission.DashboardEdit))
            return true;

        var allowed = dashboard.VisibleRoleIds;
        var current = Operator?.RoleId ?? FactoryRoles.AnonymousRoleId;
        var any = false;
        // Roles that no longer exist are skipped before comparing, so a deleted role neither
        // grants nor restricts. Example: list {A, deleted B} with current B returns false because
        // A still exists; list {deleted B} alone returns true.
        foreach (var id in allowed)
        {
            if (_users.FindRole(id) is null)
                continue;
            if (id == current)
                return true;
            any = true;
        }
        return !any;
    }

    private LocalPermission RolePermissions(Guid roleId) => LocalPermissionRules.PermissionsOf(_users.FindRole(roleId));

    // ------------------------------------------------------ operator sign-in

    /// <summary>
    /// Whether this circuit is a browser that signs in for itself. The local webview never
    /// does: it always relays the desktop's own signed-in account.
    /// </summary>
    public bool RequiresOperatorSignIn => !IsLocal;

    /// <summary>
    /// The account this circuit acts as. On the local webview that is the desktop's own signed-in
    /// account; elsewhere the browser's own sign-in when it has one, otherwise the fixed account
    /// of the device it paired as, if any.
    /// </summary>
    public LocalUser? Operator => IsLocal
        ? _station.CurrentUser
        : SignedInOperator ?? _device?.FixedUser;

    /// <summary>
    /// The account this circuit signed into, or none yet — also none again after
    /// <see cref="SignOutOperator"/> or <see cref="ReturnToDeviceIdentity"/>. On the local
    /// webview it is the desktop's own signed-in account.
    /// </summary>
    public LocalUser? SignedInOperator
    {
        get
        {
            if (IsLocal) return _station.CurrentUser;
            // Once the account behind the id is removed, this becomes null and Operator falls back
            // to the device's fixed account.
            if (_operatorId is not { } id) return null;
            return _users.Users.FirstOrDefault(u => u.Id == id);
        }
    }

    /// <summary>
    /// Why this circuit may not change anything, when it runs on a device paired to view only.
    /// Null means no such limitation applies.
    /// </summary>
    public string? DeviceRefusal => _device?.ViewOnly is true ? CircuitMutationBoundary.ViewOnlyReason(_text) : null;

    /// <summary>
    /// Drops this circuit's own sign-in after it was left alone, so it goes back to the identity
    /// of its device, and notes which account was signed out. Does nothing on the local webview
    /// or when nobody is signed in.
    /// </summary>
    public void ReturnToDeviceIdentity()
    {
        // The name is read before clearing the id, since SignedInOperator returns null afterwards.
        if (IsLocal || _operatorId is null) return;
        var name = SignedInOperator?.DisplayName;
        _operatorId = null;
        if (name is not null)
            AppLog.For(LogSource.Info, JournalComponent)
                .Information("{Account} signed out of {Origin:l} after it was left alone", name, Where());
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether this circuit's permissions let it operate the station.</summary>
    public bool CanOperate => Can(LocalPermission.DashboardOperate);

    /// <summary>
    /// The accounts a browser may pick from to sign in. Empty on a visitor showcase, so no
    /// account is named there; otherwise the full local directory.
    /// </summary>
    public IReadOnlyList<LocalUser> Candidates
        => _host.IsVisitorShowcase ? Array.Empty<LocalUser>() : _users.Users;

    /// <summary>What to say when the directory offers nobody to pick.</summary>
    public string? CandidatesNote => Candidates.Count == 0 ? SignInWording.EmptyRoster(_host.IsVisitorShowcase, _text) : null;

    /// <summary>
    /// Signs this circuit's browser in as one local account, for this circuit alone. An account
    /// with a PIN, or an unknown one, goes through <see cref="LocalSignInThrottle"/>, keyed to the
    /// claimed account and to the client's address, whose wait grows with repeated failures.
    /// </summary>
    public async Task<LocalSignInOutcome> SignInOperatorAsync(Guid userId, string? pin, CancellationToken cancellationToken = default)
    {
        // Two keys, one per claimed account and one per client address, so repeated guesses are
        // slowed whether they rotate accounts or addresses. Without an address all such clients
        // share "client:unknown".
        var keys = AttemptKeys(userId);
        var user = _users.Users.FirstOrDefault(u => u.Id == userId);
        // An unknown id is throttled exactly like a wrong PIN, so the response does not reveal
        // whether the account exists. Accounts without a PIN skip the throttle and sign in
        // directly.
        if (user is null || user.HasPin)
        {
            // The lockout is checked before the PIN is verified, so a correct PIN is still refused
            // while a wait remains.
            var denied = _attempts.Wait(keys);
            if (denied > TimeSpan.Zero)
            {
                Journal(user, "too many wrong PINs, locked for another " + SignInWording.WaitInJournal(denied));
                return LocalSignInOutcome.Locked(denied);
            }

            // A null PIN is verified as empty rather than rejected outright, so it counts as one
            // failure like any wrong PIN.
            if (user is null || !SecretHasher.Verify(pin ?? string.Empty, user.PinHash, user.PinSalt))
            {
                var wait = _attempts.RecordFailure(keys);
                Journal(user, wait > TimeSpan.Zero
                    ? "the PIN is not correct, and the account is now locked for " + SignInWording.WaitInJournal(wait)
                    : "the PIN is not correct");
                // A failure that triggers a lockout reports Locked with the new wait; earlier
                // failures report only Refused.
                return wait > TimeSpan.Zero ? LocalSignInOutcome.Locked(wait) : LocalSignInOutcome.Refused;
            }

            // Success clears the failure record under both keys, so the next mistake starts from
            // no wait.
            _attempts.RecordSuccess(keys);
        }

        // For an account without a PIN the throttle is never consulted, and any lockout on its
        // keys is left as it was.
        _operatorId = user.Id;
        // The id is set before this await, so a cancelled or failed MarkLastAccessAsync still
        // leaves the circuit signed in, with no journal entry or Changed raised.
        await _users.MarkLastAccessAsync(user.Id, cancellationToken);
        AppLog.For(LogSource.Info, JournalComponent).Information("{Account} signed in from {Origin:l}", user.DisplayName, Where());
        Changed?.Invoke(this, EventArgs.Empty);
        return LocalSignInOutcome.Accepted;
    }

    /// <summary>Signs this circuit out — scoped to this circuit alone (see <see cref="SignInOperatorAsync"/>).</summary>
    public void SignOutOperator()
    {
        _operatorId = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlyList<string> AttemptKeys(Guid userId)
        => [$"user:{userId:N}", "client:" + (_origin.Address ?? "unknown")];

    private void Journal(LocalUser? user, string reason)
        => AppLog.For(LogSource.Info, "Station access")
            .Warning("Sign-in refused for {Account} from {Origin:l}: {Reason:l}",
                user?.DisplayName ?? "an unknown account", Where(), reason);

    private string Where() => IsLocal
        ? "the shell webview"
        : string.IsNullOrEmpty(_origin.Address) ? "a browser" : "a browser at " + _origin.Address;
}
