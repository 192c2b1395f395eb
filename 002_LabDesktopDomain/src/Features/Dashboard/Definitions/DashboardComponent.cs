namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// One component placed on a dashboard's grid: its kind, its place and size, its frame and
/// caption look, and its kind-specific properties as JSON.
/// </summary>
public sealed record DashboardComponent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DashboardId { get; set; }
    public DashboardDefinition? Dashboard { get; set; }

    public string Kind { get; set; } = string.Empty;
    public string PropertiesJson { get; set; } = "{}";
    public string Name { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;

    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public int Z { get; set; }

    public string BackgroundColorLight { get; set; } = "#FFFFFF";
    public string BackgroundColorDark { get; set; } = "#2B2B2B";
    public string CaptionColorLight { get; set; } = "#6B6B6B";
    public string CaptionColorDark { get; set; } = "#A0A0A0";

    /// <summary>Zero follows the theme's caption size.</summary>
    public int CaptionFontSizePx { get; set; }
    public int FrameThickness { get; set; } = 1;

    /// <summary>Whether the component draws its frame (at <see cref="FrameThickness"/>).</summary>
    public bool ShowFrame { get; set; }

    /// <summary>Whether the component fills its cell with its background colours.</summary>
    public bool ShowBackground { get; set; }
    public double ContentScale { get; set; } = 1d;

    /// <summary>Takes every own field of the source; Id, DashboardId and the navigation stay.</summary>
    public void CopyStateFrom(DashboardComponent source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Kind = source.Kind;
        PropertiesJson = source.PropertiesJson;
        Name = source.Name;
        Caption = source.Caption;
        X = source.X;
        Y = source.Y;
        W = source.W;
        H = source.H;
        Z = source.Z;
        BackgroundColorLight = source.BackgroundColorLight;
        BackgroundColorDark = source.BackgroundColorDark;
        CaptionColorLight = source.CaptionColorLight;
        CaptionColorDark = source.CaptionColorDark;
        CaptionFontSizePx = source.CaptionFontSizePx;
        FrameThickness = source.FrameThickness;
        ShowFrame = source.ShowFrame;
        ShowBackground = source.ShowBackground;
        ContentScale = source.ContentScale;
    }

    /// <summary>A copy with the same Id and dashboard, detached from any tracked dashboard.</summary>
    public DashboardComponent CreateDetachedCopy()
    {
        var copy = new DashboardComponent { Id = Id, DashboardId = DashboardId };
        copy.CopyStateFrom(this);
        return copy;
    }

    public DashboardComponent()
    {
    }

    /// <summary>
    /// A copy of the source's fields and dashboard under a fresh Id (a duplicate on the board);
    /// the dashboard navigation is not copied.
    /// </summary>
    public DashboardComponent(DashboardComponent source)
    {
        CopyStateFrom(source);
        DashboardId = source.DashboardId;
    }
}
