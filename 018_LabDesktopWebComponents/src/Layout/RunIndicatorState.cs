/*
 * Counts running and held sessions and derives the indicator's visibility, colour and localized
 * text from the two counts. From walks the sessions once, and sessions in any other state are
 * ignored.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// What the title bar's run indicator shows, decided from the process
/// layer's sessions: actively recording sessions, then held
/// sessions.
/// </summary>
internal readonly record struct RunIndicatorState(int RecordingCount, int HeldCount)
{
    public bool IsVisible => RecordingCount > 0 || HeldCount > 0;

    public bool HasHeld => HeldCount > 0;

    /// <summary>
    /// Held wins: one held session turns the colour to caution even while others record.
    /// </summary>
    public string Color => HasHeld ? "var(--color-caution)" : "var(--color-success)";

    /// <summary>
    /// For example, (2, 0) gives Status_Recording with 2, (0, 3) gives Status_Held with 3, and (2,
    /// 3) gives the combined text. (0, 0) also takes the first arm.
    /// </summary>
    public string Text(IStringLocalizer text) => (RecordingCount, HeldCount) switch
    {
        (_, 0) => text["Status_Recording", RecordingCount],
        (0, _) => text["Status_Held", HeldCount],
        _ => text["Status_RecordingHeld", RecordingCount, HeldCount],
    };

    public static RunIndicatorState From(IEnumerable<DaqSession> sessions)
    {
        int recording = 0;
        int held = 0;
        foreach (DaqSession session in sessions)
        {
            switch (session.State)
            {
                case DaqSessionState.Running: recording++; break;
                case DaqSessionState.Held: held++; break;
            }
        }

        return new RunIndicatorState(recording, held);
    }
}
