using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>The stored settings of a banner over every standing alarm.</summary>
public sealed record AlarmBannerProperties
{
    /// <summary>
    /// The editor clamps to MinMaxRows..MaxMaxRows, so a banner always has room for at least one
    /// row.
    /// </summary>
    public const int DefaultMaxRows = 20;
    public const int MinMaxRows = 1;
    public const int MaxMaxRows = 200;

    /// <summary>How the ladder renders.</summary>
    public AlarmBannerPresentation Presentation { get; init; }

    /// <summary>The least severe priority that is still shown and counted.</summary>
    public AlarmPriority MinimumPriority { get; init; } = AlarmPriority.Low;

    /// <summary>How many rows may be listed.</summary>
    public int MaxRows { get; init; } = DefaultMaxRows;

    /// <summary>Whether an operator may acknowledge an alarm from the banner.</summary>
    public bool ShowAcknowledgement { get; init; } = true;

    /// <summary>Whether a <see cref="AlarmBannerPresentation.List" /> banner names the per-priority breakdown as well as the rows.</summary>
    public bool ShowSeverityBreakdown { get; init; }
}
