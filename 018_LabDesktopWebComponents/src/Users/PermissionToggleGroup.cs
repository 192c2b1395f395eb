namespace Lab.Desktop.Web.Components.Users;

/// <summary>The permission rows of one catalogue group, in catalogue order.</summary>
public sealed class PermissionToggleGroup
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Created as a List so the editor can append rows while building.
    /// </summary>
    public required IReadOnlyList<PermissionToggle> Items { get; init; }
}
