using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>A slider on a drawn dashboard: the person arms a value on the declared travel, snapped to its stops, and
/// sends it to the point. The declared travel is checked against the point's own limits and any mismatch is noted.</summary>
public sealed class SliderComponentViewModel : CommandComponentViewModel
{
    private SliderProperties _properties;
    private LogicAddress? _parsedAddress;
    private object? _target;
    private double? _reading;
    private bool _writing;

    // The notice shown when a typed decimals figure was carried into range; null where nothing was carried.
    private string? _formatNotice;

    // Whether the last refresh produced a usable reading.
    private bool _isGood;

    /// <summary>
    /// The armed value, null while nothing is armed. Take clamps it, so once set it lies on the
    /// travel.
    /// </summary>
    private double? _pending;

    internal SliderComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor, SliderProperties properties)
        : base(component, descriptor)
    {
        _properties = properties;
        // A null parse leaves the slider unbound, and UpdateLive then resolves no point.
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        Reviewed();
    }

    /// <summary>The point the slider watches and writes, as the logic address form parses it.</summary>
    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value) return;
            _properties = _properties with { Address = value };
            _parsedAddress = LogicAddress.TryParse(value);

            // A new point: forget the old point's target and reading, drop any arming, and review the travel again.
            _target = null;
            _reading = null;
            // The target is already cleared here, so the review that follows sees no tag limits
            // until the next refresh binds the new point.
            Disarm();
            ReviewLimits();
            OnPropertyChanged(nameof(Address));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Where the travel ends on the low side.</summary>
    public string MinimumText
    {
        get => Write(_properties.Minimum);
        set
        {
            // An unreadable or unchanged figure still raises the change, so the field redraws the
            // stored bound and the typed text is dropped.
            if (!TryReadBound(value, out var bound) || bound == _properties.Minimum) { OnPropertyChanged(nameof(MinimumText)); return; }
            _properties = _properties with { Minimum = bound };
            OnPropertyChanged(nameof(MinimumText));
            OnPropertyChanged(nameof(Minimum));
            // Reviewed disarms, since a stop armed on the old travel may not lie on the new one.
            Reviewed();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Where the travel ends on the high side.</summary>
    public string MaximumText
    {
        get => Write(_properties.Maximum);
        set
        {
            if (!TryReadBound(value, out var bound) || bound == _properties.Maximum) { OnPropertyChanged(nameof(MaximumText)); return; }
            _properties = _properties with { Maximum = bound };
            OnPropertyChanged(nameof(MaximumText));
            OnPropertyChanged(nameof(Maximum));
            Reviewed();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The travel between stops.</summary>
    public string StepText
    {
        get => Write(_properties.Step);
        set
        {
            if (!TryReadStep(value, out var step) || step == _properties.Step) { OnPropertyChanged(nameof(StepText)); return; }
            _properties = _properties with { Step = step };
            OnPropertyChanged(nameof(StepText));
            OnPropertyChanged(nameof(Step));
            Reviewed();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>How many decimal places values are shown to; empty sets none.</summary>
    public string DecimalsText
    {
        get => _properties.Decimals?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // The figure is held to 0–15. Carried means it was pulled into that range, and then
            // taken holds the carried figure.
            if (!NumericField.TryTakeOptional(value, 0, 15, out var taken, out var carried))
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }
            Formatted(carried
                ? Say("Slider_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(taken!.Value))
                : null);
            // The notice is set before this check, so an out-of-range entry that carries to the
            // current value still shows it.
            if (_properties.Decimals == taken) { OnPropertyChanged(nameof(DecimalsText)); return; }
            _properties = _properties with { Decimals = taken };
            OnPropertyChanged(nameof(DecimalsText));
            // Decimals change only the wording, so the arming is kept and only the texts are
            // redrawn.
            OnPropertyChanged(nameof(PendingText));
            OnPropertyChanged(nameof(SendText));
            OnPropertyChanged(nameof(SendCaptions));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Where the travel ends on the low side.</summary>
    public double Minimum => _properties.Minimum;

    /// <summary>Where the travel ends on the high side.</summary>
    public double Maximum => _properties.Maximum;

    /// <summary>The travel between stops.</summary>
    public double Step => _properties.Step;

    /// <summary>Whether the declared bounds leave a finite travel to drive.</summary>
    public bool HasTravel => double.IsFinite(_properties.Maximum - _properties.Minimum) && _properties.Maximum > _properties.Minimum;

    /// <summary>The notice on a decimals figure carried into range; null where nothing was carried.</summary>
    public string? FormatNotice => _formatNotice;

    private void Formatted(string? notice)
    {
        if (_formatNotice == notice) return;
        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    private string _editNotice = string.Empty;
    private string _limitsNotice = string.Empty;

    /// <summary>What the declared travel and step leave wrong: no travel, or a step that misses the high end; empty where
    /// all is well.</summary>
    public string EditNotice
    {
        get => _editNotice;
        private set { if (SetField(ref _editNotice, value)) OnPropertyChanged(nameof(HasEditNotice)); }
    }

    /// <summary>Whether there is an edit notice.</summary>
    public bool HasEditNotice => _editNotice.Length > 0;

    /// <summary>The notice on a declared travel that runs past the point's own limits; empty where the travel stays within
    /// them.</summary>
    public string LimitsNotice
    {
        get => _limitsNotice;
        private set { if (SetField(ref _limitsNotice, value)) OnPropertyChanged(nameof(HasLimitsNotice)); }
    }

    /// <summary>Whether there is a limits notice.</summary>
    public bool HasLimitsNotice => _limitsNotice.Length > 0;

    /// <summary>Whether the last refresh produced a usable reading of the point.</summary>
    public bool IsGood
    {
        get => _isGood;
        private set => SetField(ref _isGood, value);
    }

    private string _currentValueDisplay = "—";

    /// <summary>The reading of the point in words.</summary>
    public string CurrentValueDisplay
    {
        get => _currentValueDisplay;
        private set => SetField(ref _currentValueDisplay, value);
    }

    /// <summary>The stop the handle is armed at, if any.</summary>
    public double? Pending => _pending;

    /// <summary>Whether a value is armed and waits for the key that writes it.</summary>
    public bool IsArmed => _pending is not null;

    /// <summary>The armed value in words — empty while nothing is armed.</summary>
    public string PendingText => _pending is { } value ? Text(value) : string.Empty;

    /// <summary>The send action in words: the armed value by name, or the plain action where nothing is armed.</summary>
    public string SendText => _pending is { } value ? Say("Slider_SetValue", Text(value)) : Say("Slider_Set");

    /// <summary>The captions the send button may show, so it can reserve the width of the widest: the plain action and the
    /// action at both ends of the travel.</summary>
    public IReadOnlyList<string> SendCaptions =>
    [
        Say("Slider_Set"),
        Say("Slider_SetValue", Text(_properties.Minimum)),
        Say("Slider_SetValue", Text(_properties.Maximum)),
    ];

    /// <summary>Where the handle stands — the armed stop, else the point's reading, but only while that reading lies within
    /// the travel; otherwise no handle is drawn.</summary>
    public double? HandlePosition => _pending ?? OnTheTrack(_reading);

    private double? OnTheTrack(double? reading) =>
        reading is { } value && value >= _properties.Minimum && value <= _properties.Maximum ? value : null;

    /// <summary>Arms the control at the stop nearest a value, replacing any stop not yet sent.</summary>
    public void Arm(double value) => Take(value, onAStop: true);

    /// <summary>Arms the control where the handle stands, without snapping it to a stop.</summary>
    public void Hold()
    {
        // HandlePosition is null when nothing is armed and the reading lies off the travel, so
        // Hold then does nothing.
        if (HandlePosition is { } held) Take(held, onAStop: false);
    }

    private void Take(double value, bool onAStop)
    {
        if (!HasTravel || !double.IsFinite(value)) return;
        // Hold skips the stops but is still clamped to the travel.
        var taken = onAStop ? Snap(value) : PointCommand.Tidy(Math.Clamp(value, _properties.Minimum, _properties.Maximum));
        // Arming the value already armed raises no change.
        if (_pending is { } pending && pending == taken) return;
        _pending = taken;
        Armed();
    }

    /// <summary>Drops the control back to where the point stands, clearing the arming.</summary>
    public void Disarm()
    {
        if (_pending is not { } pending) return;
        _pending = null;
        Armed();
    }

    /// <summary>Whether the armed stop may be sent: nothing is going out, the person may operate, a stop is armed, a runtime
    /// is present and the point is writable.</summary>
    public bool CanSend() => !_writing && CanOperate && _pending is { } && Runtime is not null && ToggleComponentViewModel.IsWritable(_target);

    /// <summary>The point's target as the last refresh resolved it.</summary>
    protected override object? CurrentAuthorizationTarget => _target;

    /// <summary>Writes the armed value and lifts the arming where the point took it.</summary>
    public async Task SendAsync()
    {
        // Judged against the target the arming was checked against.
        var target = _target;
        // The target is copied before the await, so the write goes to the target that was
        // authorized even if a refresh replaces it meanwhile.
        if (_pending is not { } value || !AuthorizeDispatch(target) || Runtime is not { } runtime) return;
        // While this is set CanSend is false, so a second send cannot start before the first ends.
        _writing = true;
        try
        {
            if (await PointCommand.WriteAsync(runtime, target, value, Words, Vocabulary, StationDecimal.Of(Localization)) is { } refusal)
            {
                SetFeedback(refusal, true);
                return;
            }
            // Only an accepted write disarms. A refusal or a failure keeps the arming so it can be
            // sent again.
            Disarm();
            SetFeedback(Say("Command_ValueWritten", Text(value)), false);
        }
        catch (Exception exception)
        {
            SetFeedback(FailureText(exception, null), true);
        }
        finally
        {
            _writing = false;
        }
    }

    /// <summary>The screen's refresh: binds the point, reads its current reading, and reviews the travel's room.</summary>
    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(addressSpace);
        ExpireStaleFeedback(now);

        // The target is cleared on every refresh, so an address that no longer resolves leaves
        // nothing to write to.
        _target = null;
        double? reading = null;
        var bad = true;
        if (_parsedAddress is { } address && addressSpace.Resolve(address) is { } point)
        {
            point.Refresh();
            _target = point.Target;
            var good = point.Good();
            bad = !good;
            reading = good ? ValueConversion.ToReal(point.ReadValue()) : null;
            // A reading that converts to NaN or infinity counts as no reading, though the point is
            // not counted bad.
            reading = reading is { } value && double.IsFinite(value) ? value : null;
        }

        _reading = reading;
        ReviewLimits();
        IsGood = reading is not null;
        // A bad point is reported only where IsBound accepts the address.
        ReportBadReading(IsBound(_properties.Address) && bad);
        CurrentValueDisplay = reading is { } taken ? Text(taken) : "—";

        // The handle follows the reading while nothing is armed, so it is redrawn on every refresh.
        OnPropertyChanged(nameof(HandlePosition));
    }

    private void Armed()
    {
        OnPropertyChanged(nameof(Pending));
        OnPropertyChanged(nameof(IsArmed));
        OnPropertyChanged(nameof(PendingText));
        OnPropertyChanged(nameof(SendText));
        OnPropertyChanged(nameof(HandlePosition));
    }

    private double Snap(double value)
    {
        var clamped = Math.Clamp(value, _properties.Minimum, _properties.Maximum);
        // A step that is not positive and finite leaves the value clamped but not snapped.
        if (!(_properties.Step > 0) || !double.IsFinite(_properties.Step)) return PointCommand.Tidy(clamped);

        // Stops are counted from the low end; the handle goes to the nearest one, never past the last whole stop.
        var stops = Math.Round((clamped - _properties.Minimum) / _properties.Step, MidpointRounding.AwayFromZero);
        // With Minimum 0, Maximum 10 and Step 4, a value of 10 gives 2.5 stops, which rounds away
        // to 3 and so 12. The last stop then pulls it back to 8.
        return PointCommand.Tidy(Math.Clamp(_properties.Minimum + stops * _properties.Step, _properties.Minimum, LastStop()));
    }

    /// <summary>The highest stop on the travel: the high end where the steps divide the travel evenly, else the last whole
    /// step below it.</summary>
    private double LastStop()
    {
        var whole = (_properties.Maximum - _properties.Minimum) / _properties.Step;
        // The tolerance absorbs binary rounding. With 0 to 0.3 by 0.1 the division gives
        // 2.9999999999999996, which is taken as 3, so the high end stays a stop.
        var divisions = Math.Abs(whole - Math.Round(whole)) < 1e-9 ? Math.Round(whole) : Math.Floor(whole);
        return _properties.Minimum + divisions * _properties.Step;
    }

    /// <summary>
    /// Newly arrived words change the notices' text, so the travel is reviewed again.
    /// </summary>
    protected override void WordsArrived() => Reviewed();

    /// <summary>Recomputes against the declared travel: disarms (a stop taken on another travel is one this travel never
    /// offered), re-reviews the range, and says what the step misses.</summary>
    private void Reviewed()
    {
        // Disarm runs before the notices are rebuilt, so nothing stays armed while they are
        // recomputed.
        Disarm();
        OnPropertyChanged(nameof(HasTravel));
        OnPropertyChanged(nameof(SendCaptions));
        EditNotice = Reviewing();
        ReviewLimits();
    }

    /// <summary>Checks the declared travel against the point's own limits, wherever it has any, and sets the limits notice
    /// (empty where the travel stays within them).</summary>
    private void ReviewLimits()
    {
        var belowTag = TagLimits.Minimum(_target);
        var aboveTag = TagLimits.Maximum(_target);
        // Without a usable step the high end itself is the furthest the handle reaches.
        var arrowEnd = double.IsFinite(_properties.Step) && _properties.Step > 0
            ? LastStop()
            : _properties.Maximum;
        // The far end is compared tidied, matching the values Snap hands out. Without travel no
        // limits notice is raised.
        LimitsNotice = HasTravel && ((belowTag is { } above && _properties.Minimum < above)
                                     || (aboveTag is { } below && PointCommand.Tidy(arrowEnd) > below))
            ? Say("Slider_TravelPastLimits", TagLimits.Band(belowTag, aboveTag, Words, StationDecimal.Of(Localization)))
            : string.Empty;
    }

    /// <summary>What is wrong with the declared travel, for the notice the screen draws beside the handle.</summary>
    private string Reviewing()
    {
        if (!HasTravel) return Say("Slider_NoTravel");
        var divisions = (_properties.Maximum - _properties.Minimum) / _properties.Step;
        // This uses the same 1e-9 tolerance as LastStop, so the notice and the stops agree on
        // whether the step fits the travel.
        if (Math.Abs(divisions - Math.Round(divisions)) < 1e-9) return string.Empty;

        var lastStop = LastStop();
        return Say("Slider_StepMisses", Text(PointCommand.Tidy(lastStop)), Text(_properties.Maximum));
    }

    private string Text(double value) => ScalarReadout.Number(value, _properties.Decimals, Localization);
    private static string Write(double value) => value.ToString("0.###############", CultureInfo.InvariantCulture);

    private static bool TryReadBound(string? text, out double bound) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out bound) && double.IsFinite(bound);

    /// <summary>Reads the step where it is above zero.</summary>
    private static bool TryReadStep(string? text, out double step) =>
        TryReadBound(text, out step) && step > 0;

    protected override (DisplaySizeMode Mode, int FontSize) SizeDeclaration
    {
        get => (_properties.SizeMode, _properties.FontSizePoints);
        set
        {
            _properties = _properties with { SizeMode = value.Mode, FontSizePoints = value.FontSize };
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }
}
