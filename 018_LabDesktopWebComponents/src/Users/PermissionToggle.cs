using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>One permission's row in the role editor: whether it is on and whether it may be toggled.</summary>
public sealed class PermissionToggle(PermissionInfo info)
{
    /// <summary>
    /// Holds the catalogue entry as given; the other read properties forward to it.
    /// </summary>
    public PermissionInfo Info { get; } = info;

    public LocalPermission Permission => Info.Permission;

    public string Label => Info.Label;

    public string Description => Info.Description;

    /// <summary>
    /// Both flags are overwritten by the editor on every apply; direct writes do not survive the
    /// next toggle.
    /// </summary>
    public bool IsOn { get; set; }

    public bool IsLocked { get; set; }
}
