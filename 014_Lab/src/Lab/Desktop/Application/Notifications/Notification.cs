using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Application.Notifications;

/// <summary>An action a notification carries, invoked when its operator takes it.</summary>
public sealed class NotificationAction(string label, Action invoke, bool isStationMutation = false, LocalPermission? requires = null, Func<string> refusal = null)
{
    public string Label { get; } = label;

    /// <summary>What the act does when taken.</summary>
    public Action Invoke { get; } = invoke;

    /// <summary>
    /// Whether the act changes station state.
    /// </summary>
    public bool IsStationMutation { get; } = isStationMutation;

    /// <summary>
    /// The permission the act requires, if any.
    /// </summary>
    public LocalPermission? Requires { get; } = requires;

    /// <summary>
    /// The reason the act would be refused, or <see langword="null"/> when there is none.
    /// </summary>
    public Func<string> Refusal { get; } = refusal;

    /// <summary>
    /// The reason this is refused <em>right now</em>, or <see langword="null"/> when <see cref="Invoke"/>
    /// would run. An act that would mutate the station's state is refused while the runtime is stopped;
    /// otherwise <see cref="Refusal"/> decides.
    /// </summary>
    public string RefusedNow(bool runtimeStopped, Microsoft.Extensions.Localization.IStringLocalizer vocabulary)
    {
        // A stopped runtime refuses a station mutation before Refusal is consulted; otherwise a
        // null Refusal means the act would run.
        return runtimeStopped && IsStationMutation ? Shell.StationLockRefusalText.RuntimeStopped(vocabulary) : Refusal?.Invoke();
    }
}

/// <summary>
/// A transient notification.
/// </summary>
/// <remarks>
/// Actions are optional and start empty.
/// </remarks>
public sealed class Notification
{
    /// <summary>
    /// Each instance gets a fresh identity unless an initializer sets Id, as the overflow summary
    /// does to keep one identity across rebuilds.
    /// </summary>
    private readonly Guid _id = Guid.NewGuid();
    private readonly NotificationSeverity _severity;
    private readonly NotificationScope _scope;
    private readonly string _title;
    private readonly string _message;
    /// <summary>
    /// Starts as an empty list so Actions is never null unless an initializer sets it so.
    /// </summary>
    private readonly IReadOnlyList<NotificationAction> _actions = [];
    private readonly TimeSpan? _autoDismiss;

    /// <summary>
    /// The identity by which a notification is dismissed or replaced.
    /// </summary>
    public Guid Id
    {
        get
        {
            return _id;

        }

        init
        {
            _id = value;
        }
    }

    public NotificationSeverity Severity
    {
        get
        {
            return _severity;
        }

        init
        {
            _severity = value;
        }
    }

    public NotificationScope Scope
    {
        get
        {
            return _scope;
        }

        init
        {
            _scope = value;
        }
    }

    public string Title
    {
        get
        {
            return _title;
        }

        init
        {
            _title = value;
        }
    }

    /// <summary>
    /// Required, so every notification must be given a message when created.
    /// </summary>
    public required string Message
    {
        get
        {
            return _message;
        }

        init
        {
            _message = value;
        }
    }

    public IReadOnlyList<NotificationAction> Actions
    {
        get
        {
            return _actions;
        }

        init
        {
            _actions = value;
        }
    }

    /// <summary>
    /// How long until it removes itself, or <see langword="null"/> to stay until dismissed.
    /// </summary>
    public TimeSpan? AutoDismiss
    {
        get
        {
            return _autoDismiss;
        }

        init
        {
            _autoDismiss = value;
        }
    }
}
