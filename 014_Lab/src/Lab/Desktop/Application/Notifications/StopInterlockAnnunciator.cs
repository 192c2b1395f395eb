using Admission;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Resources;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Notifications;

/// <summary>
/// Turns an active stop interlock into a raised alarm against its Unit, with localized text and
/// navigation to the Process screen, and clears the alarm when the interlock is no longer active.
/// <para>
/// A fired interlock is also announced through <see cref="AnnounceToSystem"/>. Activations seen
/// before <see cref="RestoreCurrentState"/> are held and announced once the current state has
/// been restored.
/// </para>
/// </summary>
public sealed class StopInterlockAnnunciator : IDisposable
{
    private readonly IProcessService processService;
    private readonly INotificationService notifications;
    private readonly IStringLocalizer<ProcessStrings> text;

    // Unit id -> id of the alarm currently shown for it.
    private readonly Dictionary<Guid, Guid> alarmIds = new();

    // Unit id -> the state a later change is compared against.
    private readonly Dictionary<Guid, StopInterlockState> lastStates = new();

    private readonly object gate = new();

    // Activations seen before the current state was restored.
    private readonly Dictionary<Guid, (ProcessModel Process, Unit Unit, StopInterlockStatus Status)> pendingActivations = new();

    // Units whose held activation was announced when the state was restored.
    private readonly HashSet<Guid> announcedUnits = new();
    private volatile bool restored;

    /// <summary>Opens the Process screen where the control alarm is shown.</summary>
    public Action? NavigateToProcess { get; set; }

    /// <summary>Receives every fired interlock that is announced.</summary>
    public Action<ProcessModel, Unit, StopInterlockStatus>? AnnounceToSystem { get; set; }

    public StopInterlockAnnunciator(IProcessService procedures, INotificationService notifications,
        IStringLocalizer<ProcessStrings> text)
    {
        // Only text is checked here; a null processService fails on the subscription below
        // instead.
        ArgumentNullException.ThrowIfNull(text);
        processService = procedures;
        this.notifications = notifications;
        this.text = text;
        // Subscribing in the constructor catches changes before RestoreCurrentState; Dispose
        // removes the handler.
        processService.StopInterlockChanged += OnStopInterlockChanged;
    }

    /// <summary>
    /// Raises one alarm for every interlock that is currently active, then announces every
    /// activation seen before this call. Runs once.
    /// </summary>
    public void RestoreCurrentState()
    {
        List<(ProcessModel Process, Unit Unit, StopInterlockStatus Status, Notification Alarm)> alarms = new();
        List<(ProcessModel Process, Unit Unit, StopInterlockStatus Status)> pending;

        lock (gate)
        {
            // A second call returns here, so alarms are not raised twice and held activations are
            // not announced again.
            if (restored)
            {
                return;
            }

            foreach (ProcessModel model in processService.GetCachedModels().Where(m => m.StopInterlockEnabled))
            {
                foreach (Unit unit in model.Units)
                {
                    StopInterlockStatus status = processService.GetStopInterlockStatus(unit.Id);
                    // Every Unit of an enabled process is recorded, also inactive ones, so later
                    // changes compare against the restored state.
                    lastStates[unit.Id] = status.State;
                    if (status.State is StopInterlockState.Tripped or StopInterlockState.Unavailable)
                    {
                        alarms.Add((model, unit, status, CreateAlarm(model, unit, status)));
                    }
                }
            }

            // Alarm ids are recorded under the lock but shown only after it is released.
            foreach ((ProcessModel Process, Unit Unit, StopInterlockStatus Status, Notification Alarm) entry in alarms)
            {
                alarmIds[entry.Unit.Id] = entry.Alarm.Id;
            }

            // Held activations are copied and cleared under the lock; restored is set last, so an
            // event arriving later takes the post-restore path instead of being held and lost.
            pending = pendingActivations.Values.ToList();
            foreach ((ProcessModel Process, Unit Unit, StopInterlockStatus Status) entry in pending)
            {
                announcedUnits.Add(entry.Unit.Id);
            }

            pendingActivations.Clear();
            restored = true;
        }

        // Alarms are shown before held activations are announced.
        foreach ((ProcessModel Process, Unit Unit, StopInterlockStatus Status, Notification Alarm) entry in alarms)
        {
            notifications.Show(entry.Alarm);
        }

        foreach ((ProcessModel Process, Unit Unit, StopInterlockStatus Status) entry in pending)
        {
            AnnounceToSystem?.Invoke(entry.Process, entry.Unit, entry.Status);
        }
    }

    public void Dispose() => processService.StopInterlockChanged -= OnStopInterlockChanged;

    private void OnStopInterlockChanged(object? sender, Guid unitId)
    {
        // Read before FindOwner and the lock, so an event that began before restore still counts
        // as pending here even if restore completes meanwhile.
        bool wasPending = !restored;
        (ProcessModel, Unit)? owner = FindOwner(unitId);
        if (!owner.HasValue)
        {
            // A Unit no longer owned by an enabled process drops its state and alarm, so none is
            // left that no event could clear.
            Forget(unitId);
            return;
        }

        (ProcessModel model, Unit unit) = owner.Value;
        StopInterlockStatus status = processService.GetStopInterlockStatus(unitId);
        Notification? alarm = null;
        Guid? previousAlarm = null;
        bool announce = false;
        lock (gate)
        {
            // Before restore only a Fired state is held, one per Unit, the latest winning;
            // override and clearing are left for RestoreCurrentState to read from the service.
            if (!restored)
            {
                if (status.State == StopInterlockState.Tripped)
                {
                    pendingActivations[unitId] = (model, unit, status);
                }

                return;
            }

            // A Unit never recorded counts as Inactive, so its first Fired event is announced.
            StopInterlockState previous = lastStates.TryGetValue(unitId, out StopInterlockState last) ? last : StopInterlockState.Normal;
            lastStates[unitId] = status.State;
            if (alarmIds.TryGetValue(unitId, out Guid shown))
            {
                previousAlarm = shown;
            }

            if (status.State is StopInterlockState.Tripped or StopInterlockState.Unavailable)
            {
                alarm = CreateAlarm(model, unit, status);
                alarmIds[unitId] = alarm.Id;
            }
            else
            {
                alarmIds.Remove(unitId);
            }

            // A Unit whose event began before restore is announced at most once after it; a held
            // activation that RestoreCurrentState already announced has its id in announcedUnits,
            // so this Add fails.
            bool firstSinceRestore = wasPending && announcedUnits.Add(unitId);
            // After restore, an announcement needs a change into Fired, so a repeated Fired event
            // or a Fired to Fired re-read stays silent; BlockedByOverride raises an alarm but is
            // never announced.
            announce = status.State == StopInterlockState.Tripped && (firstSinceRestore || (!wasPending && previous != StopInterlockState.Tripped));
        }

        // The old alarm is always dismissed and a new one shown, even for an unchanged state, so
        // the shown text follows the latest status.
        if (previousAlarm.HasValue)
        {
            notifications.Dismiss(previousAlarm.GetValueOrDefault());
        }

        if (alarm != null)
        {
            notifications.Show(alarm);
        }

        if (announce)
        {
            AnnounceToSystem?.Invoke(model, unit, status);
        }
    }

    /// <summary>
    /// The process and its unit that own the interlock <paramref name="unitId"/>, or nothing
    /// when no process with the interlock enabled holds that unit. The caller answers "nothing
    /// here" by clearing its record, so no alarm is left that the operator has no way to clear.
    /// </summary>
    private (ProcessModel, Unit)? FindOwner(Guid unitId)
    {
        foreach (ProcessModel model in processService.GetCachedModels())
        {
            if (!model.StopInterlockEnabled)
            {
                continue;
            }

            Unit? unit = model.FindUnit(unitId);
            if (unit != null)
            {
                return (model, unit);
            }
        }

        return null;
    }

    /// <summary>
    /// Discards the recorded state of the interlock and dismisses any alarm raised for it.
    /// Runs unconditionally, also before the current state has been restored.
    /// </summary>
    private void Forget(Guid unitId)
    {
        Guid? shownAlarm = null;
        lock (gate)
        {
            lastStates.Remove(unitId);
            if (alarmIds.Remove(unitId, out Guid shown))
            {
                shownAlarm = shown;
            }
        }

        if (shownAlarm.HasValue)
        {
            notifications.Dismiss(shownAlarm.GetValueOrDefault());
        }
    }

    /// <summary>
    /// The alarm stated against the Unit, with an action that opens the Process screen.
    /// </summary>
    private Notification CreateAlarm(ProcessModel model, Unit unit, StopInterlockStatus status)
    {
        // Fired gives a Warning; BlockedByOverride, the only other state given an alarm, gives
        // Information.
        bool fired = status.State == StopInterlockState.Tripped;
        return new Notification
        {
            Severity = fired ? NotificationSeverity.Warning : NotificationSeverity.Info,
            Title = ActivationTitle(model, unit),
            Message = ActivationMessage(status),
            Actions = new SingleItemList<NotificationAction>(new NotificationAction(text["Interlock_OpenProcess"], OpenProcess)),
        };
    }

    /// <summary>
    /// The headline shown while the interlock is active: the model and the unit names.
    /// </summary>
    public string ActivationTitle(ProcessModel model, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);
        return text["Interlock_CardTitle", model.Name, unit.Name];
    }

    /// <summary>
    /// The sentence shown while the interlock is active.
    /// </summary>
    public string ActivationMessage(StopInterlockStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // A null SourceValue, neither true nor false, reads as unavailable.
        string value = (status.SourceValue == true ? text["Interlock_ValueTrue"]
            : status.SourceValue == false ? text["Interlock_ValueFalse"]
            : text["Interlock_ValueUnavailable"]).Value;
        string quality = (status.QualityGood
            ? text["Interlock_QualityGood"]
            : text["Interlock_QualityUnavailable"]).Value;
        // A missing source name is shown as not configured rather than as an empty slot.
        string source = status.SourceName ?? text["Interlock_SourceNotConfigured"].Value;

        return text["Interlock_CardBody", status.Reason, source, value, quality].Value;
    }

    private void OpenProcess() => NavigateToProcess?.Invoke();
}
