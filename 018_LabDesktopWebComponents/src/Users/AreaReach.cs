namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// One row of a role's reach, turned into what the form shows.
/// </summary>
public sealed record AreaReach(string Area, int Level, string LevelName);
