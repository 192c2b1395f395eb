/*
 * Mirrors the trust service's pending certificate queue as one replaceable warning card, and
 * decides when an operating-system toast goes with it. The service's ClientObserved and Changed
 * events drive the work. Each handler re-reads the pending list and updates the correlation and
 * toast flags under one lock, then shows, replaces or dismisses the card after releasing it. The
 * first pending client observed is remembered so the card can name it and aim its Review action at
 * it. That memory is dropped once the client leaves the queue. RestoreCurrentState rebuilds the
 * card for clients already waiting, without toasting them.
 */
using App.Mqtt;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Notifications;

/// <summary>
/// Owns the warning card and operating-system notification shown while new OPC UA client
/// certificates are waiting for an administrator.
/// </summary>
public sealed class OpcUaClientTrustAnnunciator : IDisposable
{
    /// <summary>
    /// Guards every mutable field below; calls into the notification services are made only after
    /// it is released.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly OpcUaClientTrustService _trust;
    private readonly INotificationService _notifications;
    private readonly SystemNotificationBridge _systemNotifications;
    private readonly IStringLocalizer<SettingsStrings> _text;
    /// <summary>
    /// Id of the card currently on screen; null means no card, so the next Update shows a new card
    /// instead of replacing one.
    /// </summary>
    private Guid? _notificationId;
    private bool _started;
    /// <summary>
    /// Fingerprint and display name of the remembered first pending client, used for the card text
    /// and the Review target; ResetFirstEncounter clears both together.
    /// </summary>
    private string? _firstFingerprint;
    private string? _firstDisplayName;
    /// <summary>
    /// Last enrollment deadline read from the service; a change to a different non-null value
    /// re-arms the during-add toast.
    /// </summary>
    private DateTimeOffset? _enrollmentWindowEndsUtc;
    /// <summary>
    /// Marks the current run of pending clients as already announced; it is cleared only when the
    /// queue empties, so a blocked-client toast appears once per run.
    /// </summary>
    private bool _systemNotificationRaised;
    /// <summary>
    /// Set after a during-add toast and cleared when a new enrollment window begins, limiting such
    /// toasts to one per window.
    /// </summary>
    private bool _systemNotificationSuppressed;

    public OpcUaClientTrustAnnunciator(
        OpcUaClientTrustService trust,
        INotificationService notifications,
        SystemNotificationBridge systemNotifications,
        IStringLocalizer<SettingsStrings> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _trust = trust;
        _notifications = notifications;
        _systemNotifications = systemNotifications;
        _text = text;
        // Handlers are live from construction, so events can arrive before RestoreCurrentState
        // runs.
        _trust.ClientObserved += OnClientObserved;
        _trust.Changed += OnTrustChanged;
    }

    /// <summary>Shell hook for the card's Review action.</summary>
    public Action<string?>? NavigateToClientAccess { get; set; }

    /// <summary>
    /// Rebuilds the current card from the pending queue.
    /// Only the first restoration starts the process-lifetime annunciator.
    /// </summary>
    public void RestoreCurrentState()
    {
        lock (_gate)
        {
            // Later calls return without touching the card or the flags.
            if (_started)
                return;
            _started = true;
        }

        var pending = ReconcilePending();
        if (pending.Count == 0)
            return;

        lock (_gate)
        {
            // A card already created by an event keeps that event's target; otherwise the restored
            // card names no specific client.
            if (_notificationId is null)
                ResetFirstEncounter();
            // Clients already waiting at restore count as announced, so only a during-add arrival
            // can toast before the queue empties.
            _systemNotificationRaised = true;
        }
        Update(pending);
    }

    public void Dispose()
    {
        _trust.ClientObserved -= OnClientObserved;
        _trust.Changed -= OnTrustChanged;
    }

    private void OnClientObserved(object? sender, ClientCertificateObservedEventArgs e)
    {
        // Only a pending certificate's first sighting replaces the remembered target, so the card
        // follows the newest such arrival.
        if (!e.IsFirstObservation || e.Certificate.State != OpcUaClientTrustState.Pending)
            return;

        lock (_gate)
        {
            _firstFingerprint = e.Certificate.Fingerprint;
            _firstDisplayName = e.Certificate.DisplayName;
        }

        var pending = ReconcilePending();
        Update(pending);

        // The card is updated even when the toast is withheld.
        if (!BeginSystemNotification(e.ArrivedDuringAddClient))
            return;

        var title = Text(e.ArrivedDuringAddClient ? "ClientTrust_ToastTitleDuringAdd" : "ClientTrust_ToastTitleBlocked");
        var message = e.ArrivedDuringAddClient
            ? Text("ClientTrust_ToastDuringAdd", e.Certificate.DisplayName)
            : Text("ClientTrust_ToastBlocked");
        _systemNotifications.Request(title, message);
    }

    private void OnTrustChanged(object? sender, EventArgs e)
    {
        var pending = ReconcilePending();
        var enrollmentWindowEndsUtc = _trust.EnrollmentEndsUtc;
        Guid? dismissedId;
        lock (_gate)
        {
            // Example: the window ends at 10:05 and is later extended to 10:20; the stored value
            // differs, suppression is cleared, and the next during-add arrival toasts again. A
            // null deadline leaves the flag unchanged.
            if (enrollmentWindowEndsUtc is { } expiresUtc
                && _enrollmentWindowEndsUtc != expiresUtc)
                _systemNotificationSuppressed = false;
            _enrollmentWindowEndsUtc = enrollmentWindowEndsUtc;

            // Settings owns "which certificate was arriving while this page was open". The
            // annunciator must not keep that old target after the window closes, both so a
            // later unrelated client is not announced as enrollment and so stale
            // correlation state cannot linger for the whole process lifetime.
            if (_firstFingerprint is not null
                && !pending.Any(c => string.Equals(c.Fingerprint, _firstFingerprint, StringComparison.Ordinal)))
                ResetFirstEncounter();

            // A fully processed client has completed the user's trust decision. Retiring the
            // card with the queue is deterministic even if a recipient disposed its page during
            // navigation after the service had already released its live callbacks.
            if (pending.Count == 0)
            {
                _systemNotificationRaised = false;
                ResetFirstEncounter();
                dismissedId = _notificationId;
                _notificationId = null;
            }
            else
            {
                dismissedId = null;
            }
        }

        // This branch only runs when pending is empty, so it returns without calling Update.
        if (dismissedId is { } id)
        {
            _notifications.Dismiss(id);
            return;
        }

        if (pending.Count > 0)
            Update(pending);
    }

    private void Update(IReadOnlyList<OpcUaClientCertificateInfo> pending)
    {
        if (pending.Count == 0)
            return;

        Notification notification;
        Guid? replacedId;
        lock (_gate)
        {
            // Read under the lock so the text and the Review target describe the same client even
            // if an event changes them concurrently.
            var targetFingerprint = _firstFingerprint;
            var observedDisplayName = _firstDisplayName;
            var firstEncounterWasDuringAdd = targetFingerprint is not null
                && _trust.WasIdentifiedDuringAddClient(targetFingerprint);
            notification = CreateNotification(
                pending, targetFingerprint, observedDisplayName, firstEncounterWasDuringAdd);
            // Swapped under the lock so a concurrent Changed that empties the queue dismisses the
            // newest card's Id.
            replacedId = _notificationId;
            _notificationId = notification.Id;
        }

        if (replacedId is { } id)
            _notifications.Replace(id, notification);
        else
            _notifications.Show(notification);
    }

    private Notification CreateNotification(
        IReadOnlyList<OpcUaClientCertificateInfo> pending, string? targetFingerprint,
        string? observedDisplayName, bool firstEncounterWasDuringAdd)
    {
        var count = pending.Count;
        var title = count == 1
            ? Text("ClientTrust_CardTitleOne")
            : Text("ClientTrust_CardTitleMany", count);
        var message = FirstEncounterMessage(
            pending, targetFingerprint, observedDisplayName, firstEncounterWasDuringAdd);
        // With no remembered target, the Review action passes an empty string rather than null.
        var reviewTarget = targetFingerprint ?? string.Empty;
        return new Notification
        {
            Severity = NotificationSeverity.Warning,
            Title = title,
            Message = message,
            Actions =
            [
                new NotificationAction(
                    label: Text("Trust_Review"),
                    invoke: () => NavigateToClientAccess?.Invoke(reviewTarget))
            ]
        };
    }

    private string FirstEncounterMessage(
        IReadOnlyList<OpcUaClientCertificateInfo> pending, string? targetFingerprint,
        string? observedDisplayName, bool firstEncounterWasDuringAdd)
    {
        var count = pending.Count;
        // Both values are set and cleared together; without them the generic waiting text is used.
        if (targetFingerprint is not null && observedDisplayName is not null)
        {
            // For example, a 40-character fingerprint shows only its first 12 characters, while
            // shorter ones are shown whole.
            var shortFingerprint = targetFingerprint.Length > 12
                ? targetFingerprint[..12]
                : targetFingerprint;
            if (firstEncounterWasDuringAdd)
            {
                return count == 1
                    ? Text("ClientTrust_ConfirmedOne", observedDisplayName, shortFingerprint)
                    : Text("ClientTrust_ConfirmedMany", observedDisplayName, shortFingerprint, count);
            }

            return count == 1
                ? Text("ClientTrust_UnknownOne", observedDisplayName, shortFingerprint)
                : Text("ClientTrust_UnknownMany", observedDisplayName, shortFingerprint, count);
        }

        return count == 1
            ? Text("ClientTrust_WaitingOne")
            : Text("ClientTrust_WaitingMany", count);
    }

    private bool BeginSystemNotification(bool arrivedDuringAddClient)
    {
        lock (_gate)
        {
            // A during-add toast also marks the queue as raised, so a blocked arrival later in the
            // same run stays silent.
            if (arrivedDuringAddClient)
            {
                if (_systemNotificationSuppressed)
                    return false;
                _systemNotificationSuppressed = true;
                _systemNotificationRaised = true;
                return true;
            }

            // A blocked-client toast fires once, then stays off until OnTrustChanged sees the
            // queue empty.
            if (_systemNotificationRaised)
                return false;
            _systemNotificationRaised = true;
            return true;
        }
    }

    /// <summary>
    /// Newest LastSeenUtc first; materialised into an array so the count and fingerprint checks all
    /// work on one snapshot.
    /// </summary>
    private IReadOnlyList<OpcUaClientCertificateInfo> ReconcilePending()
        => _trust.Clients
            .Where(c => c.State == OpcUaClientTrustState.Pending)
            .OrderByDescending(c => c.LastSeenUtc)
            .ToArray();

    private void ResetFirstEncounter()
    {
        _firstFingerprint = null;
        _firstDisplayName = null;
    }

    /// <summary>
    /// The indexer without arguments is used when there is nothing to format; the LocalizedString
    /// converts implicitly to its string value.
    /// </summary>
    private string Text(string name, params object[] arguments)
        => arguments.Length == 0 ? _text[name] : _text[name, arguments];
}
