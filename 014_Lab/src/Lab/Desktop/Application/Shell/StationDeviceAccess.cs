/*
 * Turns a station seat's stored settings into what the shell acts on. Each setting is checked
 * against live data the caller passes in as delegates: a role lookup for accounts and an existence
 * test for screens. Whether a fixed account is eligible comes down to one permission-bit test in
 * IsEligibleFixedUser. FixedUserOf, EligibleFixedUsers and FallbacksOf all reuse that test, so
 * changing it changes all of them together. StartScreenOf applies the screen-existence check that
 * OpensLocked and StartRoute share, so a removed diagram both unlocks the seat and sends it to
 * ViewRoute. Nothing is stored; every call recomputes from its arguments.
 */
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Features.StationDevices.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Decides what a station seat offers: the account it is fixed to, the diagram it starts on, whether it opens locked, when it returns to its start screen, and what it falls back on when its settings no longer fit.
/// </summary>
public static class StationDeviceAccess
{
    /// <summary>
    /// The station's own gate, where a visit begins when the seat has no start diagram.
    /// </summary>
    public const string ViewRoute = "/view";

    /// <summary>
    /// Permission mask tested by IsEligibleFixedUser; the role's permissions must contain every bit
    /// of it.
    /// </summary>
    private const long HoldsAScreen = 0x20000;

    /// <summary>
    /// Permission mask tested by MayChooseFixedUser; every bit of it must be set for the fold to be
    /// offered.
    /// </summary>
    private const long FixedUserChoice = 0x1008000;

    /// <summary>Whether the account may stand at a fixed-user seat: its role must grant the screen permission.</summary>
    public static bool IsEligibleFixedUser(LocalUser? user, System.Func<System.Guid, LocalRole> findRole)
    {
        // findRole is checked before the user, so a null delegate throws even when the user is
        // null; a null user then yields false without calling findRole.
        System.ArgumentNullException.ThrowIfNull(findRole);
        // Permissions are masked with HoldsAScreen and compared to the whole mask, so the role
        // must hold all of its bits; findRole must return a role for any RoleId it is given.
        return user is not null && ((long)LocalPermissionRules.PermissionsOf(findRole(user.RoleId)) & HoldsAScreen) == HoldsAScreen;
    }

    /// <summary>Every account the seat may be fixed to stand at, offered in the fold that chooses one.</summary>
    public static IReadOnlyList<LocalUser> EligibleFixedUsers(IReadOnlyList<LocalUser> users, System.Func<System.Guid, LocalRole> findRole)
    {
        // findRole is not checked here, only inside IsEligibleFixedUser for each user, so an empty
        // list with a null findRole returns an empty result instead of throwing.
        System.ArgumentNullException.ThrowIfNull(users);
        var eligible = new List<LocalUser>();
        // Keeps the accounts in the order given; a null entry is dropped because it is never
        // eligible.
        eligible.AddRange(users.Where(user => IsEligibleFixedUser(user, findRole)));
        // Returns a read-only wrapper over a fresh list, so later changes to users do not alter
        // it.
        return eligible.AsReadOnly();
    }

    /// <summary>Whether these Permissions offer the fold that fixes a seat to its user.</summary>
    public static bool MayChooseFixedUser(LocalPermission permissions)
    {
        // Example: permissions carrying the whole mask give true; clearing any one bit of the mask
        // gives false.
        return ((long)permissions & FixedUserChoice) == FixedUserChoice;
    }

    /// <summary>The account a seat stands behind on every visit; null when the seat names none, points at an account that no longer exists or whose role holds no screen.</summary>
    public static LocalUser? FixedUserOf(StationDevice? device, IReadOnlyList<LocalUser> users, System.Func<System.Guid, LocalRole> findRole)
    {
        System.ArgumentNullException.ThrowIfNull(users);
        // A missing device and a seat with no FixedUserId both end here, before users or findRole
        // are consulted.
        if (device?.FixedUserId is not System.Guid userId)
        {
            return null;
        }

        // The first account with the matching id wins; when none matches, user is null and the
        // eligibility test below returns false.
        var user = users.FirstOrDefault(candidate => candidate.Id == userId);
        return IsEligibleFixedUser(user, findRole) ? user : null;
    }

    /// <summary>Whether this seat starts locked: it is kept locked and its diagram still exists.</summary>
    public static bool OpensLocked(StationDevice? device, System.Func<System.Guid, bool> screenExists)
    {
        System.ArgumentNullException.ThrowIfNull(screenExists);
        // A locked seat whose start screen was deleted opens unlocked, since there is no screen to
        // hold it on; an unlocked seat never calls screenExists.
        return device is not null && device.Locked && device.StartScreenId is System.Guid screenId && screenExists(screenId);
    }

    /// <summary>The diagram this seat opens on a visit, and the screen a locked seat returns to; null when it is unset or its diagram is gone.</summary>
    public static System.Guid? StartScreenOf(StationDevice? device, System.Func<System.Guid, bool> screenExists)
    {
        System.ArgumentNullException.ThrowIfNull(screenExists);
        // Example: a seat whose StartScreenId screenExists rejects returns null, exactly like a
        // seat with no StartScreenId.
        return device?.StartScreenId is { } screenId && screenExists(screenId) ? screenId : null;
    }

    /// <summary>Where a visit begins: the seat's diagram while there is one, the station's gate otherwise.</summary>
    public static string StartRoute(StationDevice? device, System.Func<System.Guid, bool> screenExists)
    {
        // The Guid uses its default hyphenated format, so a screen gives /d/ followed by the
        // 36-character id; no screen gives ViewRoute.
        return StartScreenOf(device, screenExists) is { } screenId ? $"/d/{screenId}" : ViewRoute;
    }

    /// <summary>How long a seat must rest before it returns to its start screen; null when the setting is off or outside the range StationDeviceRules.IsIdleMinutes accepts.</summary>
    public static System.TimeSpan? IdleReturnOf(StationDevice? device)
    {
        // The range test lives in StationDeviceRules.IsIdleMinutes; a value it rejects is treated
        // as off rather than clamped.
        return device?.IdleMinutes is int minutes && StationDeviceRules.IsIdleMinutes(minutes) ? System.TimeSpan.FromMinutes(minutes) : null;
    }

    /// <summary>Whether this seat only views and refuses commands.</summary>
    public static bool RefusesCommands(StationDevice? device)
    {
        // A null device refuses nothing.
        return device?.ViewOnly ?? false;
    }

    /// <summary>What the seat falls back on because its fixed account is gone or no longer eligible, or its start diagram is gone.</summary>
    public static IReadOnlyList<StationDeviceFallback> FallbacksOf(StationDevice device, IReadOnlyList<LocalUser> users, System.Func<System.Guid, LocalRole> findRole, System.Func<System.Guid, bool> screenExists)
    {
        System.ArgumentNullException.ThrowIfNull(device);
        System.ArgumentNullException.ThrowIfNull(users);
        // findRole is not checked here because it is only called when the fixed account is found.
        System.ArgumentNullException.ThrowIfNull(screenExists);
        // Capacity two is the most this can report: one account fallback and one screen fallback.
        var fallbacks = new List<StationDeviceFallback>(2);
        // The two account fallbacks exclude each other: a missing account reports FixedUserGone, a
        // present one failing the permission test reports FixedUserLostRemoteAccess, and an
        // eligible one adds nothing.
        if (device.FixedUserId is System.Guid userId)
        {
            var user = users.FirstOrDefault(candidate => candidate.Id == userId);
            if (user is null)
            {
                fallbacks.Add(StationDeviceFallback.FixedUserGone);
            }
            else if (!IsEligibleFixedUser(user, findRole))
            {
                fallbacks.Add(StationDeviceFallback.FixedUserLostRemoteAccess);
            }
        }

        // A seat with no StartScreenId is not a fallback; only a set id whose screen is gone is.
        if (device.StartScreenId is System.Guid screenId && !screenExists(screenId))
        {
            fallbacks.Add(StationDeviceFallback.StartScreenGone);
        }

        // An empty list means all the seat's settings still fit; when both kinds apply, the
        // account entry comes before the screen entry.
        return fallbacks;
    }
}
