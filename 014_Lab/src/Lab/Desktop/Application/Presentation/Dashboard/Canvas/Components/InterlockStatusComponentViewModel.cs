/*
 * Shows the stop-interlock status of one chosen process unit on a dashboard and lets an operator
 * rearm it. The chosen unit is kept as a string in the component's properties. Changing the
 * selection rewrites and persists those properties and drops the cached status. UpdateLive
 * refreshes the unit list, expires old feedback and polls the process service for the status,
 * notifying the view only when the status differs. RearmAsync marks the viewer busy while the
 * service call runs, then re-reads the status whether the call succeeded or threw.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>The view-model of an interlock viewer. Rearm is separately guarded, while open and source errors remain visible.</summary>
public sealed partial class InterlockStatusComponentViewModel : CommandComponentViewModel
{
    private readonly IProcessService? _procedures;
    private readonly IStringLocalizer? _processText;
    private InterlockStatusProperties _properties;
    private Guid? _unitId;
    private StopInterlockStatus? _status;
    private bool _busy;

    internal InterlockStatusComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        InterlockStatusProperties properties,
        IProcessService? procedures,
        IStringLocalizer? processText = null)
        : base(component, descriptor)
    {
        _properties = properties;
        _procedures = procedures;
        _processText = processText;
        // An empty or unparsable Unit string leaves no unit selected, so Reason shows the no-unit
        // or no-process text.
        _unitId = Guid.TryParse(properties.Unit, out var id) ? id : null;
    }

    public ObservableCollection<ProcessRunChoice> UnitOptions { get; } = new();

    public Guid? SelectedUnitId
    {
        get => _unitId;
        set
        {
            if (_unitId == value)
            {
                return;
            }
            _unitId = value;
            _properties = _properties with { Unit = value?.ToString() ?? string.Empty };
            // Dropping the old status keeps the previous unit's reading from showing against the
            // new unit until the next UpdateLive poll.
            _status = null;
            OnPropertyChanged();
            NotifyStatusChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// The viewer takes layout space while no unit is chosen or while the state is anything but
    /// Normal; with no status held, State reads the enum's default value.
    /// </summary>
    public bool OccupiesLayout => !HasUnit || State != StopInterlockState.Normal;

    /// <summary>Whether a unit is selected.</summary>
    public bool HasUnit => _unitId is not null;

    public StopInterlockState State => _status?.State ?? default;

    public string Reason => _status?.Reason ?? Say(_procedures is null ? "Interlock_NoProcess" : "Interlock_NoUnit");

    public string SourceName => _status?.SourceName ?? Say("Interlock_NotConfigured");

    public string SourceValueText => _status?.SourceValue is { } value
        ? Say(value ? "Interlock_True" : "Interlock_False")
        : "—";

    public string QualityText => Say(_status?.QualityGood == true ? "Interlock_Good" : "Interlock_QualityUnavailable");

    public string StateLabel => Say(State switch
    {
        StopInterlockState.Normal => "Interlock_Normal",
        StopInterlockState.Tripped => "Interlock_Tripped",
        StopInterlockState.AwaitingReset => "Interlock_AwaitingReset",
        _ => "Interlock_Unavailable",
    });

    /// <summary>
    /// Rearm needs all of these: the status allows it, no rearm of ours is in flight, a process
    /// service exists, a unit is chosen and the service does not report that unit busy.
    /// </summary>
    public bool CanRearm
        => _status?.CanRearm == true && !_busy && _procedures is not null && _unitId is { } unitId
            && !_procedures.IsUnitBusy(unitId);

    public bool IsBusy => _busy;

    public async Task RearmAsync(string? actor)
    {
        // CanRearm is checked again at call time, so a second call while _busy is set returns
        // without dispatching.
        if (!AuthorizeDispatch(null) ||
            _procedures is null || _unitId is not { } unitId || !CanRearm)
        {
            return;
        }
        SetBusy(true);
        try
        {
            await _procedures.RearmStopInterlockAsync(unitId, actor);
            SetFeedback(Say("Interlock_Rearmed"), false);
        }
        catch (Exception exception)
        {
            SetFeedback(FailureText(exception, _processText), true);
        }
        finally
        {
            // Re-reading in finally, before busy clears, makes the view show the unit's actual
            // state after both success and failure.
            _status = _procedures.GetStopInterlockStatus(unitId);
            SetBusy(false);
            NotifyStatusChanged();
        }
    }

    /// <summary>
    /// Same guard shape as CanRearm, taking the conditions as plain flags instead of reading
    /// instance state.
    /// </summary>
    internal static bool CanRequestRearm(bool hasProcessRun, bool statusCanRearm, bool busy)
        => hasProcessRun && statusCanRearm && !busy;

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        RefreshUnitOptions();
        ExpireStaleFeedback(now);
        var next = _procedures is not null && _unitId is { } unitId
            ? _procedures.GetStopInterlockStatus(unitId)
            : null;
        // When the status compares equal nothing is raised, so an unchanged tick costs no property
        // notifications.
        if (Equals(_status, next))
        {
            return;
        }
        _status = next;
        NotifyStatusChanged();
    }

    private void RefreshUnitOptions()
    {
        if (_procedures is null)
        {
            return;
        }
        // Each choice is labelled as model name, a dot and unit name; units are ordered by Order
        // within each model, models in the order the cache returns them.
        var incoming = _procedures.GetCachedModels()
            .SelectMany(model => model.Units.OrderBy(unit => unit.Order)
                .Select(unit => new ProcessRunChoice(unit.Id, model.Name + " · " + unit.Name)))
            .ToList();
        // Rebuilding only on a real change keeps the bound list and its selection steady between
        // ticks.
        if (incoming.SequenceEqual(UnitOptions))
        {
            return;
        }
        UnitOptions.Clear();
        foreach (var option in incoming)
        {
            UnitOptions.Add(option);
        }
        // Raised after the rebuild so a bound selector can find the selected unit among the new
        // entries.
        OnPropertyChanged(nameof(SelectedUnitId));
    }

    private void SetBusy(bool value)
    {
        // SetField returns false when the value was already set, so CanRearm is re-announced only
        // on an actual change.
        if (!SetField(ref _busy, value, nameof(IsBusy)))
        {
            return;
        }
        OnPropertyChanged(nameof(CanRearm));
    }

    protected override void OnCanOperateChanged()
        => OnPropertyChanged(nameof(CanRearm));

    private void NotifyStatusChanged()
    {
        OnPropertyChanged(nameof(HasUnit));
        OnPropertyChanged(nameof(OccupiesLayout));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(SourceName));
        OnPropertyChanged(nameof(SourceValueText));
        OnPropertyChanged(nameof(QualityText));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(CanRearm));
    }
}
