/*
 * Forwards notifications to a callback that the shell host installs, and decides when one should
 * go to the operating system. A missing or failing callback never disturbs the caller.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Bridges in-application notification requests to the host operating system's notification surface.
/// Uses a host callback so the platform dependency remains in the shell layer.
/// </summary>
public sealed class SystemNotificationBridge
{
    /// <summary>
    /// Whether a system notification is delivered: only when the shell window is out of sight or minimized, since a visible window shows the message itself.
    /// </summary>
    public static bool ShouldDeliver(bool shellVisible, bool shellMinimized)
    {
        // Example: a visible window that is not minimized gives false; a hidden window or a
        // minimized one gives true.
        return !shellVisible | shellMinimized;
    }

    /// <summary>
    /// Set by the shell host to deliver a system notification.
    /// </summary>
    public Action<string, string>? AnnounceToSystem
    {
        get;
        set;
    }

    /// <summary>
    /// Requests a system notification with the given title and message.
    /// </summary>
    public void Request(string title, string message)
    {
        try
        {
            // With no callback set, the request is dropped silently.
            AnnounceToSystem?.Invoke(title, message);
        }
        catch (Exception cause)
        {
            // Exceptions from the host are logged and swallowed, so a failed system notification
            // never reaches the caller.
            AppLog.For(LogSource.App).Warning(cause, "System notification delivery failed for {Title}; the in-window surface remains active", title);
        }
    }
}
