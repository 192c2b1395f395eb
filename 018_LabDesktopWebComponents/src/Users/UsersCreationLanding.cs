namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// Where Create lands after a successful save: the kind's List page.
/// </summary>
public static class UsersCreationLanding
{
    /// <summary>The List for <paramref name="created"/>'s kind; null for anything that is not a creatable detail node.</summary>
    public static UsersNodeKind? PageOf(UsersNodeKind created) => created switch
    {
        UsersNodeKind.User => UsersNodeKind.UsersRoot,
        UsersNodeKind.Role => UsersNodeKind.RolesRoot,
        _ => null,
    };
}
