namespace Lab.Desktop.Web.Components.Users;

/// <summary>What an entry of the Users tree stands for. The first is the page's opening selection.</summary>
public enum UsersNodeKind
{
    /// <summary>Who is signed in on this circuit now.</summary>
    SignIn,
    /// <summary>The folder of the station's users.</summary>
    UsersRoot,
    User,
    /// <summary>The folder of the roles.</summary>
    RolesRoot,
    Role,

    // The rows read the two other top-level headings under other names than the tree builds them with.
    Station = SignIn,
    Factory = UsersRoot,
}
