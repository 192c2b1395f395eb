namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>Which ceiling reduced a live-series grant.</summary>
public enum LiveSeriesLimit
{
    /// <summary>Nothing was reduced.</summary>
    None = 0,

    /// <summary>The declaration named no address, so nothing is kept.</summary>
    Unaddressed = 1,

    /// <summary>The per-series cap.</summary>
    Series = 2,

    /// <summary>The per-component budget.</summary>
    Component = 3,

    /// <summary>The station-wide budget.</summary>
    Station = 4,
}
