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
    /// <summary>The station's own root entry.</summary>
    Station,
    /// <summary>The factory roles the station ships with.</summary>
    Factory
}
