using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>A box that shows one number, with what the design already knows framed around it: its
/// unit and the smallest, largest and average read over a trailing window.
/// </summary>
/// <param name="component">The placed component.</param>
/// <param name="descriptor">Its catalogue entry.</param>
/// <param name="properties">The decoded contract.</param>
/// <param name="liveSeries">The live-series source, or <see langword="null"/> when no subscription
/// reaches this view — a component that never attached still reads its point on its own.</param>
public sealed class KpiComponentViewModel : ComponentViewModel, IDisplaySizeEditing
{
    /// <summary>
    /// Five seconds is the shortest window the mini-chart may trail.
    /// </summary>
    internal const int MinWindowSeconds = 5;
    // One day: the longest window the mini-chart may trail.
    internal const int MaxWindowSeconds = 86_400;

    /// <summary>Every way the sample keep may be measured.</summary>
    public static IReadOnlyList<SampleRetentionMode> RetentionModes { get; } = Enum.GetValues<SampleRetentionMode>();
    /// <summary>Every shape the mini-chart may take on this box.</summary>
    public static IReadOnlyList<KpiMiniChart> MiniCharts { get; } = Enum.GetValues<KpiMiniChart>();
    /// <summary>Where the box's accent colour is taken from.</summary>
    public static IReadOnlyList<AccentSource> AccentSources { get; } = Enum.GetValues<AccentSource>();

    private readonly ILiveSeriesSource? _liveSeries;
    private KpiProperties _properties;
    private DateTimeOffset _lastReadAt = DateTimeOffset.MinValue;
    private LiveSeriesSnapshot _window = LiveSeriesSnapshot.Empty;
    private double _windowEndSeconds;
    private KpiHistogram _histogram = KpiHistogram.Empty;
    private long _revision;
    private string? _retentionNotice;
    private string? _clampedNotice;
    private string? _frameNotice;
    private string? _accentReading;
    private ILogicAddressSpace? _addressSpace;
    private int? _readingPlaces;
    private string _displayValue = "—";
    private bool _isGood;
    private double? _currentValue;
    private bool _answersInWords;
    private int? _pointPlaces;
    private SemanticTone _tone;
    private string? _stateName;
    private double? _targetValue;
    private double? _minValue;
    private double? _maxValue;
    private double? _avgValue;

    /// <summary>Builds the view-model for this declaration.</summary>
    internal KpiComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        KpiProperties properties,
        ILiveSeriesSource? liveSeries = null)
        : base(component, descriptor)
    {
        _liveSeries = liveSeries;
        // The calculated formats ride the same enum but have no sample to calculate yet — they read the
        // same way as plain decimals.
        _properties = properties with { Format = ScalarReadout.Numeric(properties.Format) };
        Series = new ChartSeriesRowViewModel(properties.Address);
        Bands = new ScaleBandRows(properties.Bands, PersistBands);
        Target = new ScaleTargetField(properties.Target, PersistTarget);
        Attach();
        // The live source's clock is preferred when it exists, so the window lines up with the
        // source's own timeline. Otherwise the wall clock in UTC is used.
        ReadWindow(_liveSeries?.Now ?? DateTimeOffset.UtcNow);
    }

    /// <summary>The address this box shows the newest of, with the retention the saved contract implies.</summary>
    public ChartSeriesRowViewModel Series { get; }

    /// <summary>The element's row — the declared ranges handed down from the component.</summary>
    public ScaleBandRows Bands { get; }

    /// <summary>The labelled reference line — the handed-down draft.</summary>
    public ScaleTargetField Target { get; }

    /// <summary>The declared states of this element, ordered — the same sorted view
    /// <see cref="Tone"/> reads.</summary>
    public IReadOnlyList<ScaleBand> DeclaredBands => ScaleBands.Ordered(_properties.Bands);

    /// <summary>Which runtime variable this box shows, spelled as that address is written.</summary>
    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value) return;
            _properties = _properties with { Address = value };
            Series.Address = value;

            // Resetting the last read time to MinValue makes the next live tick read the new
            // address at once instead of waiting out the rest of the sample interval.
            _lastReadAt = DateTimeOffset.MinValue;
            // Everything the old address showed is cleared before the new one is attached, so the
            // box never shows a value, tone or state name that belonged to the previous point.
            IsGood = false;
            CurrentValue = null;
            DisplayValue = "—";
            Tone = SemanticTone.Neutral;
            // With bound false, a bad-reading report raised for the old address is withdrawn; the
            // next tick reports again if the new address reads badly.
            ReportBadReading(bound: false);
            StateName = null;
            AnswersInWords = false;
            // Forget the places learned from the old point, so the target, statistics and
            // deviation do not keep its precision.
            _pointPlaces = null;
            OnPropertyChanged(nameof(Address));
            PersistProperties(ComponentCatalog.Serialize(_properties));
            // Attach runs after the new address is stored, so the collection grant is declared for
            // the new address and not the old one.
            Attach();
            // The window is read again at once so the mini-chart and statistics drop the old
            // address's samples without waiting for a tick.
            ReadWindow(_liveSeries?.Now ?? DateTimeOffset.UtcNow);
            NotifyStats();
        }
    }

    /// <summary>The unit this box claims for the point it shows — text, not a conversion: nothing
    /// multiplies or converts a value, so a typed unit relabels a number rather than rescaling it.</summary>
    public string EngineeringUnit
    {
        get => _properties.EngineeringUnit;
        set
        {
            if (_properties.EngineeringUnit == value) return;
            _properties = _properties with { EngineeringUnit = value };
            OnPropertyChanged(nameof(EngineeringUnit));
            OnPropertyChanged(nameof(HasUnit));
            OnPropertyChanged(nameof(DisplayReserve));  // the unit the reading gains changes its reach
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Places written after the point, the text the field shows. Empty means follow the plant;
    /// a number is taken between zero and fifteen — the range a double still tells apart.</summary>
    public string DecimalsText
    {
        get => _properties.Decimals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // An unparsable entry is refused and the field is notified so it shows the stored text
            // again. Empty text is taken as null, meaning follow the plant.
            if (!NumericField.TryTakeOptional(value, 0, 15, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            // The range notice is updated before the equality check, so a clamped entry that
            // equals the stored value still tells the designer what was taken.
            Formatted(clamped ? Say("Kpi_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(taken!.Value)) : null);
            if (_properties.Decimals == taken)
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            _properties = _properties with { Decimals = taken };
            OnPropertyChanged(nameof(DecimalsText));

            // The reach the work keeps follows the places written, so the field's own text cannot
            // overflow the number it now shows.
            NotifyDisplay();
            // The statistics are written with the stated decimals, so they must be re-bound
            // whenever the decimals change.
            NotifyStats();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Places before the point, the text the field shows. Empty means the default reach;
    /// a number is taken between one and twenty.</summary>
    public string DigitsText
    {
        get => _properties.Digits?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // Digits run from one to twenty; empty text is taken as null, and Digits then falls
            // back to five.
            if (!NumericField.TryTakeOptional(value, 1, 20, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(DigitsText));
                return;
            }

            Formatted(clamped
                ? Say("Kpi_ReserveTaken", NumericField.Write(1), NumericField.Write(20), NumericField.Write(taken!.Value))
                : null);
            if (_properties.Digits == taken)
            {
                OnPropertyChanged(nameof(DigitsText));
                return;
            }

            _properties = _properties with { Digits = taken };
            OnPropertyChanged(nameof(DigitsText));
            OnPropertyChanged(nameof(Digits));
            // A change in digits changes the room kept, so both the reserve and the overflow flag
            // are notified.
            NotifyDisplay();    // the reach the work keeps for the same number changes with the places
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Places before the point the layout keeps room for — the stated number, else five.</summary>
    public int Digits => Canvas.DisplayReserve.Digits(_properties.Digits, 5);

    /// <summary>How this companion's size is set.</summary>
    public DisplaySizeMode SizeMode
    {
        get => _properties.SizeMode;
        set
        {
            if (_properties.SizeMode == value) return;
            _properties = _properties with { SizeMode = value };
            OnPropertyChanged(nameof(SizeMode));
            OnPropertyChanged(nameof(UsesStatedSize));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the component box supplies a size.</summary>
    public bool UsesStatedSize => _properties.SizeMode == DisplaySizeMode.Fixed;

    /// <summary>The stated size the stack reads, kept between 9 and 144 points.</summary>
    public int StatedSizePoints => Math.Clamp(_properties.FontSizePoints, 9, 144);

    /// <summary>The stated size, the text the field shows.</summary>
    public string FontSizeText
    {
        get => _properties.FontSizePoints.ToString(CultureInfo.InvariantCulture);
        set
        {
            // The font size is clamped at entry, and StatedSizePoints clamps it again, so a saved
            // contract holding an out-of-range size still lays out between 9 and 144.
            if (!NumericField.TryTake(value, 9, 144, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(FontSizeText));
                return;
            }

            Formatted(clamped ? Say("Kpi_SizeTaken", NumericField.Write(9), NumericField.Write(144), NumericField.Write(taken)) : null);
            if (_properties.FontSizePoints == taken)
            {
                OnPropertyChanged(nameof(FontSizeText));
                return;
            }

            _properties = _properties with { FontSizePoints = taken };
            OnPropertyChanged(nameof(FontSizeText));
            OnPropertyChanged(nameof(StatedSizePoints));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The layout's estimate of the writing beside the number — its unit, and the places and
    /// sign the format keeps.</summary>
    public double DisplayReserve => Canvas.DisplayReserve.ForReading(_properties.Format, Digits, WrittenDecimals(_properties.Decimals), _properties.EngineeringUnit);

    /// <summary>The writing's width alone, without the unit.</summary>
    public double StatisticReserve => Canvas.DisplayReserve.ForReading(_properties.Format, Digits, WrittenDecimals(_properties.Decimals), null);

    /// <summary>Whether the current reading's written form reaches past the room the designer kept for
    /// this component — the whole number's places and the places written after the point, plus a sign.</summary>
    public bool DisplayOverflows => !AnswersInWords && Canvas.DisplayReserve.NumberOverflows(DisplayValue, Digits, WrittenDecimals(_readingPlaces));

    private void NotifyDisplay()
    {
        OnPropertyChanged(nameof(DisplayReserve));
        OnPropertyChanged(nameof(DisplayOverflows));
    }

    /// <summary>What a number field took from a figure out of its range, said above the strip.</summary>
    public string? FormatNotice => _formatNotice;
    private string? _formatNotice;
    private void Formatted(string? notice)
    {
        if (_formatNotice == notice) return;
        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    /// <summary>How many seconds the mini-chart reaches back, as the field types it.</summary>
    public string WindowSecondsText
    {
        get => _properties.WindowSeconds.ToString(CultureInfo.InvariantCulture);
        set
        {
            // The window is bounded by MinWindowSeconds and MaxWindowSeconds: five seconds up to
            // one day.
            if (!NumericField.TryTake(value, MinWindowSeconds, MaxWindowSeconds, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(WindowSecondsText));
                return;
            }

            Framed(clamped ? Say("Kpi_WindowTaken", NumericField.Write(MinWindowSeconds), NumericField.Write(MaxWindowSeconds), NumericField.Write(taken)) : null);
            if (taken == _properties.WindowSeconds)
            {
                OnPropertyChanged(nameof(WindowSecondsText));
                return;
            }

            _properties = _properties with { WindowSeconds = taken };
            OnPropertyChanged(nameof(WindowSecondsText));
            PersistProperties(ComponentCatalog.Serialize(_properties));
            // A new window changes what collection must keep, so the grant is declared again. The
            // picture itself is re-cut on the next read.
            Attach();
        }
    }

    /// <summary>How often the reading is taken, in milliseconds, as the field types it — bounded to a
    /// tenth of a second through an hour.</summary>
    public string SampleIntervalText
    {
        get => _properties.SampleIntervalMs.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, 100, 3_600_000, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(SampleIntervalText));
                return;
            }

            Framed(clamped ? Say("Kpi_CadenceTaken", NumericField.Write(100), NumericField.Write(3_600_000), NumericField.Write(taken)) : null);
            if (taken == _properties.SampleIntervalMs)
            {
                OnPropertyChanged(nameof(SampleIntervalText));
                return;
            }

            _properties = _properties with { SampleIntervalMs = taken };
            OnPropertyChanged(nameof(SampleIntervalText));
            PersistProperties(ComponentCatalog.Serialize(_properties));
            Attach();
        }
    }

    /// <summary>How the sample keep is measured — by duration or by sample count.</summary>
    public SampleRetentionMode RetentionMode
    {
        get => _properties.Retention.Mode;
        set
        {
            if (_properties.Retention.Mode == value) return;
            WriteRetention(_properties.Retention with { Mode = value });
            OnPropertyChanged(nameof(RetainsDuration));
            OnPropertyChanged(nameof(RetainsSamples));
        }
    }

    /// <summary>
    /// Exactly one of these two is true for the two retention modes, and the keep fields are shown
    /// by them.
    /// </summary>
    public bool RetainsDuration => _properties.Retention.Mode == SampleRetentionMode.Duration;
    public bool RetainsSamples => _properties.Retention.Mode == SampleRetentionMode.Samples;

    /// <summary>The keep's duration, in whole seconds, as the field types it.</summary>
    public string RetentionSecondsText
    {
        get => _properties.Retention.Seconds.ToString(CultureInfo.InvariantCulture);
        set
        {
            // A retention duration runs from five seconds to one week.
            if (!NumericField.TryTake(value, 5, 604_800, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(RetentionSecondsText));
                return;
            }

            // The retention notice is kept aside rather than shown at once: an unchanged value
            // shows it directly, and a changed one passes it through WriteRetention together with
            // the new keep.
            var notice = clamped ? Say("Kpi_RetentionSecondsTaken", NumericField.Write(5), NumericField.Write(604_800), NumericField.Write(taken)) : null;
            if (taken == _properties.Retention.Seconds)
            {
                Clamped(notice);
                OnPropertyChanged(nameof(RetentionSecondsText));
                return;
            }

            WriteRetention(_properties.Retention with { Seconds = taken }, notice);
        }
    }

    /// <summary>The keep's sample count, as the field types it.</summary>
    public string RetentionSamplesText
    {
        get => _properties.Retention.Samples.ToString(CultureInfo.InvariantCulture);
        set
        {
            // A sample count keep runs from two to 20000 samples.
            if (!NumericField.TryTake(value, 2, 20000, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(RetentionSamplesText));
                return;
            }

            // The upper bound is described in time at the current sample interval, so the notice
            // says how long 20000 samples last, not just the count.
            var notice = clamped ? Say("Kpi_RetentionSamplesTaken", 2, LiveSeriesBudget.Describe(20000, _properties.SampleIntervalMs, Words), NumericField.Write(taken)) : null;
            if (taken == _properties.Retention.Samples)
            {
                Clamped(notice);
                OnPropertyChanged(nameof(RetentionSamplesText));
                return;
            }

            WriteRetention(_properties.Retention with { Samples = taken }, notice);
        }
    }

    /// <summary>What a field typed that the contract could not keep, said under its row.</summary>
    private void Clamped(string? notice)
    {
        if (_clampedNotice == notice) return;
        _clampedNotice = notice;
        OnPropertyChanged(nameof(RetentionNotice));
        OnPropertyChanged(nameof(HasRetentionNotice));
    }

    private void Framed(string? notice)
    {
        if (_frameNotice != notice) { _frameNotice = notice; OnPropertyChanged(nameof(FrameNotice)); OnPropertyChanged(nameof(HasFrameNotice)); }
    }

    private void WriteRetention(SampleRetention retention, string? clamped = null)
    {
        _properties = _properties with { Retention = retention };
        Clamped(clamped);
        OnPropertyChanged(nameof(RetentionSecondsText));
        OnPropertyChanged(nameof(RetentionSamplesText));
        PersistProperties(ComponentCatalog.Serialize(_properties));
        // Retention changes what collection keeps, so the grant is taken again and the notice it
        // hands back replaces the old one.
        Attach();
    }

    protected override void WordsArrived()
    {
        base.WordsArrived();
        // The grant's notice is text in the current language. Clearing it lets Attach raise it
        // again in the new words, even if the grant itself is unchanged.
        _retentionNotice = null;    // the grant is re-taken in words, its notice too
        Attach();
    }

    /// <summary>The keep the box was granted, described beside the fields — or the none-kept words when
    /// nothing is kept.</summary>
    public string RetentionSummary => Series.Collected is { GrantedSamples: > 0 } taken
        ? Say("Kpi_Keeping", LiveSeriesBudget.Describe(taken.GrantedSamples, _properties.SampleIntervalMs, Words))
        : Say("Kpi_KeepingNothing");

    /// <summary>Whether the box shows the smallest value read over the window.</summary>
    public bool ShowMin
    {
        get => _properties.ShowMin;
        set
        {
            if (_properties.ShowMin == value) return;
            _properties = _properties with { ShowMin = value };
            OnPropertyChanged(nameof(ShowMin));
            OnPropertyChanged(nameof(HasStats));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the box shows the largest value read over the window.</summary>
    public bool ShowMax
    {
        get => _properties.ShowMax;
        set
        {
            if (_properties.ShowMax == value) return;
            _properties = _properties with { ShowMax = value };
            OnPropertyChanged(nameof(ShowMax));
            OnPropertyChanged(nameof(HasStats));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the box shows the average over the window.</summary>
    public bool ShowAvg
    {
        get => _properties.ShowAvg;
        set
        {
            if (_properties.ShowAvg == value) return;
            _properties = _properties with { ShowAvg = value };
            OnPropertyChanged(nameof(ShowAvg));
            OnPropertyChanged(nameof(HasStats));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the box shows the deviation of the reading from the target.</summary>
    public bool ShowDelta
    {
        get => _properties.ShowDelta;
        set
        {
            if (_properties.ShowDelta == value) return;
            _properties = _properties with { ShowDelta = value };
            OnPropertyChanged(nameof(ShowDelta));
            OnPropertyChanged(nameof(WritesDelta));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>How the reading writes its digits. The statistics read the same way.</summary>
    public ScalarDisplayFormat Format
    {
        get => _properties.Format;
        set
        {
            if (_properties.Format == value) return;
            _properties = _properties with { Format = value };
            OnPropertyChanged(nameof(Format));
            NotifyStats();
            // Format affects both the written text and the width it needs, so the statistics and
            // the reserve are notified together.
            NotifyDisplay();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The unit the duration format reads the tag's seconds in.</summary>
    public DurationUnit DurationUnit
    {
        get => _properties.DurationUnit;
        set
        {
            if (_properties.DurationUnit == value) return;
            _properties = _properties with { DurationUnit = value };
            OnPropertyChanged(nameof(DurationUnit));
            NotifyStats();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>What the mini-chart over the number shows.</summary>
    public KpiMiniChart MiniChart
    {
        get => _properties.MiniChart;
        set
        {
            if (_properties.MiniChart == value) return;
            _properties = _properties with { MiniChart = value };
            OnPropertyChanged(nameof(MiniChart));
            OnPropertyChanged(nameof(HasMiniChart));
            OnPropertyChanged(nameof(DrawsHistogram));
            PersistProperties(ComponentCatalog.Serialize(_properties));

            // The histogram is cut from the sample keep, so the first one asked for needs reading.
            ReadWindow(_liveSeries?.Now ?? DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Whether a mini-chart is drawn at all.</summary>
    public bool HasMiniChart => _properties.MiniChart != KpiMiniChart.None;

    /// <summary>Whether the shape set by <see cref="MiniChart"/> is the histogram.</summary>
    public bool DrawsHistogram => _properties.MiniChart == KpiMiniChart.Histogram;

    /// <summary>How many bars the histogram cuts the kept sample into, as the field types it.</summary>
    public string HistogramBinsText
    {
        get => _properties.HistogramBins.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, 2, 40, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(HistogramBinsText));
                return;
            }

            Clamped(clamped ? Say("Kpi_BinsTaken", NumericField.Write(2), NumericField.Write(40), NumericField.Write(taken)) : null);
            if (taken == _properties.HistogramBins)
            {
                OnPropertyChanged(nameof(HistogramBinsText));
                return;
            }

            _properties = _properties with { HistogramBins = taken };
            OnPropertyChanged(nameof(HistogramBinsText));
            OnPropertyChanged(nameof(HistogramBins));
            PersistProperties(ComponentCatalog.Serialize(_properties));
            // A new bin count changes the cut, so the histogram is rebuilt at once instead of
            // waiting for a tick.
            ReadWindow(_liveSeries?.Now ?? DateTimeOffset.UtcNow);
        }
    }

    /// <summary>How many of the newest kept samples the histogram counts, as the field types it.</summary>
    public string HistogramSamplesText
    {
        get => _properties.HistogramSamples.ToString(CultureInfo.InvariantCulture);
        set
        {
            if (!NumericField.TryTake(value, 2, 20000, out var taken, out var clamped))
            {
                OnPropertyChanged(nameof(HistogramSamplesText));
                return;
            }

            Clamped(clamped ? Say("Kpi_HistogramSamplesTaken", NumericField.Write(2), NumericField.Write(20000), NumericField.Write(taken)) : null);
            if (taken == _properties.HistogramSamples)
            {
                OnPropertyChanged(nameof(HistogramSamplesText));
                return;
            }

            _properties = _properties with { HistogramSamples = taken };
            OnPropertyChanged(nameof(HistogramSamplesText));
            OnPropertyChanged(nameof(HistogramSamples));
            PersistProperties(ComponentCatalog.Serialize(_properties));
            ReadWindow(_liveSeries?.Now ?? DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Where the accent ink is taken from.</summary>
    public AccentSource Accent
    {
        get => _properties.AccentSource;
        set
        {
            if (_properties.AccentSource == value) return;
            _properties = _properties with { AccentSource = value };
            OnPropertyChanged(nameof(Accent));
            OnPropertyChanged(nameof(HasAccentColor));
            OnPropertyChanged(nameof(HasAccentAddress));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the accent reads from the two written colours.</summary>
    public bool HasAccentColor => Accent == AccentSource.Color;
    /// <summary>Whether the accent reads from the address named below.</summary>
    public bool HasAccentAddress => Accent == AccentSource.Address;

    /// <summary>The accent as the light theme shows it.</summary>
    public string AccentColorLight
    {
        get => _properties.AccentColorLight;
        set
        {
            // Text that is not a readable colour is dropped silently, and the stored colour is
            // kept.
            if (!TryReadColor(value, out var color) || _properties.AccentColorLight == color) return;
            _properties = _properties with { AccentColorLight = color };
            OnPropertyChanged(nameof(AccentColorLight));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The accent as the dark theme shows it.</summary>
    public string AccentColorDark
    {
        get => _properties.AccentColorDark;
        set
        {
            if (!TryReadColor(value, out var color) || _properties.AccentColorDark == color) return;
            _properties = _properties with { AccentColorDark = color };
            OnPropertyChanged(nameof(AccentColorDark));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The address the accent reads from.</summary>
    public string AccentAddress
    {
        get => _properties.AccentAddress;
        set
        {
            if (_properties.AccentAddress == value) return;
            _properties = _properties with { AccentAddress = value };
            OnPropertyChanged(nameof(AccentAddress));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The accent ink for the theme asked — composition holds it, the canvas asks.</summary>
    public string? AccentInk(bool dark) => _properties.AccentSource switch
    {
        AccentSource.Color => dark ? _properties.AccentColorDark : _properties.AccentColorLight,
        AccentSource.Address => _accentReading,
        _ => null,
    };

    /// <summary>The window in seconds — what the mini-chart draws across, read from the stated
    /// properties.</summary>
    public int WindowSeconds => _properties.WindowSeconds;
    /// <summary>how many buckets the histogram cuts the kept sample into.</summary>
    public int HistogramBins => _properties.HistogramBins;
    /// <summary>how many of the newest kept samples the histogram counts.</summary>
    public int HistogramSamples => _properties.HistogramSamples;

    /// <summary>The mini-chart's picture, trimmed to its window, the empty snapshot before one read.</summary>
    public LiveSeriesSnapshot Window => _window;
    /// <summary>The trailing edge of the window on the Unix-seconds timeline.</summary>
    public double WindowEndSeconds => _windowEndSeconds;

    /// <summary>
    /// What the histogram draws — the empty histogram before one window read.
    /// </summary>
    public KpiHistogram Histogram => _histogram;

    /// <summary>The labels below the histogram, one per bin, as the range it covers — a single value
    /// when both ends write the same.</summary>
    public IReadOnlyList<string> HistogramLabels
    {
        get
        {
            var h = _histogram;
            // Before the first window read, or with the histogram off, there are no bins and so no
            // labels.
            if (h.Bins == 0) return Array.Empty<string>();
            var labels = new string[h.Bins];
            for (var i = 0; i < labels.Length; i++)
            {
                var low = Write(h.LowerBound(i));
                var high = Write(h.UpperBound(i));
                // Both ends are written in the box's own format, so a narrow bin whose bounds
                // round to the same text shows a single value.
                labels[i] = low == high ? low : low + " – " + high;
            }
            return labels;
        }
    }

    /// <summary>What the histogram's own field says under it: that nothing has been read yet, that one
    /// value was read, or how many values the cut took.</summary>
    public string HistogramCaption
    {
        get
        {
            var total = _histogram.Total;
            // Total counts the samples the histogram took, so the caption says none, one or many
            // in the same terms as the bars.
            return total switch
            {
                0 => Say("Kpi_HistogramNone"),
                1 => Say("Kpi_HistogramOne"),
                _ => Say("Kpi_HistogramMany", ScalarReadout.Number(total, 0, Localization)),
            };
        }
    }

    /// <summary>Counts window reads — the bump that repaints the window picture and the histogram.</summary>
    public long Revision => _revision;

    /// <summary>What the contract kept for this box, in words, once something had to be kept short of
    /// what was asked for. Null while the keep is taken as it was asked.</summary>
    public string? RetentionNotice => _clampedNotice ?? _retentionNotice;
    /// <summary>Whether the designer must be told about the keep.</summary>
    public bool HasRetentionNotice => RetentionNotice != null;

    public string? FrameNotice => _frameNotice;
    public bool HasFrameNotice => _frameNotice != null;

    /// <summary>Whether the statistics row reads at all — collapsed when no statistic is shown.</summary>
    public bool HasStats => ShowMin || ShowMax || ShowAvg;

    /// <summary>Whether this reading carries a unit — spelled so the work places nothing empty.</summary>
    public bool HasUnit => EngineeringUnit.Length > 0;

    /// <summary>Whether the point last read cleanly.</summary>
    public bool IsGood { get => _isGood; private set => SetField(ref _isGood, value); }

    /// <summary>The newest good sample, or <see langword="null"/> when nothing placeable has been read.</summary>
    public double? CurrentValue { get => _currentValue; private set { if (SetField(ref _currentValue, value)) { OnPropertyChanged(nameof(Delta)); OnPropertyChanged(nameof(DeltaText)); } } }

    /// <summary>The newest sample written the way this box is set to write it, or an em dash when no
    /// placeable value has been read. A stored string, so a reader never re-formats it.</summary>
    public string DisplayValue
    {
        get => _displayValue;
        // The overflow flag depends on the written text, so it is raised again whenever that text
        // changes.
        private set { if (SetField(ref _displayValue, value)) OnPropertyChanged(nameof(DisplayOverflows)); }
    }

    /// <summary>Whether the newest reading arrived as words rather than a number — a label is written as
    /// it stands, and the layout's number-shaped estimate does not apply to it.</summary>
    public bool AnswersInWords { get => _answersInWords; private set { if (SetField(ref _answersInWords, value)) OnPropertyChanged(nameof(DisplayOverflows)); } }

    /// <summary>Which band range the current value sits in.</summary>
    public SemanticTone Tone { get => _tone; private set => SetField(ref _tone, value); }

    /// <summary>The named band the current value falls in, or null when the element declares no names
    /// for the band or none has been read.</summary>
    public string? StateName { get => _stateName; private set => SetField(ref _stateName, value); }

    /// <summary>Whether any declared state carries a name.</summary>
    public bool NamesStates => ScaleBands.Names(_properties.Bands);

    /// <summary>The resolved target; <see langword="null"/> when the target is unbound or off-catalog.</summary>
    public double? TargetValue { get => _targetValue; private set { if (SetField(ref _targetValue, value)) { OnPropertyChanged(nameof(TargetText)); OnPropertyChanged(nameof(Delta)); OnPropertyChanged(nameof(DeltaText)); } } }

    /// <summary>Whether the box writes the deviation — only when it is shown and a target is set.</summary>
    public bool WritesDelta => _properties.ShowDelta && _properties.Target.Source != ScaleTargetSource.None;

    /// <summary>Current value minus target; <see langword="null"/> when either is absent.</summary>
    public double? Delta => CurrentValue is { } current && TargetValue is { } target ? current - target : null;

    /// <summary>The deviation written the way this box is set to write it, with a plus sign when
    /// positive; an em dash when either the reading or the target is absent.</summary>
    public string DeltaText => Delta is { } delta ? (delta > 0 ? "+" : string.Empty) + WriteInReadingPlaces(delta) : "—";

    /// <summary>The resolved target written the way this box is set to write it, or an em dash when the
    /// target is unbound or off-catalog.</summary>
    public string TargetText => TargetValue is { } target ? WriteInReadingPlaces(target) : "—";

    /// <summary>The window minimum written the way this box is set to write it, or an em dash when
    /// the window holds nothing placeable.</summary>
    public string MinText => _minValue is { } min ? WriteInReadingPlaces(min) : "—";

    /// <summary>The window maximum written the way this box is set to write it, or an em dash when
    /// the window holds nothing placeable.</summary>
    public string MaxText => _maxValue is { } max ? WriteInReadingPlaces(max) : "—";

    /// <summary>The window average written with the box's own decimals setting rather than the
    /// reading's places, or an em dash when the window holds nothing placeable.</summary>
    public string AvgText => _avgValue is { } avg ? Write(avg) : "—";

    /// <summary>One tick of the live scheduler: at the sample interval reads the point, the window and
    /// the target against the address space.</summary>
    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        _addressSpace = addressSpace;
        // Attach runs on every tick, before the interval check, so a name that starts resolving in
        // the freshly offered address space gets its grant as soon as possible.
        Attach();
        // The scheduler may tick faster than the sample interval; a read is taken only once at
        // least SampleIntervalMs has passed since the last one. _lastReadAt starts at MinValue, so
        // the first tick after construction or an address change always reads.
        if ((now - _lastReadAt).TotalMilliseconds < _properties.SampleIntervalMs) return;
        _lastReadAt = now;

        object? reading = null;
        var bad = true;
        // An address that fails to parse or to resolve leaves reading null and bad true. Only a
        // bound address reports a bad reading, so an empty address line never raises one.
        if (Series.ParsedAddress is { } parsed && addressSpace.Resolve(parsed) is { } point)
        {
            point.Refresh();
            bad = !point.Good();
            reading = bad ? null : PointPicture.Reading(point, Vocabulary);
        }

        // The window is read before the reading is judged, so the statistics stay current even on
        // a tick whose own reading is bad.
        ReadWindow(_liveSeries?.Now ?? now);

        // Written yields null for a reading with nothing placeable. That drives IsGood, and it is
        // why the em dash replaces the display value.
        var good = Written(reading);
        IsGood = good != null;
        ReportBadReading(IsBound(_properties.Address) && bad);
        CurrentValue = Placeable(reading);
        // Places and word-ness are learned only from a good reading. A bad tick keeps the last
        // learned places, so the target and statistics do not jump in precision.
        if (good != null) Learn(reading);
        // The places here use the stated decimals for the overflow check. _pointPlaces, learned
        // without them, feeds WriteInReadingPlaces.
        _readingPlaces = ValueReadout.Places(reading, _properties.Decimals);
        DisplayValue = good ?? "—";
        // Tone and state name are worked out from CurrentValue, so a non-finite or missing reading
        // always falls to whatever the bands give for null.
        Tone = ScaleBands.Tone(CurrentValue, _properties.Bands);
        StateName = ScaleBands.Name(CurrentValue, _properties.Bands);

        // The target and the accent are read again on each sampled tick. A target edited in
        // PersistTarget shows its resolved value only from the next read.
        TargetValue = ScaleTargets.Resolve(_properties.Target, addressSpace);
        _accentReading = AccentInks.Read(_properties.AccentSource, _properties.AccentAddress, addressSpace);
    }

    /// <summary>Reads the window picture, trimmed to this box's own <see cref="WindowSeconds"/>, and the
    /// histogram when the mini-chart asks for one. Bumps <see cref="Revision"/> unconditionally.</summary>
    private void ReadWindow(DateTimeOffset at)
    {
        // Milliseconds divided by 1000.0 keeps sub-second precision on the Unix-seconds timeline.
        // For example, 1_700_000_000_500 ms becomes 1_700_000_000.5 s, and a 60 s window then
        // starts at 1_699_999_940.5.
        _windowEndSeconds = at.ToUnixTimeMilliseconds() / 1000.0;
        // The window picture is cut from the box's own WindowSeconds, so two boxes on one address
        // can trail different spans.
        _window = Series.Snapshot(_windowEndSeconds - _properties.WindowSeconds);

        // The one read the collection already kept for this address, cut to the sample keep's extent.
        _histogram = _properties.MiniChart == KpiMiniChart.Histogram
            ? KpiHistogram.Of(Series.Snapshot(), _properties.HistogramBins, _properties.HistogramSamples)
            : KpiHistogram.Empty;

        // The revision is bumped on every read, even when nothing changed, so the window and
        // histogram views always repaint after a read.
        _revision++;

        // Stats are window-wide, so they refresh on every read — even when the reading itself is bad.
        RecomputeStats();

        OnPropertyChanged(nameof(WindowEndSeconds));
        OnPropertyChanged(nameof(Window));
        OnPropertyChanged(nameof(Histogram));
        OnPropertyChanged(nameof(HistogramLabels));
        OnPropertyChanged(nameof(HistogramCaption));
        OnPropertyChanged(nameof(Revision));
        NotifyStats();
    }

    /// <summary>Takes — or re-takes — the sample this box's interval and keep ask collection for, and
    /// shows the notice the grant hands back.</summary>
    private void Attach()
    {
        // With no live-series source there is nothing to declare; the box still reads its own
        // point on each tick.
        if (_liveSeries == null) return;

        var summary = RetentionSummary;
        string? notice = null;

        // A named address only: an empty line takes nothing, a well-formed name that resolves to
        // nothing stays unheld until it does.
        if (!IsBound(_properties.Address)) Series.Collected = null;
        else if (Series.Collected is not null || Names(Series))
        {
            // Declaring again with the same component id re-takes the grant with the current
            // interval, keep and window, so every setter that changes those calls Attach.
            var grant = _liveSeries.Declare(LiveSeriesDeclarations.From(Component.Id, _properties.Address, _properties));
            Series.Collected = grant;
            notice = grant.Notice(Words);
        }

        // The grant's notice is raised only when it changes, so repeated Attach calls on each live
        // tick send no property changes while nothing differs.
        if (notice != _retentionNotice) { _retentionNotice = notice; OnPropertyChanged(nameof(RetentionNotice)); OnPropertyChanged(nameof(HasRetentionNotice)); }
        if (RetentionSummary != summary) OnPropertyChanged(nameof(RetentionSummary));
    }

    /// <summary>Whether collection should be taken on this series — before an address space is offered
    /// the name is not questioned.</summary>
    private bool Names(ChartSeriesRowViewModel series)
        => _addressSpace is null || (series.ParsedAddress is { } address && _addressSpace.Resolve(address) is not null);

    /// <summary>Recomputes the minimum, maximum and average from the finite samples the already-cut
    /// window picture holds. Null when the window holds nothing placeable.</summary>
    private void RecomputeStats()
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        var sum = 0.0;
        var count = 0;
        foreach (var value in _window.Ys)
        {
            // NaN and infinities are skipped so one bad sample cannot poison the minimum, maximum
            // or average. For example, samples 2, NaN, 4 give min 2, max 4 and average 3.
            if (!double.IsFinite(value)) continue;
            if (value < min) min = value;
            if (value > max) max = value;
            sum += value;
            count++;
        }

        // When no finite sample is held, the starting infinities are never shown; each statistic
        // becomes null and is written as an em dash.
        _minValue = count > 0 ? min : null;
        _maxValue = count > 0 ? max : null;
        _avgValue = count > 0 ? sum / count : null;
    }

    /// <summary>Writes a value in the box's format, duration unit and decimals setting.</summary>
    private string Write(double value) => ScalarReadout.Text(value, _properties.Format, _properties.DurationUnit, _properties.Decimals, Localization);

    /// <summary>Writes a value — the target, a statistic, the deviation — the way the reading itself
    /// writes: the stated decimals, else the places the reading settled to.</summary>
    private string WriteInReadingPlaces(double value) => ScalarReadout.Text(value, _properties.Format, _properties.DurationUnit, _properties.Decimals ?? _pointPlaces, Localization);

    /// <summary>Notes what the reading says about the screen beside it — whether it answered in words
    /// where the box's other numbers answer in figures, and the places its own writing carries.</summary>
    private void Learn(object? reading)
    {
        AnswersInWords = !ValueReadout.IsNumber(reading);

        var places = ValueReadout.Places(reading, null);
        // The place-dependent texts are notified only when the learned places change, so steady
        // readings cause no re-binding.
        if (places == _pointPlaces) return;
        _pointPlaces = places;
        OnPropertyChanged(nameof(MinText));
        OnPropertyChanged(nameof(MaxText));
        OnPropertyChanged(nameof(DeltaText));
        OnPropertyChanged(nameof(TargetText));
    }

    /// <summary>The reading written the way the designer set this box to show it, or null when it
    /// carries nothing placeable.</summary>
    private string? Written(object? reading) => ValueReadout.Formatted(reading, _properties.Format, _properties.DurationUnit, _properties.Decimals, Localization);

    /// <summary>A finite number the reading converts to, or null when nothing placeable is held.</summary>
    private static double? Placeable(object? reading) => ValueConversion.ToReal(reading) is { } number && double.IsFinite(number) ? number : null;

    // ── Writebacks through ScaleBandRows / ScaleTargetField ───────────────────

    private void PersistBands(IReadOnlyList<ScaleBand> bands)
    {
        _properties = _properties with { Bands = bands };
        // The band rows and the sorted view both read _properties.Bands, so both are notified
        // after every edit.
        OnPropertyChanged(nameof(Bands));
        OnPropertyChanged(nameof(DeclaredBands));
        OnPropertyChanged(nameof(NamesStates));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    private void PersistTarget(ScaleTarget target)
    {
        _properties = _properties with { Target = target };
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(WritesDelta));
        PersistProperties(ComponentCatalog.Serialize(_properties));
        // The resolved value is left as it is here — the live tick repopulates it.
    }

    /// <summary>Notifies the statistics-row bindings this component writes.</summary>
    private void NotifyStats()
    {
        OnPropertyChanged(nameof(MinText));
        OnPropertyChanged(nameof(MaxText));
        OnPropertyChanged(nameof(AvgText));
        OnPropertyChanged(nameof(DeltaText));
        OnPropertyChanged(nameof(TargetText));
    }
}
