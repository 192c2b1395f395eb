namespace Lab.Desktop.Web.Resources;

/// <summary>Marker class of the web UI's DashboardStrings resource (DashboardStrings.resx beside it). The constants are the keys the code names through nameof.</summary>
public sealed class DashboardStrings
{
    public const string Format_Points = nameof(Format_Points);
    public const string Format_SizeFitted = nameof(Format_SizeFitted);
    public const string Format_SizeStated = nameof(Format_SizeStated);
    public const string Format_StatedSizeHint = nameof(Format_StatedSizeHint);
    public const string Format_TypeSize = nameof(Format_TypeSize);
}
