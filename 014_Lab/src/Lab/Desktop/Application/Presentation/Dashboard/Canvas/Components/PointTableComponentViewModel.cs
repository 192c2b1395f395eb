/*
 * Drives a dashboard table of live points: rows are built from the stored point sources, only the
 * first 50 are drawn, and each live update resolves, reads and formats the value of every drawn
 * row. Display settings live in one immutable PointTableProperties record, and each setter
 * replaces it, raises the changed and dependent properties and persists the serialized record. Row
 * edits, additions and removals rebuild the Points list from Rows through PersistPoints.
 * RefreshDrawn must follow any change to Rows so that the drawn array and the counts agree.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using ReserveMeasure = Lab.Desktop.Application.Presentation.Dashboard.Canvas.DisplayReserve;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public sealed class PointTableComponentViewModel : ComponentViewModel, IDisplaySizeEditing
{
    private PointTableProperties _properties;
    private string? _formatNotice;
    private string? _editNotice;
    /// <summary>
    /// Snapshot of at most the first 50 rows; live updates and the unit reserve use it, not Rows.
    /// </summary>
    private PointTableRowViewModel[] _drawn = [];

    public ObservableCollection<PointTableRowViewModel> Rows { get; } = [];

    internal PointTableComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor, PointTableProperties properties)
        : base(component, descriptor)
    {
        // The stored format is normalized through ScalarReadout.Numeric, while the rows come from
        // the Points list as stored.
        _properties = properties with { Format = ScalarReadout.Numeric(properties.Format) };
        foreach (var source in properties.Points)
        {
            Rows.Add(Row(source));
        }
        // Builds the drawn snapshot once, after all stored rows are added.
        RefreshDrawn();
    }

    public IReadOnlyList<PointTableRowViewModel> Drawn => _drawn;

    public bool HasRows => _drawn.Length > 0;

    public string EmptyText => Say("PointTable_Empty");

    /// <summary>
    /// Stored points can exceed the drawn limit, e.g. 53 rows give 3 hidden.
    /// </summary>
    public int HiddenRowCount => Rows.Count - _drawn.Length;

    public bool HasHiddenRows => HiddenRowCount > 0;

    /// <summary>
    /// One hidden row has its own message; two or more pass the count into the text.
    /// </summary>
    public string HiddenRowText => HiddenRowCount switch
    {
        <= 0 => string.Empty,
        1 => Say("PointTable_HiddenOne"),
        var remaining => Say("PointTable_HiddenMany", remaining),
    };

    public bool ShowNames
    {
        get
        {
            return _properties.ShowNames;
        }

        set
        {
            if (_properties.ShowNames == value)
            {
                return;
            }

            _properties = _properties with { ShowNames = value };
            OnPropertyChanged(nameof(ShowNames));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public bool ShowUnits
    {
        get
        {
            return _properties.ShowUnits;
        }

        set
        {
            if (_properties.ShowUnits == value)
            {
                return;
            }

            _properties = _properties with { ShowUnits = value };
            OnPropertyChanged(nameof(ShowUnits));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string DecimalsText
    {
        get
        {
            return _properties.Decimals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        set
        {
            // Rejected text raises the change so bindings read back the stored value; accepted
            // text that had to be clamped to 0–15 is reported through a notice naming the range
            // and the value taken.
            if (!NumericField.TryTakeOptional(value, 0, 15, out var number, out var clamped))
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            // An accepted unclamped entry clears any earlier format notice, even when the value
            // itself is unchanged.
            Formatted(clamped ? Say("PointTable_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(number!.Value)) : null);
            if (_properties.Decimals == number)
            {
                // Raised even with no change, so text that parsed to the stored value is shown
                // again in its stored form.
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            _properties = _properties with { Decimals = number };
            OnPropertyChanged(nameof(DecimalsText));
            OnPropertyChanged(nameof(DisplayReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string DigitsText
    {
        get
        {
            return _properties.Digits?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        set
        {
            if (!NumericField.TryTakeOptional(value, 1, 20, out var number, out var clamped))
            {
                OnPropertyChanged(nameof(DigitsText));
                return;
            }

            Formatted(clamped ? Say("PointTable_ReserveTaken", NumericField.Write(1), NumericField.Write(20), NumericField.Write(number!.Value)) : null);
            if (_properties.Digits == number)
            {
                OnPropertyChanged(nameof(DigitsText));
                return;
            }

            _properties = _properties with { Digits = number };
            OnPropertyChanged(nameof(DigitsText));
            OnPropertyChanged(nameof(Digits));
            OnPropertyChanged(nameof(DisplayReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// Passes 5 to ReserveMeasure.Digits together with the optional setting.
    /// </summary>
    public int Digits => ReserveMeasure.Digits(_properties.Digits, 5);

    /// <summary>
    /// Combines the format, the digit reserve and the decimals as written by WrittenDecimals to
    /// size the value column.
    /// </summary>
    public double DisplayReserve => ReserveMeasure.ForReading(_properties.Format, Digits, WrittenDecimals(_properties.Decimals), null);

    public bool ReadsWords => _drawn.Any(row => row.ReadsText);

    /// <summary>
    /// Width of the widest unit among drawn rows; 0 when none has a unit.
    /// </summary>
    public double UnitReserve
    {
        get
        {
            var widest = 0d;
            foreach (var row in _drawn)
            {
                if (!string.IsNullOrEmpty(row.EngineeringUnit))
                {
                    widest = Math.Max(widest, ReserveMeasure.ForText(row.EngineeringUnit));
                }
            }

            return widest;
        }
    }

    public DisplaySizeMode SizeMode
    {
        get
        {
            return _properties.SizeMode;
        }

        set
        {
            if (_properties.SizeMode == value)
            {
                return;
            }

            _properties = _properties with { SizeMode = value };
            OnPropertyChanged(nameof(SizeMode));
            OnPropertyChanged(nameof(UsesStatedSize));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public bool UsesStatedSize => _properties.SizeMode == DisplaySizeMode.Fixed;

    /// <summary>
    /// Clamped so an out-of-range stored size still draws within 9–144, e.g. 200 draws as 144.
    /// </summary>
    public int StatedSizePoints => Math.Clamp(_properties.FontSizePoints, 9, 144);

    public string FontSizeText
    {
        get
        {
            return _properties.FontSizePoints.ToString(CultureInfo.InvariantCulture);
        }

        set
        {
            if (!NumericField.TryTake(value, 9, 144, out var number, out var clamped))
            {
                OnPropertyChanged(nameof(FontSizeText));
                return;
            }

            Formatted(clamped ? Say("PointTable_SizeTaken", NumericField.Write(9), NumericField.Write(144), NumericField.Write(number)) : null);
            if (_properties.FontSizePoints == number)
            {
                OnPropertyChanged(nameof(FontSizeText));
                return;
            }

            _properties = _properties with { FontSizePoints = number };
            OnPropertyChanged(nameof(FontSizeText));
            OnPropertyChanged(nameof(StatedSizePoints));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string? FormatNotice => _formatNotice;

    /// <summary>
    /// Shared by the decimals, digits and font size setters, so only the latest entry's notice
    /// stays.
    /// </summary>
    private void Formatted(string? notice)
    {
        if (_formatNotice == notice)
        {
            return;
        }

        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    public ScalarDisplayFormat Format
    {
        get
        {
            return _properties.Format;
        }

        set
        {
            if (_properties.Format == value)
            {
                return;
            }

            _properties = _properties with { Format = value };
            OnPropertyChanged(nameof(Format));
            OnPropertyChanged(nameof(DisplayReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public DurationUnit DurationUnit
    {
        get
        {
            return _properties.DurationUnit;
        }

        set
        {
            if (_properties.DurationUnit == value)
            {
                return;
            }

            _properties = _properties with { DurationUnit = value };
            OnPropertyChanged(nameof(DurationUnit));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// The same ceiling of 50 as the drawn limit, so added rows are always drawn.
    /// </summary>
    public bool CanAddPoint => Rows.Count < 50;

    public void AddPoint()
    {
        if (!CanAddPoint)
        {
            Capped(Say("PointTable_AtTheCeiling", NumericField.Write(50)));
            return;
        }

        // A successful add or remove clears the ceiling notice.
        Capped(null);
        Rows.Add(Row(new()));
        RefreshDrawn();
        PersistPoints();
    }

    public void RemovePoint(PointTableRowViewModel? row)
    {
        // A null row or one not in Rows is ignored with nothing persisted.
        if (row is null || !Rows.Remove(row))
        {
            return;
        }
        Capped(null);
        RefreshDrawn();
        PersistPoints();
    }

    public string? EditNotice => _editNotice;

    public bool HasEditNotice => _editNotice is not null;

    private void Capped(string? notice)
    {
        if (_editNotice == notice)
        {
            return;
        }
        _editNotice = notice;
        OnPropertyChanged(nameof(EditNotice));
        OnPropertyChanged(nameof(HasEditNotice));
    }

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(addressSpace);
        var bound = false;
        // Sampled before the loop because Show can change each row's ReadsText; the change is
        // raised only when the aggregate flips.
        var wordsArrived = ReadsWords;
        foreach (var row in _drawn)
        {
            Show(row, Reading(addressSpace, row, out var failed));
            // Only failures on rows whose address IsBound count toward the bad-reading report.
            bound |= IsBound(row.Address) && failed;
        }
        if (ReadsWords != wordsArrived)
        {
            OnPropertyChanged(nameof(ReadsWords));
        }
        ReportBadReading(bound);
    }

    private object? Reading(ILogicAddressSpace addressSpace, PointTableRowViewModel row, out bool failed)
    {
        // An unparsed address or an unresolved handle counts as a failure with no value.
        var handle = row.ParsedAddress is not null ? addressSpace.Resolve(row.ParsedAddress) : null;
        if (handle is null)
        {
            failed = true;
            return null;
        }
        // Refresh comes before Good, so the quality check applies to the newly read value; bad
        // quality yields null.
        handle.Refresh();
        failed = !handle.Good();
        return failed ? null : PointPicture.Reading(handle, Vocabulary);
    }

    private void Show(PointTableRowViewModel row, object? value)
    {
        var formatted = ValueReadout.Formatted(value, _properties.Format, _properties.DurationUnit, _properties.Decimals, Localization);
        if (formatted is null)
        {
            // An unformattable value clears the row's text, keeps its current ReadsText and marks
            // no overflow.
            row.Show(null, row.ReadsText, false);
            return;
        }

        // Non-numbers are shown as text and never overflow; numbers are checked against the digit
        // reserve using the decimals this value actually shows.
        var bydigit = !ValueReadout.IsNumber(value);
        row.Show(formatted, bydigit, !bydigit && ReserveMeasure.NumberOverflows(formatted, Digits, WrittenDecimals(ValueReadout.Places(value, _properties.Decimals))));
    }

    private PointTableRowViewModel Row(PointRowSource source)
    {
        // Each row gets PersistPoints as its Edited callback, so a cell edit rewrites the whole
        // Points list.
        return new(source) { Edited = PersistPoints, Vocabulary = Vocabulary };
    }

    /// <summary>
    /// Every row gets the new vocabulary, including hidden ones, so they are current when they
    /// become drawn.
    /// </summary>
    protected override void WordsArrived()
    {
        foreach (var row in Rows)
        {
            row.Vocabulary = Vocabulary;
        }
    }

    private void PersistPoints()
    {
        // Serializes all Rows, including those beyond the drawn 50, and refreshes UnitReserve
        // since units may have changed.
        _properties = _properties with { Points = [.. Rows.Select(row => row.ToSource())] };
        OnPropertyChanged(nameof(UnitReserve));
        PersistProperties(ComponentCatalog.Serialize(_properties));
    }

    private void RefreshDrawn()
    {
        // Takes the first 50 rows and raises every count and flag derived from the snapshot.
        _drawn = [.. Rows.Take(50)];
        OnPropertyChanged(nameof(Drawn));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(CanAddPoint));
        OnPropertyChanged(nameof(HiddenRowCount));
        OnPropertyChanged(nameof(HasHiddenRows));
        OnPropertyChanged(nameof(HiddenRowText));
        OnPropertyChanged(nameof(UnitReserve));
    }
}
