using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     The permission table of one role and its editing rules. Everything here is displayed or toggled
///     locally; saving is the page's job against the station's store.
/// </summary>
public sealed class LocalRoleEditorState
{
    /// <summary>
    /// Flat list of every row in catalogue order; the groups hold the same instances, so toggling a
    /// group item changes this list too.
    /// </summary>
    private readonly List<PermissionToggle> _toggles = [];

    private readonly LocalRoleKind _kind;
    private readonly bool _canEditPermissions;

    private LocalRoleEditorState(LocalRole role, IStringLocalizer text)
    {
        _kind = role.Kind;
        // Permission editability drives read-only, description editing and locking, so all of them
        // agree on one rule.
        _canEditPermissions = LocalPermissionRules.ArePermissionsEditable(_kind);
        CanEditName = LocalPermissionRules.IsRenamable(_kind);
        ShowDescription = _kind != LocalRoleKind.Anonymous;
        CanEditDescription = _canEditPermissions;
        CanDelete = LocalPermissionRules.IsDeletable(_kind);
        IsReadOnly = !_canEditPermissions;
        FixedRoleNote = _kind switch
        {
            LocalRoleKind.Admin => text["Role_AdminNote"],
            LocalRoleKind.Anonymous => text["Role_AnonymousNote"],
            _ => null
        };
        Groups = BuildGroups(text);
        // Runs after BuildGroups, because the mask is applied to the toggles that call creates.
        ApplyMask(role.Permissions);
    }

    /// <summary>A role that already exists, with the permissions actually switched on.</summary>
    public static LocalRoleEditorState ForExisting(LocalRole role, IStringLocalizer text) => new(role, text);

    /// <summary>False when the role's kind may not be renamed.</summary>
    public bool CanEditName { get; }

    /// <summary>False for the anonymous role.</summary>
    public bool ShowDescription { get; }

    /// <summary>False while the role is read-only, so the description does not advertise an unreachable
    ///     edit box while Save is locked.</summary>
    public bool CanEditDescription { get; }

    /// <summary>False when the role's kind may not be deleted.</summary>
    public bool CanDelete { get; }

    /// <summary>True when the permissions cannot be changed.</summary>
    public bool IsReadOnly { get; }

    public string? FixedRoleNote { get; }

    public IReadOnlyList<PermissionToggleGroup> Groups { get; }

    /// <summary>
    /// Groups appear in first-seen order, so the catalogue's ordering alone decides group and row
    /// order.
    /// </summary>
    private IReadOnlyList<PermissionToggleGroup> BuildGroups(IStringLocalizer text)
    {
        List<PermissionToggleGroup> groups = [];
        foreach (PermissionInfo info in LocalPermissionCatalog.All(text))
        {
            PermissionToggle toggle = new(info);
            _toggles.Add(toggle);
            PermissionToggleGroup? group = groups.FirstOrDefault(g => g.Key == info.GroupKey);
            if (group is null)
            {
                group = new() { Key = info.GroupKey, Name = info.Group, Items = new List<PermissionToggle>() };
                groups.Add(group);
            }

            ((List<PermissionToggle>)group.Items).Add(toggle);
        }

        return groups;
    }

    public void Toggle(PermissionToggle toggle, bool isOn)
    {
        // Set first so CurrentMask includes or excludes this row before normalisation.
        toggle.IsOn = isOn;
        LocalPermission mask = CurrentMask();
        // Switching on adds whatever the permission needs; switching off strips what depends on
        // it.
        mask = toggle.IsOn
            ? LocalPermissionRules.Normalize(mask | toggle.Permission)
            : RemoveWithDependents(mask, toggle.Permission);
        ApplyMask(mask);
    }

    public LocalPermission CurrentMask()
    {
        LocalPermission mask = LocalPermission.None;
        foreach (PermissionToggle toggle in _toggles.Where(t => t.IsOn))
        {
            mask |= toggle.Permission;
        }

        return mask;
    }

    private void ApplyMask(LocalPermission mask)
    {
        // Dashboard viewing is always forced on for editable roles; a non-editable role always
        // shows every permission on.
        mask = _canEditPermissions ? mask | LocalPermission.DashboardView : LocalPermissionRules.All;
        foreach (PermissionToggle toggle in _toggles)
        {
            toggle.IsOn = mask.HasFlag(toggle.Permission);
            toggle.IsLocked = IsLockedFor(toggle.Permission, mask);
        }
    }

    private bool IsLockedFor(LocalPermission permission, LocalPermission mask)
    {
        if (!_canEditPermissions)
        {
            return true;
        }

        // Users management and dashboard viewing are never toggleable here, whatever the mask.
        if (permission == LocalPermission.UsersManage)
        {
            return true;
        }

        if (permission == LocalPermission.DashboardView)
        {
            return true;
        }

        // A permission is locked while any permission depending on it is on, so a prerequisite
        // cannot be switched off beneath its dependents.
        return LocalPermissionRules.DependentsOf(permission).Any(d => mask.HasFlag(d));
    }

    /// <summary>Switching a permission off drops anything that could not stand without it, so the user
    ///     sees exactly what will be saved.</summary>
    private LocalPermission RemoveWithDependents(LocalPermission mask, LocalPermission permission)
    {
        mask &= ~permission;
        LocalPermission converged;
        // Repeats until nothing changes, since dropping one dependent can orphan another. Example:
        // removing A drops B, which needs A, and a later pass drops C, which needs B.
        do
        {
            converged = mask;
            foreach (PermissionToggle toggle in _toggles)
            {
                LocalPermission prerequisite = LocalPermissionRules.PrerequisiteOf(toggle.Permission);
                if (prerequisite != LocalPermission.None && mask.HasFlag(toggle.Permission) &&
                    !mask.HasFlag(prerequisite))
                {
                    mask &= ~toggle.Permission;
                }
            }
        } while (mask != converged);

        return mask;
    }
}
