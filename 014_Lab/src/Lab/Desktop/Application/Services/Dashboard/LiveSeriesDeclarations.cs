using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// The standing live load is declared, not observed: from the dashboards'
/// component properties. Series without an address are not declared — they
/// render empty and load nothing.
/// </summary>
public static class LiveSeriesDeclarations
{
    /// <summary>Converts one KPI's configured history into its declaration.</summary>
    public static LiveSeriesRequest From(Guid component, string address, KpiProperties properties)
    {
        return new LiveSeriesRequest
        {
            Address = address,
            Component = component,
            CadenceMs = properties.SampleIntervalMs,
            WindowSeconds = properties.WindowSeconds,
            Retention = properties.Retention,
        };
    }

    /// <summary>Converts one configured trend series into its declaration.</summary>
    public static LiveSeriesRequest From(Guid component, string address, LineChartProperties properties)
    {
        return new LiveSeriesRequest
        {
            Address = address,
            Component = component,
            CadenceMs = properties.SampleIntervalMs,
            WindowSeconds = properties.WindowSeconds,
            Retention = properties.Retention,
        };
    }

    /// <summary>
    /// Every live series the given dashboards configure, as declarations;
    /// model screens declare none.
    /// </summary>
    public static IReadOnlyList<LiveSeriesRequest> From(IEnumerable<DashboardDefinition> dashboards)
    {
        var requests = new List<LiveSeriesRequest>();
        foreach (var dashboard in dashboards)
        {
            // Model screens are skipped entirely, so their components add no load.
            if (dashboard.IsModelScreen)
            {
                continue;
            }

            foreach (var component in dashboard.Components)
            {
                // Only line charts and KPIs declare history; other kinds are ignored.
                switch (component.Kind)
                {
                    case "LineChart":
                        var chart = ComponentCatalog.Deserialize<LineChartProperties>(component.PropertiesJson);
                        foreach (var series in chart.Series)
                        {
                            if (!string.IsNullOrWhiteSpace(series.Address))
                            {
                                // Every address of a chart shares the chart's cadence, window and
                                // retention.
                                requests.Add(From(component.Id, series.Address, chart));
                            }
                        }

                        break;
                    case "Kpi":
                        var kpi = ComponentCatalog.Deserialize<KpiProperties>(component.PropertiesJson);
                        if (!string.IsNullOrWhiteSpace(kpi.Address))
                        {
                            requests.Add(From(component.Id, kpi.Address, kpi));
                        }

                        break;
                }
            }
        }

        return requests;
    }
}
