using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// The right pane — the one who.
///
/// One place owns each fact it shows: the NAME is the title the strip cannot fit
/// (commits on focus-out, like every other field on this screen); the ROLE is one
/// you hold today or one that is gone; the SIGN-IN WAY says which of two honest
/// things the person meets — asked for a PIN, or let straight in. A master holds
/// the machine, so its role is fixed.
///
/// And the PIN FIELDS reset themselves when a different person arrives — there is
/// no save button and no cancel, so a pin typed for one person and then quietly
/// kept while you were shown another would be applied to the wrong one.
/// </summary>
/// <remarks>
/// <see cref="_openUserId"/> remembers who had their fields cleared, so choosing
/// someone else is a fresh start and a new set of parameters for the same person
/// is not.
/// </remarks>
public partial class UserDetailPanel : ComponentBase
{
    private static readonly string PersonGlyph = char.ConvertFromUtf32(0xED85);

    [Parameter, EditorRequired] public LocalUser User { get; set; } = null!;

    [Parameter, EditorRequired] public LocalUserRow Row { get; set; } = null!;

    /// <summary>The areas this person can reach — the strip under the role.</summary>
    [Parameter] public IReadOnlyList<AreaReach> Reach { get; set; } = [];

    /// <summary>The roles to choose from.</summary>
    [Parameter] public IReadOnlyList<LocalRoleRow> RoleOptions { get; set; } = [];

    /// <summary>
    /// Whether the panel can only be seen, not changed.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>What the surface says when it is locked.</summary>
    [Parameter] public string? ReadOnlyReason { get; set; }

    /// <summary>
    /// Shows a dialog whose only action is OK.
    /// </summary>
    [Parameter] public Func<string, string, Task> ShowMessage { get; set; } = (_, _) => Task.CompletedTask;

    /// <summary>Asks a yes/no question and reports the answer.</summary>
    [Parameter] public Func<string, string, Task<bool>> Confirm { get; set; } = (_, _) => Task.FromResult(false);

    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private ILocalUserService LocalUsers { get; set; } = null!;

    private Guid _openUserId;
    private string _pin = string.Empty;
    private string? _pinRefusal;
    private bool _recoveryMode;
    private string _recoveryKey = string.Empty;
    private string _newPin = string.Empty;
    private string? _recoveryRefusal;

    protected override void OnParametersSet()
    {
        // A fresh parameter set for the person already open returns here, so a PIN being typed
        // survives re-renders; only a change of person clears the fields.
        if (User.Id == _openUserId) return;

        _openUserId = User.Id;
        ClearCredentialFields();
        // Recovery mode is per person: leaving it on would show another account the administrator
        // reset form.
        _recoveryMode = false;
    }

    private string SignInState => User.HasPin
        ? L["User_AsksForPin"]
        : L["User_SignsInOnTap"];

    private string PinHint => User.IsMaster ? L["User_MasterPinHint"] : L["User_PinHint"];

    /// <summary>
    /// COMMIT ON BLUR: a real save that can be refused, and a refusal says who
    /// refused it. The outcome lands in the feed. A harmless re-presentation
    /// (focus leaving an untouched field, or the rebinding a save causes) returns
    /// before any of that: nothing changed, nothing to report.
    /// </summary>
    private async Task CommitNameAsync(string value)
    {
        // Trimming before comparing makes focus leaving an untouched field, or a value differing
        // only by surrounding spaces, a no-op rather than a save and a feed entry.
        if (ReadOnly || string.Equals(value.Trim(), User.DisplayName, StringComparison.Ordinal)) return;

        try
        {
            // The untrimmed value is passed on and the feed reports the saved name, so the service
            // decides the stored form.
            var saved = await LocalUsers.SaveUserAsync(User.Id, value, User.RoleId);
            Feed.Report(L["Feed_UserRenamed", saved.DisplayName]);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_UserRenameFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], true);
        }
    }

    private async Task CommitRoleAsync(Guid roleId)
    {
        if (ReadOnly || roleId == User.RoleId) return;

        try
        {
            var saved = await LocalUsers.SaveUserAsync(User.Id, User.DisplayName, roleId);
            // The role is looked up after the save, so a role missing by then yields the wording
            // without a role name rather than a failure.
            var role = LocalUsers.FindRole(saved.RoleId);
            var roleName = role is null ? null : FactoryRoleText.NameOf(role, L);

            Feed.Report(roleName is null
                ? L["Feed_RoleChanged", saved.DisplayName]
                : L["Feed_RoleNowHeld", saved.DisplayName, roleName]);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_RoleChangeFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], true);
        }
    }

    // ---- the person's pin, the master pin, its recovery ---

    private async Task ApplyPinAsync()
    {
        if (ReadOnly) return;

        _pinRefusal = null;
        // Only the digits of the entry are checked and sent, so separators typed into the field
        // never reach the service.
        var candidate = LocalPinEntry.Digits(_pin);

        // A badly shaped PIN is refused inline under the field and never reaches the service or
        // the feed.
        if (!LocalPinRules.IsWellFormed(candidate))
        {
            _pinRefusal = LocalPinEntry.ShapeRefusal(L);
            return;
        }

        try
        {
            if (User.IsMaster)
            {
                // Setting the administrator PIN issues a recovery key, which is shown once right
                // after the feed entry; the field is emptied first so the PIN is gone before the
                // dialog opens.
                var key = await LocalUsers.SetMasterPinAsync(candidate);
                _pin = string.Empty;
                Feed.Report(L["Feed_AdminPinSet"]);
                await ShowRecoveryKeyAsync(key, reset: false);
                return;
            }

            await LocalUsers.SetUserPinAsync(User.Id, candidate);
            _pin = string.Empty;
            Feed.Report(L["Feed_PinSetFor", User.DisplayName]);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_PinSetFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], true);
        }
    }

    private async Task RemovePinAsync()
    {
        // The button is hidden in these cases too; this guard repeats the rule for a click that
        // arrives after the state changed.
        if (ReadOnly || User.IsMaster || !User.HasPin) return;

        // A declined or dismissed confirmation leaves the PIN in place and reports nothing.
        if (!await Confirm(L["User_RemovePin"], L["User_ConfirmRemovePinBody", User.DisplayName])) return;

        try
        {
            await LocalUsers.ClearUserPinAsync(User.Id);
            ClearCredentialFields();
            Feed.Report(L["Feed_PinRemoved", User.DisplayName]);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_PinRemoveFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], true);
        }
    }

    private void StartRecovery()
    {
        // Both entering and leaving recovery clear every credential field, so a key or PIN never
        // carries between the two forms.
        ClearCredentialFields();
        _recoveryMode = true;
    }

    private void CancelRecovery()
    {
        ClearCredentialFields();
        _recoveryMode = false;
    }

    private async Task ConfirmRecoveryAsync()
    {
        if (ReadOnly) return;

        // The previous refusal is cleared first so a second attempt never shows a stale message
        // beside a new outcome.
        _recoveryRefusal = null;
        var candidate = LocalPinEntry.Digits(_newPin);

        if (!LocalPinRules.IsWellFormed(candidate))
        {
            _recoveryRefusal = SignInWording.NewPinShape(L);
            return;
        }

        string? key;

        try
        {
            // The raw recovery key text goes to the service as typed; only the new PIN is reduced
            // to digits.
            key = await LocalUsers.ResetMasterPinWithRecoveryKeyAsync(_recoveryKey, candidate);
        }
        catch (Exception ex)
        {
            // Naming what the service refused rather than speaking as though
            // every failure were a mismatched key.
            Feed.Report(L["Feed_AdminPinResetFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], true);
            return;
        }

        // A null key means the recovery key did not match; that stays inline on the form, while
        // thrown failures go to the feed.
        if (key is null)
        {
            _recoveryRefusal = SignInWording.WrongRecoveryKey(L);
            return;
        }

        // Fields clear and recovery mode ends only on success, so a refused attempt keeps what was
        // typed for correction.
        ClearCredentialFields();
        _recoveryMode = false;
        Feed.Report(L["Feed_AdminPinReset"]);

        // A reset issues a fresh key, so the replacement is put in front of the
        // operator at the moment it is issued — the same rule the set path honours.
        await ShowRecoveryKeyAsync(key, reset: true);
    }

    /// <summary>
    /// Puts an issued recovery key in front of the operator.
    /// <paramref name="reset"/> shapes only the lead line: a set and a reset issue
    /// a key the same way and deserve different wording around it.
    /// </summary>
    private Task ShowRecoveryKeyAsync(string key, bool reset)
        => ShowMessage(L["User_RecoveryKeyTitle"], SignInWording.RecoveryKeyLead(reset, L) + "\n\n" + key);

    /// <summary>
    /// Error messages are cleared with the values so no refusal outlives the input it described.
    /// </summary>
    private void ClearCredentialFields()
    {
        _pin = string.Empty;
        _pinRefusal = null;
        _recoveryKey = string.Empty;
        _newPin = string.Empty;
        _recoveryRefusal = null;
    }
}
