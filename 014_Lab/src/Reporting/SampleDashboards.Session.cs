/*
 * Assembles the sample "Session chart" dashboard for one charging bay. A header frame holds three
 * tiles: elapsed procedure time, the session energy meter and a bay-state indicator. A second
 * frame below holds a line chart of delivered power against the socket allocation. Each component
 * is built through the shared factory helpers and appended to the definition's component list in
 * order.
 */
using System;

using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Services.Demo;

using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Reporting;

internal sealed partial class SampleDashboards
{
    /// <summary>
    /// As a static readonly field, this is computed once when the type is first initialized.
    /// </summary>
    private static readonly Guid ConnectionsDemoId = SimulatedTags.ScenarioGuid(434);

    internal DashboardDefinition BuildSessionDashboard()
    {
        var definition = CreateDashboardDefinition(
            SampleContent.ChargeYardTags.ChargeYardAltId, "Session chart",
            "What this bay delivered over the session, against what the socket was allowed.",
            0, null, "Battery Charge");

        // Binds the dashboard to bay one's model after creation, separately from the identifier
        // passed to the factory.
        definition.ModelId = SampleContent.ChargeYardTags.ChargeYardBayOneId;

        // The tiles below start at 0, 8 and 16 with width 8, so together they span the full 24
        // width of this frame.
        definition.Components.Add(CreateFrameComponent(0, 0, 24, 3, "The session on this bay"));
        // The duration format takes the raw tag value as a count of seconds.
        definition.Components.Add(CreateTitledComponent("Value", 0, 1, 8, 2, "Elapsed", new ValueProperties
        {
            Address = SampleContent.ChargeYardTags.ProcedurePath("Elapsed"),
            Format = ScalarDisplayFormat.Duration,
            DurationUnit = DurationUnit.Seconds
        }));
        definition.Components.Add(CreateTitledComponent("Value", 8, 1, 8, 2, "Meter", new ValueProperties
        {
            Address = SampleContent.ChargeYardTags.ChannelPath("Session meter"),
            EngineeringUnit = "kWh",
            Decimals = 0,
            Digits = 6
        }));
        // Values 0, 1 and 2 map to Free, Charging and Fault, each with its own color and icon.
        definition.Components.Add(CreateFramedComponent("Led", 16, 1, 8, 2, new LedProperties
        {
            Address = SampleContent.ChargeYardTags.ChannelPath("Bay state"),
            Presentation = LedPresentation.Label,
            States =
            [
                CreateLedState(0, "Free", "Gray", "Stop"),
                CreateLedState(1, "Charging", "Green", "Play"),
                CreateLedState(2, "Fault", "Red", "Warning")
            ]
        }));
        definition.Components.Add(CreateFrameComponent(0, 4, 24, 8, "The record"));
        // Both series sit on the primary axis, so delivered power and the allocation share one
        // fixed 0 to 25 kW scale. At one sample per second, the 600 second window shows 600
        // points, while the 1800 second retention keeps 1800, three windows' worth.
        definition.Components.Add(CreateComponent("LineChart", 0, 5, 24, 7, new LineChartProperties
        {
            Series =
            [
                CreateLineChartSeries(SampleContent.ChargeYardTags.ChannelPath("Delivered power"), "Delivered",
                    "#2F81F7", ChartYAxisSide.Primary, 0),
                CreateLineChartSeries(SampleContent.ChargeYardTags.ChannelPath("Allocation"), "Socket rating",
                    "#484F58", ChartYAxisSide.Primary, 0)
            ],
            WindowSeconds = 600,
            SampleIntervalMs = 1000,
            Retention = new SampleRetention
            {
                Mode = SampleRetentionMode.Duration,
                Seconds = 1800
            },
            Chart = new ChartPresentation
            {
                Title = "What this socket delivered, against what it is rated for",
                PrimaryYAxis = new ChartAxisPresentation
                {
                    Label = "Power",
                    EngineeringUnit = "kW",
                    Min = 0,
                    Max = 25
                },
                Legend = ChartLegendPlacement.Outside,
                Zoom = ChartZoomMode.Navigator
            },
            Toolbox = ChartTool.AreaZoom | ChartTool.ResetZoom | ChartTool.ManualScale
                | ChartTool.SavePng | ChartTool.CopyPng | ChartTool.SeriesVisibility
                | ChartTool.Tooltip | ChartTool.Fullscreen | ChartTool.WindowStatistics
                | ChartTool.ReferenceLines
        }, 2));

        return definition;
    }

    /// <summary>
    /// Describes one connection endpoint: the component and anchor it attaches to, its position,
    /// and its role, direction and type.
    /// </summary>
    private sealed record SeededTerminal(
        Guid ComponentId,
        string AnchorId,
        double X,
        double Y,
        DashboardConnectionRole Role,
        DashboardConnectionDirection Direction,
        string Type);
}
