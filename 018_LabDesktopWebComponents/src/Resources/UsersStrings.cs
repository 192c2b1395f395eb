namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's UsersStrings resource (UsersStrings.resx beside it). The constants are the keys the code names through nameof.</summary>
public sealed class UsersStrings
{
    public const string Rung_Manage = nameof(Rung_Manage);
    public const string Rung_NoAccess = nameof(Rung_NoAccess);
    public const string Rung_Operate = nameof(Rung_Operate);
    public const string Rung_View = nameof(Rung_View);
}
