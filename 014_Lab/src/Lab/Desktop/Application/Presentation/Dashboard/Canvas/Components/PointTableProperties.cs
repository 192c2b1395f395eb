namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A point table: its rows, whether names and units are shown, and how every reading is printed
/// and sized.
/// </summary>
public sealed record PointTableProperties
{
    /// <summary>The rows, in their configured order.</summary>
    public IReadOnlyList<PointRowSource> Points { get; init; } = [];

    /// <summary>Whether the name column is shown.</summary>
    public bool ShowNames { get; init; } = true;

    /// <summary>Whether the unit column is shown.</summary>
    public bool ShowUnits { get; init; } = true;

    /// <summary>How many places to show after the decimal point; null lets the table place them.</summary>
    public int? Decimals { get; init; }

    /// <summary>How many characters to reserve for a reading; null lets the table use its default width.</summary>
    public int? Digits { get; init; }

    /// <summary>The text-size mode.</summary>
    public DisplaySizeMode SizeMode { get; init; }

    /// <summary>The stated size in points, used when SizeMode is Fixed.</summary>
    public int FontSizePoints { get; init; } = 12;

    /// <summary>How the readings are represented.</summary>
    public ScalarDisplayFormat Format { get; init; }

    /// <summary>The unit a duration reading is shown in.</summary>
    public DurationUnit DurationUnit { get; init; }
}
