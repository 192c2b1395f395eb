using System;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The model of a two-way switch's cell: it writes the inverse of the confirmed reading and
/// shows On or Off only as the instrument's readback reports it.
/// </summary>
/// <remarks>
/// <para>
/// The switch accepts a press only for a good reading, an idle write, an attached runtime and a
/// writable destination. A refusal names its reason in the cell's feedback rather than failing
/// silently.
/// </para>
/// <para>
/// A press only asks: the element turns ON or OFF when the readback says so, not on the press
/// itself. A refusal or a failure changes nothing and notes why.
/// </para>
/// </remarks>
public sealed class ToggleComponentViewModel : CommandComponentViewModel
{
    private ToggleProperties _properties;
    private LogicAddress? _parsedAddress;
    /// <summary>
    /// Replaced on every UpdateLive, so ToggleAsync writes to whatever the last refresh resolved;
    /// it is null while the address is unbound, unresolved or unparsed.
    /// </summary>
    private object? _target;
    /// <summary>
    /// Set only for the span of ToggleAsync and cleared in its finally, so CanToggle refuses a
    /// second press while a write is awaiting, and a failed write never leaves the switch locked.
    /// </summary>
    private bool _writing;
    private bool _isOn;
    private bool _isGood;

    internal ToggleComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor, ToggleProperties properties)
        : base(component, descriptor)
    {
        _properties = properties;
        // Parsed once here and again on each address change, so UpdateLive never parses text per
        // refresh; a null result leaves the switch unbound.
        _parsedAddress = LogicAddress.TryParse(properties.Address);
    }

    /// <summary>The Logic PLC address this toggle drives.</summary>
    /// <remarks>
    /// A blank address means unbound; an address of the wrong shape resolves to nothing on the
    /// next refresh.
    /// </remarks>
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
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The text the toggle shows, if any.</summary>
    public string Label
    {
        get => _properties.Label;
        set
        {
            if (_properties.Label == value)
            {
                return;
            }

            _properties = _properties with { Label = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasLabel));
            OnPropertyChanged(nameof(TextReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether there is text to show; blank text occupies no space.</summary>
    public bool HasLabel => Label.Length > 0;

    /// <summary>The advisory width along the ruled axis kept for the label, in device-independent pixels.</summary>
    public double TextReserve => DisplayReserve.ForText(_properties.Label);

    /// <summary>True while the instrument's readback says On.</summary>
    public bool IsOn
    {
        get => _isOn;
        private set => SetField(ref _isOn, value);
    }

    /// <summary>True while the value is good, so the toggle accepts the press.</summary>
    public bool IsGood
    {
        get => _isGood;
        private set => SetField(ref _isGood, value);
    }

    /// <summary>True if a switch toggle should be accepted: a good value and an idle funnel while bound.</summary>
    /// <remarks>
    /// A runtime that is not attached leaves the switch unaccepting.
    /// </remarks>
    public bool CanToggle() => !_writing && IsGood && Runtime is not null && IsWritable(_target) && CanOperate;

    /// <summary>
    /// Left empty: CanToggle reads CanOperate at the moment of the press, so there is no cached
    /// state to refresh here.
    /// </summary>
    protected override void OnCanOperateChanged()
    {
    }

    /// <summary>
    /// A press asks for the reading's inverse; the switch itself changes only when the
    /// instrument's readback confirms, and a refusal or a failure leaves the state and notes why.
    /// </summary>
    public async Task ToggleAsync()
    {
        // Taken into a local before any await, so a refresh that replaces _target mid-write cannot
        // change which point this press writes.
        var target = _target;
        if (!AuthorizeDispatch(target) || Runtime is not { } runtime)
        {
            return;
        }

        // The inverse of the confirmed reading, not of the last press: two presses before the
        // readback changes both ask for the same value.
        var desired = !IsOn;
        _writing = true;
        try
        {
            LogicWriteOutcome outcome;
            if (target is VariableDefinition variable)
            {
                outcome = await runtime.WriteMemoryAsync(variable, desired, "Operator");
            }
            else if (target is Tag tag)
            {
                outcome = await runtime.WriteTagAsync(tag, desired, "Operator");
            }
            else
            {
                // A target that is neither a variable nor a tag writes nothing; the finally still
                // clears _writing.
                return;
            }

            // A submitted operation counts as accepted even though Written is false; the readback,
            // not this branch, settles the shown state.
            if (!outcome.Written && outcome.Status != LogicWriteStatus.OperationSubmitted)
            {
                SetFeedback(PointCommand.RefusalText(outcome, Words), isError: true);
                return;
            }

            // Feedback only: IsOn is not set here, and it changes only when UpdateLive sees the
            // readback.
            SetFeedback(Say(desired ? "Toggle_OnWritten" : "Toggle_OffWritten"), isError: false);
        }
        catch (Exception failure)
        {
            SetFeedback(FailureText(failure, null), isError: true);
        }
        finally
        {
            _writing = false;
        }
    }

    /// <summary>Follows the bound address's committed reading.</summary>
    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ExpireStaleFeedback(now);
        bool? observed = null;
        // Cleared first so a point that stops resolving cannot keep a stale write target.
        _target = null;
        var assessed = true;
        if (_parsedAddress is not null)
        {
            var handle = addressSpace.Resolve(_parsedAddress);
            if (handle is not null)
            {
                handle.Refresh();
                _target = handle.Target;
                var good = handle.Good();
                // assessed stays true when the address resolves to nothing, so a bound but
                // unresolved address still reports a bad reading.
                assessed = !good;
                observed = good ? ValueConversion.ToBool(handle.ReadValue()) : null;
            }
        }

        IsGood = observed is not null;
        // A blank address is never reported, whatever the point looks like.
        ReportBadReading(IsBound(_properties.Address) && assessed);
        // A bad or missing reading shows Off, while IsGood false refuses the press.
        IsOn = observed ?? false;
    }

    /// <summary>
    /// True for a variable or tag that accepts a write: a read/write variable or a tag that is
    /// not read-only.
    /// </summary>
    internal static bool IsWritable(object? target) =>
        target switch
        {
            VariableDefinition variable => variable.Kind == VariableKind.Memory,
            Tag tag => tag.AccessType is not TagAccessType.ReadOnly,
            _ => false,
        };

    protected override (DisplaySizeMode Mode, int FontSize) SizeDeclaration
    {
        get => (_properties.SizeMode, _properties.FontSizePoints);
        set
        {
            // Saved without raising property changes.
            _properties = _properties with { SizeMode = value.Mode, FontSizePoints = value.FontSize };
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }
}

public sealed record ToggleProperties
{
    public string Address { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;

    public DisplaySizeMode SizeMode { get; init; }
    /// <summary>
    /// 12 points until the designer states another size.
    /// </summary>
    public int FontSizePoints { get; init; } = 12;
}
