/*
 * Turns alarm transitions from the logic runtime into notifications, keeping at most one
 * notification per alarm. The constructor subscribes to the runtime and gives the notification
 * service its overflow action, and Dispose removes the subscription. An activation edge builds a
 * notification through Annunciate, with an acknowledge action while the alarm is unacknowledged
 * and an open-alarms action. Acknowledgement or a return to normal retires the alarm through
 * Retire. The two steps share a map from alarm id to notification id, guarded by a lock.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Notifications;

/// <summary>
/// The listener that makes running alarms annunciated events.
/// </summary>
public sealed class AlarmAnnunciator : IDisposable
{
    /// <summary>
    /// Used as AutoDismiss only for alarms of the Timed kind; every other kind gets null and stays
    /// until it is retired or dismissed.
    /// </summary>
    public static readonly TimeSpan TimedDuration = TimeSpan.FromSeconds(8);

    private readonly ILogicRuntime _runtime;
    private readonly INotificationService _notifications;
    private readonly IStringLocalizer<LogicStrings> _text;
    private readonly IStringLocalizer<SharedStrings> _vocabulary;
    /// <summary>
    /// Alarm id to the id of the notification now carrying it, read and written only under _gate;
    /// Retire removes the entry.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _notificationByAlarm = new();
    private readonly object _gate = new();
    private Action _navigateToAlarms;
    private Action<AlarmDefinition> _announceToSystem;

    public AlarmAnnunciator(ILogicRuntime runtime, INotificationService notifications, IStringLocalizer<LogicStrings> text, IStringLocalizer<SharedStrings> vocabulary)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);

        _runtime = runtime;
        _notifications = notifications;
        _text = text;
        _vocabulary = vocabulary;

        _runtime.AlarmTransitioned += OnAlarmTransitioned;
        // OpenAlarms reads NavigateToAlarms when it runs, so the shell can assign navigation after
        // construction.
        _notifications.ConfigureOverflowAction(new NotificationAction(text["Annunciator_OpenAlarms"], OpenAlarms));
    }

    /// <summary>Where the overflow notification and the open-alarms action go, supplied by the shell.</summary>
    public Action NavigateToAlarms
    {
        get
        {
            return _navigateToAlarms;
        }
        set
        {
            _navigateToAlarms = value;
        }
    }

    /// <summary>
    /// Invoked with each alarm that is annunciated, so it can also be announced outside the application.
    /// </summary>
    public Action<AlarmDefinition> AnnounceToSystem
    {
        get
        {
            return _announceToSystem;
        }
        set
        {
            _announceToSystem = value;
        }
    }

    /// <summary>
    /// Only unsubscribes; notifications already shown and the alarm map are left as they are.
    /// </summary>
    public void Dispose()
    {
        _runtime.AlarmTransitioned -= OnAlarmTransitioned;
    }

    private void OnAlarmTransitioned(object sender, AlarmTransitionEvent e)
    {
        AlarmTransition f = e.Transition;
        // Activation edge: for example, Normal to ActiveUnacked or ClearedUnacked to ActiveAcked.
        // ActiveUnacked to ActiveAcked does not match here and falls through to Retire below.
        if ((f.To is AlarmState.ActiveUnacked or AlarmState.ActiveAcked) && (f.From is AlarmState.Normal or AlarmState.ClearedUnacked))
        {
            // Alarms of the status-bar notification kind are neither shown nor announced to the
            // system, but the edge still returns here so they are never retired on activation.
            if (e.Alarm.Notification != AlarmNotificationKind.StatusBar)
            {
                Annunciate(e.Alarm);

                AnnounceToSystem?.Invoke(e.Alarm);
            }

            return;
        }

        // Acknowledging an active alarm or its return to normal retires it. ClearedUnacked matches
        // neither test, so an alarm that clears unacknowledged keeps its notification.
        if (f.To is AlarmState.Normal or AlarmState.ActiveAcked)
        {
            Retire(e.Alarm.Id);
        }
    }

    private void Annunciate(AlarmDefinition b)
    {
        List<NotificationAction> f = new();

        if (!b.IsAcked)
        {
            // Flagged as a station mutation that requires LogicOperate, so
            // NotificationAction.RefusedNow refuses it while the runtime is stopped.
            f.Add(new(_text["Annunciator_Ack"], () => _ = AcknowledgeAsync(b), isStationMutation: true, requires: LocalPermission.LogicOperate));
        }

        f.Add(new(_text["Annunciator_OpenAlarms"], OpenAlarms));

        Notification c = new()
        {
            Severity = SeverityOf(b.Priority),
            Title = b.Name,
            Message = ActivationMessage(b, _text, _vocabulary),
            Actions = f,
            AutoDismiss = b.Notification is AlarmNotificationKind.Timed ? TimedDuration : null,
        };

        // holding the lock only to remember which notification carries this alarm
        Guid? e;

        lock (_gate)
        {
            // A re-activation of an alarm that is still mapped takes the old notification id and
            // maps the alarm to the new one.
            e = _notificationByAlarm.TryGetValue(b.Id, out Guid d) ? d : null;

            _notificationByAlarm[b.Id] = c.Id;
        }

        if (e is not null)
        {
            // Dismiss and Show run after the lock is released; dismissing the old notification
            // first keeps a single notification per alarm.
            _notifications.Dismiss(e.Value);
        }

        _notifications.Show(c);
    }

    private async Task AcknowledgeAsync(AlarmDefinition b)
    {
        try
        {
            // The acknowledge action discards this task, so both catch blocks report failure as a
            // notification.
            await _runtime.AcknowledgeAlarmAsync(b, RunActor.Station.Display).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is StationReadOnlyException || ex.GetBaseException() is StationReadOnlyException)
        {
            // GetBaseException also catches a read-only refusal wrapped in another exception. That
            // case is shown as Info, with ex.Message as the title when StationLockRefusalText
            // gives no text.
            _notifications.Show(new()
            {
                Severity = NotificationSeverity.Info,
                Title = StationLockRefusalText.Of(ex, _vocabulary) ?? ex.Message,
                Message = _text["Annunciator_RestartToAcknowledge"],
            });
        }
        catch (Exception ex)
        {
            _notifications.Show(new()
            {
                Severity = NotificationSeverity.Error,
                Title = _text["Annunciator_AcknowledgeFailed"],
                Message = StationLockRefusalText.Of(ex, _vocabulary) ?? ex.Message,
            });
        }
    }

    private void Retire(Guid guid)
    {
        Guid g;

        lock (_gate)
        {
            // An alarm that was never annunciated, such as one of the status-bar kind, or one
            // already retired, has no entry, so nothing is dismissed.
            if (!_notificationByAlarm.Remove(guid, out g))
            {
                return;
            }
        }

        _notifications.Dismiss(g);
    }

    /// <summary>
    /// What an alarm announces when it activates.
    /// </summary>
    public static string ActivationMessage(AlarmDefinition alarm, IStringLocalizer text, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(alarm);
        ArgumentNullException.ThrowIfNull(text);

        string priority = AlarmPriorityNames.For(alarm.Priority, vocabulary);

        // A null or whitespace message picks the format that takes only the priority name;
        // otherwise the message fills the first placeholder and the priority the second.
        return string.IsNullOrWhiteSpace(alarm.Message) ? text["Annunciator_ActiveWithoutMessage", priority] : text["Annunciator_ActiveWithMessage", alarm.Message, priority];
    }

    private static NotificationSeverity SeverityOf(AlarmPriority c)
    {
        // Critical maps to Error and High to Warning; every other priority maps to Info.
        return c switch
        {
            AlarmPriority.Critical => NotificationSeverity.Error,
            AlarmPriority.High => NotificationSeverity.Warning,
            _ => NotificationSeverity.Info,
        };
    }

    private void OpenAlarms()
    {
        // Does nothing until the shell assigns NavigateToAlarms.
        NavigateToAlarms?.Invoke();
    }
}
