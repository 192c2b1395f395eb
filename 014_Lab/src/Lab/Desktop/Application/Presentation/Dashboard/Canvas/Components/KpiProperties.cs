namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>The normalised, UI-facing <c>opc_kpi</c> settings, after parsing.</summary>
public sealed record KpiProperties
{
    /// <summary>How many bins the distribution strip uses when none is declared.</summary>
    public const int DefaultHistogramBins = 10;

    /// <summary>How many recent readings the distribution strip is drawn from, when none is declared.</summary>
    public const int DefaultHistogramSamples = 120;

    /// <summary>The accent the figure uses when nothing declared in this document resolved one.</summary>
    public const string DefaultAccentColor = "#5470C6";

    /// <summary>
    /// Empty until a binding address is parsed; it is not checked for validity here.
    /// </summary>
    public string Address { get; init; } = string.Empty;

    public string EngineeringUnit { get; init; } = string.Empty;

    /// <summary>Declared decimal places; <c>null</c> means "ask the binding".</summary>
    public int? Decimals { get; init; }

    /// <summary>Declared total digits; <c>null</c> means "ask the binding".</summary>
    public int? Digits { get; init; }

    public DisplaySizeMode SizeMode { get; init; }

    /// <summary>
    /// Defaults to 12 points when no size is declared.
    /// </summary>
    public int FontSizePoints { get; init; } = 12;

    /// <summary>
    /// The live window length in seconds; together with SampleIntervalMs the defaults give 120
    /// samples per window, matching DefaultHistogramSamples.
    /// </summary>
    public int WindowSeconds { get; init; } = 60;

    public int SampleIntervalMs { get; init; } = 500;

    public SampleRetention Retention { get; init; } = new();

    /// <summary>
    /// Min and max are shown by default, average and delta are not.
    /// </summary>
    public bool ShowMin { get; init; } = true;

    public bool ShowMax { get; init; } = true;

    public bool ShowAvg { get; init; }

    public bool ShowDelta { get; init; }

    /// <summary>
    /// The struct default applies when no chart is declared, unlike the reference-typed settings
    /// that carry explicit initialisers.
    /// </summary>
    public KpiMiniChart MiniChart { get; init; }

    /// <summary>How many bins the distribution strip uses.</summary>
    public int HistogramBins { get; init; } = DefaultHistogramBins;

    /// <summary>How many recent readings the strip is drawn from.</summary>
    public int HistogramSamples { get; init; } = DefaultHistogramSamples;

    /// <summary>How the number is rendered.</summary>
    public ScalarDisplayFormat Format { get; init; }

    /// <summary>Which unit an engineering-unit <c>s</c> is scaled to under <see cref="ScalarDisplayFormat.Duration"/>.</summary>
    public DurationUnit DurationUnit { get; init; }

    /// <summary>The colour bands the active value is compared against, sorted by threshold.</summary>
    public IReadOnlyList<ScaleBand> Bands { get; init; } = [];

    /// <summary>Where the optional target marker sits, or off when it is absent or unusable.</summary>
    public ScaleTarget Target { get; init; } = new();

    /// <summary>Where the accent comes from; the colours it resolves to sit beside it.</summary>
    public AccentSource AccentSource { get; init; }

    /// <summary>Declared accent under the light theme.</summary>
    public string AccentColorLight { get; init; } = DefaultAccentColor;

    /// <summary>Declared accent under the dark theme.</summary>
    public string AccentColorDark { get; init; } = DefaultAccentColor;

    /// <summary>
    /// Server node a secondary series reads. Empty is "none".
    /// </summary>
    public string AccentAddress { get; init; } = string.Empty;
}
