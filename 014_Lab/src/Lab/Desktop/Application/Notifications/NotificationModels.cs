/*
 * Severity levels for notifications, and whether one shows on every screen or on one station.
 */
namespace Lab.Desktop.Application.Notifications;

public enum NotificationSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

public enum NotificationScope
{
    EveryScreen = 0,
    Station = 1,
}
