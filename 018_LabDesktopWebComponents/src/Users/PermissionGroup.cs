namespace Lab.Desktop.Web.Components.Users;

/// <summary>The permissions one customized role has switched on, under a domain name heading it.</summary>
public sealed class PermissionGroup
{
    /// <summary>The localized domain heading.</summary>
    public required string Name { get; init; }

    /// <summary>The switched-on permissions, ordered by label for the signed-in language.</summary>
    public required IReadOnlyList<PermissionInfo> Items { get; init; }
}
