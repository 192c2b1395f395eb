namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// What a button does when pressed, and whether a chart window rolls or retains its samples.
/// </summary>
public enum ButtonAction
{
    WriteValue = 0,
    CommandPoint = 1,
    OpenDashboard = 2,
    RunLogicAction = 3,
}

public enum ChartWindowMode
{
    Rolling = 0,
    Retained = 1,
}
