using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>Base for shares and proportions: each part is shown as a share
/// of the whole, never a level.</summary>
public abstract class CategoricalChartComponentViewModel : ComponentViewModel
{
    private const int ShareDecimals = 1;

    private CategoricalChartProperties _categorical;
    private string? _readingNotice;
    private bool _read;

    /// <summary>The drawing this model arranges.</summary>
    protected abstract string DrawingKey { get; }

    /// <summary>Writes the authored categorical properties into the
    /// component's persisted JSON payload.</summary>
    protected abstract void PersistCategorical(CategoricalChartProperties categorical);

    /// <summary>The configured parts.</summary>
    public ObservableCollection<CategoryRowViewModel> Categories { get; } = [];

    /// <summary>Builds the model from persisted <paramref name="categorical"/> properties.</summary>
    protected CategoricalChartComponentViewModel(
        Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardComponent component,
        ComponentDescriptor descriptor,
        CategoricalChartProperties categorical)
        : base(component, descriptor)
    {
        ArgumentNullException.ThrowIfNull(categorical, nameof(categorical));

        // The format is normalised through ScalarReadout.Numeric on load only. Later Format writes
        // store the authored value as given.
        _categorical = categorical with { Format = ScalarReadout.Numeric(categorical.Format) };
        // A band edit updates the record, raises the change and persists. It goes straight to the
        // record rather than through Write, which skips equal records.
        Bands = new ScaleBandRows(
            categorical.Bands,
            bands => { _categorical = _categorical with { Bands = bands }; OnPropertyChanged(nameof(Bands)); PersistCategorical(_categorical); });
        foreach (CategorySource source in categorical.Categories)
        {
            Categories.Add(Row(source));
        }

        _readingNotice = Notice();
    }

    /// <summary>The value bands watching the measurement.</summary>
    public ScaleBandRows Bands { get; }

    /// <summary>Run title drawn above the drawing.</summary>
    public string Title
    {
        get => _categorical.Title;
        set => Write(_categorical with { Title = value ?? string.Empty });
    }

    /// <summary>Where the legend stands.</summary>
    public ChartLegendPlacement Legend
    {
        get => _categorical.Legend;
        set => Write(_categorical with { Legend = value });
    }

    /// <summary>How slices are arranged.</summary>
    public CategoricalOrder Order
    {
        get => _categorical.Order;
        set => Write(_categorical with { Order = value });
    }

    /// <summary>The buttons this drawing offers. Axes, cursor and brush are
    /// for trends; a slice is not at a moment in time.</summary>
    public static ChartTool OfferedTools =>
        ChartTool.SavePng | ChartTool.CopyPng | ChartTool.Fullscreen;

    /// <summary>The buttons the author chose, limited to what this drawing can offer.</summary>
    public ChartTool Toolbox
    {
        // Masking on read as well hides tools stored in older payloads that this drawing cannot
        // offer, without rewriting them.
        get => _categorical.Toolbox & OfferedTools;
        set
        {
            // Unoffered bits are dropped before comparing, so choosing only unavailable tools is a
            // no-op rather than a persist.
            ChartTool offered = value & OfferedTools;
            if (_categorical.Toolbox == offered)
            {
                return;
            }
            Write(_categorical with { Toolbox = offered });
        }
    }

    /// <summary>Unit printed with each value.</summary>
    public string EngineeringUnit
    {
        get => _categorical.EngineeringUnit;
        set { Write(_categorical with { EngineeringUnit = value ?? string.Empty }); OnPropertyChanged(nameof(HasUnit)); }
    }

    /// <summary>True when a unit is set.</summary>
    public bool HasUnit => _categorical.EngineeringUnit.Length > 0;

    /// <summary>Decimals as authored. Blank leaves the choice to the format;
    /// a typed number is a fixed digit count.</summary>
    public string DecimalsText
    {
        get => _categorical.Decimals?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // The value is taken as 0 to 15 decimals, or blank for none. A rejected entry keeps
            // the stored value and re-raises the change so the field reverts.
            if (!NumericField.TryTakeOptional(value, 0, 15, out int? decimals, out bool typed))
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            // The notice is set before the equality check, so retyping the same number still
            // confirms what was taken.
            Formatted(typed
                ? Say("Categorical_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(decimals!.Value))
                : null);

            // The change is re-raised even when unchanged so the box shows the canonical text,
            // e.g. "02" snaps back to "2".
            if (_categorical.Decimals == decimals)
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            Write(_categorical with { Decimals = decimals });
        }
    }

    /// <summary>Notice about the last decimals entry, or <c>null</c>.</summary>
    public string? FormatNotice => _formatNotice;

    private string? _formatNotice;

    private void Formatted(string? notice)
    {
        if (_formatNotice == notice)
        {
            return;
        }

        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    /// <summary>How each reading is printed.</summary>
    public ScalarDisplayFormat Format
    {
        get => _categorical.Format;
        set => Write(_categorical with { Format = value });
    }

    /// <summary>The unit a duration reading is in before it is printed.</summary>
    public DurationUnit DurationUnit
    {
        get => _categorical.DurationUnit;
        set => Write(_categorical with { DurationUnit = value });
    }

    /// <summary>Adds an empty part for the author to fill in.</summary>
    public void AddCategory()
    {
        Categories.Add(Row(new CategorySource()));
        PersistCategories();
    }

    /// <summary>Removes <paramref name="category"/>.</summary>
    public void RemoveCategory(CategoryRowViewModel category)
    {
        if (category is not null && Categories.Remove(category))
        {
            PersistCategories();
        }
    }

    /// <summary>Reads each part's measurement for the run snapshot.</summary>
    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(addressSpace, nameof(addressSpace));

        bool anyFailure = false;
        foreach (CategoryRowViewModel category in Categories)
        {
            category.Value = Read(addressSpace, category, out bool failed);
            // Only bound parts count as failures. An unbound row also fails in Read, but it is a
            // configuration gap, not a bad reading, so it must not raise the bad-reading report.
            anyFailure |= ComponentViewModel.IsBound(category.Address) && failed;
        }

        // This flag is set once the first live pass has run. Before that, Notice stays quiet about
        // silent parts, which would otherwise all look unread at design time.
        _read = true;
        RefreshNotice();
        ReportBadReading(anyFailure);
    }

    /// <summary>Maps the current values onto the composite's categorical spec.</summary>
    public CategoricalChartSpec BuildCategoricalSpec()
    {
        IReadOnlyList<ScaleBand> bands = ScaleBands.Ordered(_categorical.Bands);

        // Only measured parts come out at all — an unread value has no place
        // on a scale, and a placeholder would read as though the measurement
        // happened to be zero.
        var measured = new List<(CategoryRowViewModel Row, double Value)>(Categories.Count);
        double total = 0d;
        foreach (CategoryRowViewModel category in Categories)
        {
            if (category.Value is not { } amount)
            {
                continue;
            }
            measured.Add((category, amount));
            total += amount;
        }

        // A zero, negative or non-finite sum has no meaningful whole, so every share becomes null
        // rather than a division by zero or a sign-flipped percentage. Example: readings 30 and 10
        // give a whole of 40, shown as shares of 75.0 % and 25.0 %.
        double? whole = double.IsFinite(total) && total > 0 ? total : null;
        var slices = new List<CategoricalChartSlice>(measured.Count);
        foreach ((CategoryRowViewModel category, double amount) in measured)
        {
            slices.Add(new CategoricalChartSlice
            {
                Label      = category.DisplayLabel,
                Value      = amount,
                Text       = Written(amount),
                Share      = whole is { } value ? Percentage(amount / value * 100d) : null,
                ColorHex   = string.IsNullOrWhiteSpace(category.ColorHex) ? null : category.ColorHex,
                Tone       = ScaleBands.Tone(amount, bands),
            });
        }

        return new CategoricalChartSpec
        {
            Title    = string.IsNullOrWhiteSpace(_categorical.Title) ? null : _categorical.Title.Trim(),
            Legend   = _categorical.Legend,
            Slices   = Sorted(slices),
            ValueMin = ValueAxisMin,
            ValueMax = ValueAxisMax,
        };
    }

    /// <summary>The floor of a shown value scale, or null.</summary>
    protected virtual double? ValueAxisMin => null;

    /// <summary>The ceiling of a shown value scale, or null.</summary>
    protected virtual double? ValueAxisMax => null;

    /// <summary>Identity of the result, for the host's cache.</summary>
    public string StateKey
    {
        get
        {
            CategoricalChartSpec spec = BuildCategoricalSpec();
            // The key is rebuilt from the full spec plus the drawing key. Any value, text, share,
            // colour or tone change must alter it, or the host's cache serves an old picture.
            return string.Join(
                '|',
                spec.Title,
                spec.Legend,
                spec.ValueMin,
                spec.ValueMax,
                string.Join(',', spec.Slices.Select(slice => $"{slice.Label}:{slice.Value}:{slice.Text}:{slice.Share}:{slice.ColorHex}:{slice.Tone}")),
                DrawingKey);
        }
    }

    /// <summary>Notice shown beside the drawing, or <c>null</c>.</summary>
    public string? ReadingNotice => _readingNotice;

    /// <summary>True while there is something to report.</summary>
    public bool HasReadingNotice => _readingNotice is not null;

    /// <summary>Stores <paramref name="categorical"/>, raises the change for
    /// the calling property and persists it.</summary>
    private void Write(CategoricalChartProperties categorical, [CallerMemberName] string? name = null)
    {
        // Record equality skips the notification and the persist when nothing changed. The change
        // is raised under the calling property's name via CallerMemberName, so only property
        // setters should call this.
        if (_categorical == categorical)
        {
            return;
        }

        _categorical = categorical;
        OnPropertyChanged(name);
        PersistCategorical(_categorical);
    }

    private CategoryRowViewModel Row(CategorySource source) =>
        new(source) { Edited = PersistCategories, Vocabulary = Vocabulary };

    /// <summary>
    /// Every row edit rewrites the whole category list into the record before persisting. The
    /// notice is then recomputed, because the part count may have changed.
    /// </summary>
    private void PersistCategories()
    {
        _categorical = _categorical with
        {
            Categories = Categories.Select(row => row.ToSource()).ToList(),
        };
        PersistCategorical(_categorical);
        RefreshNotice();
    }

    private static double? Read(ILogicAddressSpace addressSpace, CategoryRowViewModel category, out bool failed)
    {
        LogicPointHandle? point = category.ParsedAddress is not null
            ? addressSpace.Resolve(category.ParsedAddress)
            : null;
        if (point is null)
        {
            failed = true;
            return null;
        }

        // The point is refreshed before its quality is checked, so Good() judges the current
        // reading rather than a stale one.
        point.Refresh();
        if (!point.Good())
        {
            failed = true;
            return null;
        }

        failed = false;
        // A reachable point with good quality but a non-numeric or infinite value is not a
        // failure. It yields null, so the part is left out of the drawing without being reported
        // as bad.
        return ValueConversion.ToReal(point.ReadValue()) is { } amount && double.IsFinite(amount)
            ? amount
            : null;
    }

    /// <summary>Prints one part's measurement the way the formatted drawings
    /// print theirs.</summary>
    private string Written(double value)
    {
        string text = ScalarReadout.Text(value, _categorical.Format, _categorical.DurationUnit, _categorical.Decimals, Localization);
        // The unit is appended only for the plain numeric format. Other formats print their own
        // units.
        return HasUnit && _categorical.Format == ScalarDisplayFormat.Number
            ? text + " " + _categorical.EngineeringUnit
            : text;
    }

    /// <summary>Prints a part's share of the whole to a fixed resolution.</summary>
    private string Percentage(double share) =>
        ScalarReadout.Number(share, ShareDecimals, Localization) + '\u00A0' + '%';

    /// <summary>
    /// The sorts are stable, so equal values keep their configured order. Any other order returns
    /// the configured sequence unchanged.
    /// </summary>
    private IReadOnlyList<CategoricalChartSlice> Sorted(List<CategoricalChartSlice> slices) =>
        _categorical.Order switch
        {
            CategoricalOrder.Ascending => slices.OrderBy(slice => slice.Value).ToList(),
            CategoricalOrder.Descending => slices.OrderByDescending(slice => slice.Value).ToList(),
            _ => slices,
        };

    /// <summary>Re-labels each part's choices once the vocabulary arrives.</summary>
    protected override void WordsArrived()
    {
        foreach (CategoryRowViewModel category in Categories)
        {
            category.Vocabulary = Vocabulary;
        }
        RefreshNotice();
    }

    private void RefreshNotice()
    {
        string? notice = Notice();
        if (notice == _readingNotice)
        {
            return;
        }

        _readingNotice = notice;
        OnPropertyChanged(nameof(ReadingNotice));
        OnPropertyChanged(nameof(HasReadingNotice));
    }

    private string? Notice()
    {
        int total = Categories.Count;
        if (total == 0)
        {
            return Say("Categorical_NothingToCompare");
        }

        // An empty list is reported even before the first read, since it is a configuration state,
        // not a reading state.
        if (!_read)
        {
            return null;
        }

        // A part counts as silent whenever its last value is null. That includes unbound, failed
        // and non-numeric parts alike.
        int silent = Categories.Count(category => category.Value is null);
        if (silent == 0)
        {
            return null;
        }

        if (silent == total)
        {
            return Say("Categorical_NoneReading");
        }

        return silent == 1
            ? Say("Categorical_OneSilent", total)
            : Say("Categorical_ManySilent", silent, total);
    }

    /// <summary>How the legend stands.</summary>
    public static IReadOnlyList<ChartLegendPlacement> LegendPlacements { get; } =
        [.. Enum.GetValues<ChartLegendPlacement>().Distinct()];

    /// <summary>How slices are arranged.</summary>
    public static IReadOnlyList<CategoricalOrder> Orders { get; } =
        Enum.GetValues<CategoricalOrder>();
}
