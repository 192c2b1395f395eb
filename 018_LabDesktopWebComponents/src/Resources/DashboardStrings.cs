/*
 * Gives the dashboard's localized resource a type for IStringLocalizer<DashboardStrings> to bind
 * to, and lists the resource keys the code refers to by name. Each constant's value is exactly its
 * own identifier.
 */
namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's DashboardStrings resource (DashboardStrings.resx beside it). The constants are the keys the code names through nameof.</summary>
public sealed class DashboardStrings
{
    /// <summary>
    /// Because each value comes from nameof, renaming a constant also renames the key it looks up.
    /// The entry in DashboardStrings.resx has to be renamed with it, or the standard localizer
    /// hands back the key text itself as the value.
    /// </summary>
    public const string Add_AllCategories = nameof(Add_AllCategories);
    public const string Add_NoMatches = nameof(Add_NoMatches);
    public const string Components_NoneYet = nameof(Components_NoneYet);
    public const string Conn_RemoveBranchHint = nameof(Conn_RemoveBranchHint);
    public const string Conn_RemoveOpenEndHint = nameof(Conn_RemoveOpenEndHint);
    /// <summary>
    /// The constants are kept in ordinal order by name, and a duplicate name would not compile, so
    /// each key appears once.
    /// </summary>
    public const string Feed_BranchCreated = nameof(Feed_BranchCreated);
    public const string Feed_ConnectedTerminals = nameof(Feed_ConnectedTerminals);
    public const string Feed_JoinedNetwork = nameof(Feed_JoinedNetwork);
    public const string Feed_PointCreated = nameof(Feed_PointCreated);
    public const string Feed_SourceTerminalGone = nameof(Feed_SourceTerminalGone);
    public const string Feed_TargetSegmentGone = nameof(Feed_TargetSegmentGone);
    public const string Feed_TargetTerminalGone = nameof(Feed_TargetTerminalGone);
    public const string Feed_TerminalAlreadyConnected = nameof(Feed_TerminalAlreadyConnected);
    public const string Feed_TypeMustMatchToBranch = nameof(Feed_TypeMustMatchToBranch);
    public const string Feed_UndefinedCannotBranch = nameof(Feed_UndefinedCannotBranch);
    public const string Format_Points = nameof(Format_Points);
    public const string Format_SizeFitted = nameof(Format_SizeFitted);
    public const string Format_SizeStated = nameof(Format_SizeStated);
    public const string Format_StatedSizeHint = nameof(Format_StatedSizeHint);
    public const string Format_TypeSize = nameof(Format_TypeSize);
}
