/*
 * Maps a report logo placement to two flags: header or footer, and leading or trailing side.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed record ReportLogoSpot(bool InFooter, bool Leading)
{
    /// <summary>
    /// Any placement value other than the four corners returns null rather than a default spot.
    /// </summary>
    public static ReportLogoSpot? Of(ReportLogoPlacement placement) => placement switch
    {
        ReportLogoPlacement.TopLeft => new(InFooter: false, Leading: true),
        ReportLogoPlacement.TopRight => new(InFooter: false, Leading: false),
        ReportLogoPlacement.BottomLeft => new(InFooter: true, Leading: true),
        ReportLogoPlacement.BottomRight => new(InFooter: true, Leading: false),
        _ => null,
    };
}
