namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class for the web UI's UsersStrings resource (UsersStrings.resx beside it).</summary>
public sealed class UsersStrings { }
