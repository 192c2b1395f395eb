namespace Lab.Desktop.Application.Notifications;

/// <summary>
/// Raises and retires notifications, and holds the active set for the shell to present.
/// </summary>
/// <remarks>
/// What is shown is bounded: once four notifications are active, further ones are held
/// back and announced together as a single notification.
/// </remarks>
public interface INotificationService
{
    IReadOnlyList<Notification> Active { get; }

    event EventHandler Changed;

    void Show(Notification notification);

    /// <summary>Retires the notification this <paramref name="replacement"/> stands in for and shows it in its place.</summary>
    void Replace(Guid existingId, Notification replacement)
    {
        // Default for implementations without their own: dismiss, then show, so the replacement is
        // added as a new newest entry.
        Dismiss(existingId);

        Show(replacement);
    }

    void Dismiss(Notification notification);

    void Dismiss(Guid id);

    /// <summary>
    /// Sets the action the overflow notification carries — the one summarising the notifications the
    /// bound has held back.
    /// </summary>
    void ConfigureOverflowAction(NotificationAction action)
    {
    }
}
