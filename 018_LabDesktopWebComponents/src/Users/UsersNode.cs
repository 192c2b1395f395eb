namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// One entry in the Users tree.
/// </summary>
public sealed record UsersNode(UsersNodeKind Kind, Guid Id, string Name)
{
    /// <summary>
    /// The node's slash path.
    /// </summary>
    public string Trail { get; init; }

    /// <summary>
    /// Defaults to empty, so leaf nodes never hand a null list to tree rendering.
    /// </summary>
    public IReadOnlyList<UsersNode> Children { get; init; } = [];

    /// <summary>Reach per area, for a User, a Role, and a System.</summary>
    public IReadOnlyList<AreaReach> Reach { get; init; }
}
