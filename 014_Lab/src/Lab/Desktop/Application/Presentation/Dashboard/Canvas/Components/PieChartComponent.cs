namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Pie ring shape, what pie labels show and where they sit; None comes last, so a default label
/// shows the name.
/// </summary>
public enum PieChartRing
{
    Pie = 0,
    Doughnut = 1,
    HalfDoughnut = 2,
}

public enum PieLabelContent
{
    Name = 0,
    Value = 1,
    Percent = 2,
    ValueAndPercent = 3,
    None = 4,
}

public enum PieLabelPlacement
{
    Outside = 0,
    Inside = 1,
}
