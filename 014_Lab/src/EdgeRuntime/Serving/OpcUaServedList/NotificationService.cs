using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;

namespace EdgeRuntime.Serving.OpcUaServedList;

internal sealed class NotificationService : Lab.Desktop.Application.Notifications.INotificationService
{
    /// <summary>
    /// Refresh uses a literal 4 rather than this constant; the two have to change together.
    /// </summary>
    internal const int MaxVisibleCount = 4;
    private readonly Lab.Desktop.Application.Shell.IUiDispatcher _dispatcher;
    private readonly Microsoft.Extensions.Localization.IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> _vocabulary;
    private readonly System.Collections.Generic.List<Lab.Desktop.Application.Notifications.Notification> _visible = new();
    private readonly System.Collections.Generic.List<Lab.Desktop.Application.Notifications.Notification> _heldBack = new();
    private Lab.Desktop.Application.Notifications.Notification _overflow;
    private System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Notifications.Notification> _active = [];
    private Lab.Desktop.Application.Notifications.NotificationAction _overflowAction;

    /// <summary>The title of the summary standing in for the notifications held back.</summary>
    internal string OverflowTitle
    {
        get
        {
            return (string)_vocabulary["Notices_MoreWaiting"];
        }
    }

    public NotificationService(Lab.Desktop.Application.Shell.IUiDispatcher dispatcher, Microsoft.Extensions.Localization.IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);

        _dispatcher = dispatcher;
        _vocabulary = vocabulary;
    }

    /// <summary>
    /// The notifications to present, newest first, at most four, led by the overflow summary when any
    /// are held back. Replaced wholesale on every change rather than exposed as a collection handlers
    /// could corrupt.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Notifications.Notification> Active
    {
        get
        {
            return _active;
        }

        private set
        {
            _active = value;
        }
    }

    /// <summary>
    /// Raised from the UI thread whenever the active set changes.
    /// </summary>
    public event EventHandler Changed;

    public void Show(Lab.Desktop.Application.Notifications.Notification notification)
    {
        _dispatcher.Post(() =>
        {
            // newest first, so the oldest is the first to be held back when the bound is reached
            _visible.Insert(0, notification);

            Refresh();

            // The timer starts when the notification is shown, even if Refresh moves it straight
            // into the held-back list.
            if (notification.AutoDismiss is TimeSpan d)
            {
                _ = DismissAfterAsync(notification, d);
            }
        });
    }

    public void Replace(Guid existingId, Lab.Desktop.Application.Notifications.Notification replacement)
    {
        _dispatcher.Post(() =>
        {
            for (int i = 0; i < _visible.Count; i++)
            {
                if (_visible[i].Id == existingId)
                {
                    _visible[i] = replacement;

                    Refresh();

                    ScheduleAutoDismiss(replacement);

                    return;
                }
            }

            // held back: replaced where it waits
            for (int j = 0; j < _heldBack.Count; j++)
            {
                if (_heldBack[j].Id == existingId)
                {
                    _heldBack[j] = replacement;

                    Refresh();

                    ScheduleAutoDismiss(replacement);

                    return;
                }
            }

            // An id that is neither visible nor held back makes the replacement shown as the
            // newest.
            _visible.Insert(0, replacement);

            Refresh();

            ScheduleAutoDismiss(replacement);
        });
    }

    public void Dismiss(Lab.Desktop.Application.Notifications.Notification notification)
    {
        _dispatcher.Post(() =>
        {
            // The non-short-circuit | removes from both lists even when the first succeeds;
            // Refresh runs only if something was removed.
            if (_visible.Remove(notification) | _heldBack.Remove(notification))
            {
                Refresh();
            }
        });
    }

    public void Dismiss(Guid id)
    {
        _dispatcher.Post(() =>
        {
            if (NotificationService.RemoveById(_visible, id) | NotificationService.RemoveById(_heldBack, id))
            {
                Refresh();
            }
        });
    }

    public void ConfigureOverflowAction(Lab.Desktop.Application.Notifications.NotificationAction action)
    {
        ArgumentNullException.ThrowIfNull(action);

        _dispatcher.Post(() =>
        {
            _overflowAction = action;

            // Rebuilds only when a summary already exists; otherwise the action is picked up at
            // the next Refresh.
            if (_overflow is not null)
            {
                Refresh();
            }
        });
    }

    private static bool RemoveById(System.Collections.Generic.List<Lab.Desktop.Application.Notifications.Notification> f, Guid g)
    {
        for (int i = f.Count - 1; i >= 0; i--)
        {
            if (f[i].Id == g)
            {
                f.RemoveAt(i);

                return true;
            }
        }

        return false;
    }

    /// <summary>Holds the visible set at <see cref="MaxVisibleCount"/> and rebuilds the overflow notification.</summary>
    /// <remarks>
    /// One overflow notification standing in for everything over the cap, rather than one each time
    /// the cap is exceeded.
    /// </remarks>
    private void Refresh()
    {
        // Overflow goes to the front of the held-back list, so the held-back list stays newest
        // first. With 6 visible, the oldest two move there.
        while (_visible.Count > 4)
        {
            _heldBack.Insert(0, _visible[_visible.Count - 1]);

            _visible.RemoveAt(_visible.Count - 1);
        }

        // Freed slots refill from the newest held-back entries, appended as the oldest visible
        // ones.
        while (_visible.Count < 4 && _heldBack.Count > 0)
        {
            _visible.Add(_heldBack[0]);

            _heldBack.RemoveAt(0);
        }

        if (_heldBack.Count == 0)
        {
            _overflow = null;
        }
        else
        {
            _overflow = new()
            {
                Id = _overflow?.Id ?? Guid.NewGuid(),
                Severity = NotificationSeverity.Warning,
                Title = OverflowTitle,
                Message = WaitingMessage(_heldBack.Count),
                Actions = _overflowAction is null ? [] : [_overflowAction],
            };
        }

        System.Collections.Generic.IReadOnlyList<Lab.Desktop.Application.Notifications.Notification> f;
        if (_overflow is not null)
        {
            // The summary leads, so the list can hold five entries: the summary and four visible
            // ones.
            f = [_overflow, .. _visible];
        }
        else
        {
            f = [.. _visible];
        }

        // A fresh list each time, so a reader holding the old one never sees it change.
        Active = f;

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private string WaitingMessage(int f)
    {
        // One waiting item has its own wording; otherwise the count is passed into the text.
        return (string)(f == 1 ? _vocabulary["Notices_OneWaiting"] : _vocabulary["Notices_ManyWaiting", f]);
    }

    private void ScheduleAutoDismiss(Notification f)
    {
        if (f.AutoDismiss is TimeSpan g)
        {
            _ = DismissAfterAsync(f, g);
        }
    }

    /// <summary>Takes the notification away once <paramref name="g"/> has passed, unless it has gone before.</summary>
    /// <remarks>
    /// Resumes off the UI thread; <see cref="Dismiss(Notification)"/> posts back to it.
    /// </remarks>
    private async Task DismissAfterAsync(Notification f, TimeSpan g)
    {
        try
        {
            // ConfigureAwait(false) resumes off the UI thread; Dismiss posts back, and a
            // notification already gone is ignored there.
            await Task.Delay(g).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
        }

        Dismiss(f);
    }
}
