/*
 * Lets the user nudge a numeric point up or down by a fixed step, kept within optional minimum and
 * maximum edges and the target's limits. Each text setter parses the entry, swaps the immutable
 * StepKeysProperties record for a `with` copy and persists the serialized record; a rejected entry
 * only re-raises the property change, so the field shows the stored value again. UpdateLive
 * resolves the cached address on each tick and records the target and a finite reading, and
 * CanStep and StepAsync use both. Until UpdateLive has produced a reading, stepping does nothing.
 * Rapid clicks are gathered into a pending count and written by one loop.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

public sealed class StepKeysComponentViewModel : CommandComponentViewModel
{
    private StepKeysProperties _properties;
    /// <summary>
    /// Parsed once per Address change rather than on every tick; null when the text does not parse,
    /// and then UpdateLive resolves nothing.
    /// </summary>
    private LogicAddress? _parsedAddress;

    /// <summary>
    /// Target and reading come from the last UpdateLive and are null until an address resolves to a
    /// good, finite value.
    /// </summary>
    private object? _target;
    private double? _reading;
    /// <summary>
    /// Net clicks not yet written, counted up for positive directions and down for negative ones.
    /// </summary>
    private int _pendingSteps;
    private bool _writing;
    private string? _formatNotice;
    private string _editNotice = string.Empty;

    internal StepKeysComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        StepKeysProperties properties)
        : base(component, descriptor)
    {
        _properties = properties;
        _parsedAddress = LogicAddress.TryParse(properties.Address);
        // Sets the wrong-order notice from the loaded edges before any edit.
        Reviewed();
    }

    public string Address
    {
        get => _properties.Address;
        set
        {
            if (_properties.Address == value)
            {
                return;
            }

            _properties = _properties with { Address = value };
            _parsedAddress = LogicAddress.TryParse(value);
            // Dropping the old target and reading keeps CanStep false until the next UpdateLive
            // resolves the new address, so a value from the old point is never stepped.
            _target = null;
            _reading = null;

            OnPropertyChanged(nameof(Address));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string StepText
    {
        get => Write(_properties.Step);
        set
        {
            // A step must be finite and above zero, so "0", "-1" or "abc" are rejected and the
            // field shows the stored step again.
            if (!TryReadStep(value, out var step) || step == _properties.Step)
            {
                OnPropertyChanged(nameof(StepText));
                return;
            }

            _properties = _properties with { Step = step };
            OnPropertyChanged(nameof(StepText));
            OnPropertyChanged(nameof(Step));

            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Blank deletes the edge.</summary>
    public string MinimumText
    {
        get => Write(_properties.Minimum);
        set
        {
            if (!TryReadEdge(value, out var edge) || _properties.Minimum == edge)
            {
                OnPropertyChanged(nameof(MinimumText));
                return;
            }

            _properties = _properties with { Minimum = edge };
            OnPropertyChanged(nameof(MinimumText));
            // The edges changed, so the wrong-order notice is worked out again.
            Reviewed();

            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string MaximumText
    {
        get => Write(_properties.Maximum);
        set
        {
            if (!TryReadEdge(value, out var edge) || _properties.Maximum == edge)
            {
                OnPropertyChanged(nameof(MaximumText));
                return;
            }

            _properties = _properties with { Maximum = edge };
            OnPropertyChanged(nameof(MaximumText));
            Reviewed();

            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string DecimalsText
    {
        get => _properties.Decimals is { } value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        set
        {
            // The entry is held to 0–15; when taken is set, a notice names that range and the
            // value kept.
            if (!NumericField.TryTakeOptional(value, 0, 15, out int? decimals, out bool taken))
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            // The notice is set before the equality check, so it still updates or clears when the
            // stored value does not change.
            Formatted(taken ? Say("StepKeys_DecimalsTaken", NumericField.Write(0), NumericField.Write(15), NumericField.Write(decimals!.Value)) : null);

            if (_properties.Decimals == decimals)
            {
                OnPropertyChanged(nameof(DecimalsText));
                return;
            }

            _properties = _properties with { Decimals = decimals };
            OnPropertyChanged(nameof(DecimalsText));

            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public double Step => _properties.Step;

    /// <summary>The notice given when the decimals entry was adjusted, or null.</summary>
    public string? FormatNotice => _formatNotice;

    private void Formatted(string? notice)
    {
        if (_formatNotice == notice)
        {
            return;
        }

        _formatNotice = notice;
        OnPropertyChanged(nameof(FormatNotice));
    }

    /// <summary>
    /// Wrong-order range — a note, never a refusal. Read from current edges,
    /// so it comes and goes as the numbers do.
    /// </summary>
    public string EditNotice
    {
        get => _editNotice;
        private set
        {
            if (SetField(ref _editNotice, value))
            {
                OnPropertyChanged(nameof(HasEditNotice));
            }
        }
    }

    public bool HasEditNotice => _editNotice.Length > 0;

    /// <summary>
    /// True only with an operable runtime, a writable target, a reading, and a step that moves the
    /// value; with reading 10, Maximum 10 and direction +1, Hold returns 10, so the key is
    /// disabled.
    /// </summary>
    public bool CanStep(int direction)
    {
        var target = CanOperate ? Runtime : null;
        return direction != 0
            && target is not null
            && ToggleComponentViewModel.IsWritable(_target)
            && _reading is { } reading
            && Hold(_target, reading, reading + direction * _properties.Step, direction) != reading;
    }

    /// <summary>
    /// Authorised against the same writable name CanStep gates on.
    /// </summary>
    protected override object? CurrentAuthorizationTarget => _target;

    public async Task StepAsync(int direction)
    {
        var target = _target;
        if (direction is 0 || !AuthorizeDispatch(target) || Runtime is not { } runtime || _reading is not { } reading)
        {
            return;
        }

        // Clicks made while a write is running only add to the count, which the running loop picks
        // up.
        _pendingSteps += direction;
        if (_writing)
        {
            return;
        }

        _writing = true;
        try
        {
            // Each queued batch starts from the last value written, not from a reading that may
            // not have caught up yet.
            double? toCommit = reading;
            while (_pendingSteps != 0)
            {
                // The count is taken and zeroed before the await, so clicks during the write form
                // the next batch; with step 0.5 from 2, three queued clicks give one write of 3.5,
                // and +2 then -1 net to a single step up.
                var count = _pendingSteps;
                _pendingSteps = 0;

                var next = Hold(target, toCommit!.Value, toCommit.Value + count * _properties.Step, Math.Sign(count));
                if (next != toCommit)
                {
                    // Authorization is checked again before each write, since it may have changed
                    // during an earlier await.
                    if (!AuthorizeDispatch(target))
                    {
                        _pendingSteps = 0;
                        return;
                    }

                    // A non-null result is the refusal text to show.
                    var refusal = await PointCommand.WriteAsync(runtime, target, next, Words, Vocabulary, StationDecimal.Of(Localization));
                    if (refusal is not null)
                    {
                        // A failed write stops the run — queued clicks are dropped.
                        _pendingSteps = 0;
                        SetFeedback(refusal, isError: true);
                        return;
                    }

                    // Only a successful write advances the base for the next batch.
                    toCommit = next;
                    SetFeedback(Say("Command_ValueWritten", Text(next)), isError: false);
                }
            }
        }
        catch (Exception exception)
        {
            _pendingSteps = 0;
            SetFeedback(FailureText(exception), isError: true);
        }
        finally
        {
            // Cleared in every case, so a later click can start a new loop even after a failure.
            _writing = false;
        }
    }

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(addressSpace);

        ExpireStaleFeedback(now);

        // Reset on every tick, so a point that stops resolving leaves no target or reading.
        _target = null;
        double? value = null;
        var invalid = true;

        if (_parsedAddress is { } address && addressSpace.Resolve(address) is { } handle)
        {
            handle.Refresh();
            _target = handle.Target;
            // A handle of bad quality gives no reading, so stepping stays disabled.
            invalid = !handle.Good();
            value = invalid ? null : ValueConversion.ToReal(handle.ReadValue());
        }

        // NaN and infinities are dropped, so Hold never works from them.
        if (value is { } observed && !double.IsFinite(observed))
        {
            value = null;
        }

        _reading = value;
        // A bad reading is reported only when an address is bound.
        ReportBadReading(IsBound(_properties.Address) && invalid);
    }

    /// <summary>
    /// Clamps the value to the limit in the direction of travel; at the limit,
    /// the value stays where it is.
    /// </summary>
    private double Hold(object? target, double from, double value, int direction)
    {
        // With from 9, a step to 11 and a ceiling of 10, the result is 10; from 10, the value
        // stays 10.
        if (direction > 0 && TagLimits.Ceiling(target, _properties.Maximum) is { } ceiling)
        {
            if (from >= ceiling)
            {
                return from;
            }

            value = Math.Min(value, ceiling);
        }

        if (direction < 0 && TagLimits.Floor(target, _properties.Minimum) is { } floor)
        {
            if (from <= floor)
            {
                return from;
            }

            value = Math.Max(value, floor);
        }

        // Only the direction of travel is bounded; a step down is never clamped to the ceiling.
        return PointCommand.Tidy(value);
    }

    /// <summary>
    /// The notice text is built again when new words arrive.
    /// </summary>
    protected override void WordsArrived() => Reviewed();

    private void Reviewed()
    {
        // Equal edges raise no notice; only a minimum above the maximum does.
        EditNotice = _properties is { Minimum: { } minimum, Maximum: { } maximum } && minimum > maximum
            ? Say("StepKeys_BackwardsBand")
            : string.Empty;
    }

    private string Text(double value) => ScalarReadout.Number(value, _properties.Decimals, Localization);

    /// <summary>
    /// Up to 15 decimals in invariant culture with trailing zeros dropped, so 0.5 shows as "0.5"
    /// and 2.0 as "2".
    /// </summary>
    private static string Write(double value) => value.ToString("0.###############", System.Globalization.CultureInfo.InvariantCulture);
    private static string Write(double? edge) => edge is { } value ? Write(value) : string.Empty;

    /// <summary>
    /// A range with no edge is <c>null</c>, and only blank says so — text that does
    /// not finish parsing keeps the old edge, the same rule every other field here follows.
    /// </summary>
    private static bool TryReadEdge(string? text, out double? edge)
    {
        // Blank is accepted and clears the edge.
        if (string.IsNullOrWhiteSpace(text))
        {
            edge = null;
            return true;
        }

        if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value))
        {
            edge = value;
            return true;
        }

        // Unreadable or non-finite text returns false, and the caller keeps the old edge.
        edge = null;
        return false;
    }

    private static bool TryReadStep(string? text, out double step) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out step)
        && double.IsFinite(step)
        && step > 0;

    protected override (DisplaySizeMode, int) SizeDeclaration
    {
        get => (_properties.SizeMode, _properties.FontSizePoints);
        set
        {
            // Both size fields are replaced in one copy and persisted together.
            _properties = _properties with { SizeMode = value.Item1, FontSizePoints = value.Item2 };
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }
}
