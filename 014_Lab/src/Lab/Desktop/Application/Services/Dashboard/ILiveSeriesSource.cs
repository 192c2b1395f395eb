namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// Where dashboard charts get their bounded live history: a component declares the series it
/// draws and is answered with what it was granted.
/// </summary>
public interface ILiveSeriesSource
{
    /// <summary>The collector's clock.</summary>
    DateTimeOffset Now { get; }

    /// <summary>Declares (or re-declares) one series for one component and answers with the grant.</summary>
    LiveSeriesGrant Declare(LiveSeriesRequest request);
}
