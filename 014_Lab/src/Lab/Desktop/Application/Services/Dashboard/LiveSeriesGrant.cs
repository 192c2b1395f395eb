using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// What one declaration actually got: a named result, so the settings
/// footer and the "no data" tile speak the same language.
/// </summary>
/// <param name="Series">The bounded history it reads.</param>
/// <param name="GrantedSamples">What the series may retain now.</param>
/// <param name="RequestedSamples">What it asked for.</param>
/// <param name="CadenceMs">Its fixed-rate delivery in milliseconds.</param>
/// <param name="Limit">Which ceiling was in the way — <see cref="LiveSeriesLimit.None"/>
/// when nothing was reduced.</param>
public readonly record struct LiveSeriesGrant(
    LiveSeries Series,
    int GrantedSamples,
    int RequestedSamples,
    int CadenceMs,
    LiveSeriesLimit Limit)
{
    /// <summary>Whether the grant is below what was asked for.</summary>
    public bool IsLimited => Limit != LiveSeriesLimit.None;

    /// <summary>
    /// What the user is told — the reason with the numbers, never a bare
    /// refusal: the number the asker reached, and the numbers that stopped it.
    /// </summary>
    public string? Notice(IStringLocalizer? text)
    {
        switch (Limit)
        {
            case LiveSeriesLimit.None:
                return null;
            case LiveSeriesLimit.Unaddressed:
                return Text(text, "Series_NoticeUnaddressed");
            case LiveSeriesLimit.Component:
                // Zero granted means declared but waiting for room, so the notice says the
                // component is full instead of quoting a zero-sample span.
                return GrantedSamples <= 0
                    ? Text(text, "Series_NoticeComponentFull")
                    : Text(
                        text,
                        "Series_NoticeComponent",
                        Describe(LiveSeriesBudget.MaxSamplesPerComponent, text),
                        Describe(GrantedSamples, text),
                        Describe(RequestedSamples, text));
            case LiveSeriesLimit.Station:
                return GrantedSamples <= 0
                    ? Text(text, "Series_NoticeStationFull")
                    : Text(
                        text,
                        "Series_NoticeStation",
                        Describe(GrantedSamples, text),
                        Describe(RequestedSamples, text));
            // Series and any other limit fall here and report the per-series cap.
            default:
                return Text(
                    text,
                    "Series_NoticePoint",
                    Describe(LiveSeriesBudget.MaxSamplesPerSeries, text),
                    Describe(RequestedSamples, text));
        }
    }

    private string Describe(int samples, IStringLocalizer? text)
    {
        return LiveSeriesBudget.Describe(samples, CadenceMs, text);
    }

    /// <summary>A resource's text, or the key itself — a missing string is
    /// never a crash.</summary>
    private static string Text(IStringLocalizer? text, string key, params object[] arguments)
    {
        // Kept separate from the budget's Text so the grant does not depend on that class's
        // private member.
        return text?[key, arguments].Value ?? key;
    }
}
