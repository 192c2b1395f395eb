/*
 * Keeps one warning notification in step with the OPC UA server certificates that the trust
 * service holds as pending. The constructor subscribes to the service's Changed event, but trust
 * changes are ignored until RestoreCurrentState has run once. After that, each change rebuilds the
 * pending list, newest first, and Update shows, replaces or dismisses the card. The id of the card
 * on screen is the only shared state, and it is swapped under the lock.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Notifications;

/// <summary>
/// Owns the warning card shown while OPC UA server certificates this station refused, as a
/// client of its equipment, are waiting for an administrator.
/// </summary>
public sealed class OpcUaServerTrustAnnunciator : IDisposable
{
    private readonly Lock _gate = new();
    private readonly OpcUaServerTrustService _trust;
    private readonly INotificationService _notifications;
    private readonly IStringLocalizer<SettingsStrings> _text;
    /// <summary>
    /// Id of the card currently on screen, or null when none is shown; Update reads it to choose
    /// between Show, Replace and Dismiss.
    /// </summary>
    private Guid? _notificationId;
    /// <summary>
    /// Set once by RestoreCurrentState; until then OnTrustChanged returns without touching the
    /// card.
    /// </summary>
    private bool _started;

    public OpcUaServerTrustAnnunciator(
        OpcUaServerTrustService trust,
        INotificationService notifications,
        IStringLocalizer<SettingsStrings> text)
    {
        _trust = trust;
        _notifications = notifications;
        _text = text;
        _trust.Changed += OnTrustChanged;
    }

    /// <summary>Shell hook for the card's Review action; receives the route of the equipment access roster.</summary>
    public Action<string>? NavigateToEquipmentAccess { get; set; }

    /// <summary>Rebuilds the card from the pending queue; only the first call starts the annunciator.</summary>
    public void RestoreCurrentState()
    {
        lock (_gate)
        {
            if (_started)
                return;
            // Checked and set under the lock, so only one of two concurrent first calls goes on to
            // build the card.
            _started = true;
        }

        Update(Pending());
    }

    public void Dispose() => _trust.Changed -= OnTrustChanged;

    private void OnTrustChanged(object? sender, EventArgs e)
    {
        if (!_started)
            return;
        Update(Pending());
    }

    private void Update(IReadOnlyList<OpcUaServerCertificateInfo> pending)
    {
        Guid? replacedId;
        Notification? notification = null;
        lock (_gate)
        {
            // The old id is taken and the new one stored in one locked step. For example, with no
            // card shown and two pending, the card is shown; a later update with one pending
            // replaces it by that id; with none pending it is dismissed.
            replacedId = _notificationId;
            if (pending.Count == 0)
            {
                _notificationId = null;
            }
            else
            {
                notification = CreateNotification(pending);
                _notificationId = notification.Id;
            }
        }

        // Show, Replace and Dismiss run outside the lock, so notification callbacks cannot re-enter it.
        if (notification is null)
        {
            if (replacedId is { } dismissed)
                _notifications.Dismiss(dismissed);
            return;
        }

        if (replacedId is { } id)
            _notifications.Replace(id, notification);
        else
            _notifications.Show(notification);
    }

    private Notification CreateNotification(IReadOnlyList<OpcUaServerCertificateInfo> pending)
    {
        // Update only calls this with a non-empty list. The first entry is the most recently seen
        // server: its name and endpoint fill the single-server message, and its fingerprint goes
        // into the Review route.
        var first = pending[0];
        // The fingerprint is escaped so its characters cannot break the query string.
        var route = $"/connector?driver={DriverKind.OpcUa}&equipment={Uri.EscapeDataString(first.Fingerprint)}";
        return new Notification
        {
            Severity = NotificationSeverity.Warning,
            Title = pending.Count == 1 ? _text["ServerTrust_CardTitleOne"] : _text["ServerTrust_CardTitleMany", pending.Count],
            Message = pending.Count == 1
                ? _text["ServerTrust_WaitingOne", first.DisplayName, first.EndpointUrl]
                : _text["ServerTrust_WaitingMany", pending.Count],
            Actions =
            [
                new NotificationAction(
                    label: _text["Trust_Review"],
                    invoke: () => NavigateToEquipmentAccess?.Invoke(route))
            ]
        };
    }

    /// <summary>
    /// Materialised to an array, so the later Count and [0] reads see one fixed snapshot.
    /// </summary>
    private IReadOnlyList<OpcUaServerCertificateInfo> Pending()
        => _trust.Servers
            .Where(server => server.State == OpcUaServerTrustState.Pending)
            .OrderByDescending(server => server.LastSeenUtc)
            .ToArray();
}
