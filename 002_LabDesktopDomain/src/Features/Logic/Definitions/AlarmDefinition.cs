using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations.Schema;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Definitions;

/// <summary>
/// An alarm definition with an in-memory latched state machine (ADR-0034). The guard is a trigger
/// object (ADR-0038). State is runtime-only: a restart presents NORMAL with GOOD false, and an
/// un-acknowledged alarm that clears latches as CLEARED_UNACKED. On/off delays are ms durations.
/// </summary>
public sealed class AlarmDefinition : INotifyPropertyChanged
{
    /// <summary>
    /// Runtime state is not persisted or copied; a fresh or copied alarm always starts NORMAL with
    /// GOOD false and no pending timers.
    /// </summary>
    private AlarmState _state = AlarmState.Normal;
    private bool _good;
    private DateTimeOffset? _activeSince;
    private DateTimeOffset? _lastTransitionAt;
    private DateTimeOffset? _pendingRaiseSince;
    private DateTimeOffset? _pendingClearSince;

    public AlarmDefinition() { }

    [SetsRequiredMembers]
    public AlarmDefinition(AlarmDefinition source)
    {
        CopyStateFrom(source);
    }

    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public Guid? FolderId { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>Guard — a boolean trigger object (ADR-0038).</summary>
    public string Condition { get; set; } = string.Empty;
    public AlarmPriority Priority { get; set; } = AlarmPriority.Medium;
    public string? Message { get; set; }
    public int OnDelayMs { get; set; }
    public int OffDelayMs { get; set; }
    public bool RequiresAck { get; set; } = true;
    public AlarmNotificationKind Notification { get; set; }

    [NotMapped]
    public AlarmState CurrentState => _state;

    [NotMapped]
    public bool IsActive => _state is AlarmState.ActiveUnacked or AlarmState.ActiveAcked;

    [NotMapped]
    public bool IsAcked => _state is not (AlarmState.ActiveUnacked or AlarmState.ClearedUnacked);

    /// <summary>Whether the condition variable was good when last evaluated.</summary>
    public bool State() => _good;

    public DateTimeOffset? ActiveSince() => _activeSince;

    public DateTimeOffset? LastTransitionAt() => _lastTransitionAt;

    /// <summary>
    /// Evaluates a condition read. NORMAL and CLEARED_UNACKED alarms raise after the on-delay
    /// holds true; raising goes to ACTIVE_UNACKED, or ACTIVE_ACKED when acknowledge is not
    /// required. ACTIVE_UNACKED and ACTIVE_ACKED alarms clear after the off-delay holds false;
    /// an un-acked alarm clearing goes to CLEARED_UNACKED (until acknowledged), an acked one to
    /// NORMAL. A quality failure holds the current state and resets both delay timers.
    /// </summary>
    /// <returns>The transition this condition triggered, or null when the state stayed.</returns>
    public AlarmTransition? ApplyCondition(bool? condition, bool good, DateTimeOffset now)
    {
        // A bad or missing read clears both pending timers, so a delay must restart from zero
        // after quality returns.
        if (!good || condition is null)
        {
            _pendingRaiseSince = null;
            _pendingClearSince = null;
            SetGood(false);
            return null;
        }
        SetGood(true);
        switch (_state)
        {
            case AlarmState.Normal:
            case AlarmState.ClearedUnacked:
                {
                    // A false read in a raise-eligible state cancels the pending raise; the
                    // on-delay must hold continuously true.
                    if (!(bool)condition)
                    {
                        _pendingRaiseSince = null;
                        return null;
                    }
                    // Starts the on-delay clock at the first true read only. Example: OnDelayMs
                    // 500, first true at t=0, raises at the first true read at t>=500.
                    _pendingRaiseSince ??= now;
                    // An OnDelayMs of zero or less raises on the first true read.
                    if ((now - _pendingRaiseSince.Value).TotalMilliseconds < OnDelayMs)
                    {
                        return null;
                    }
                    _pendingRaiseSince = null;
                    _activeSince = now;
                    // A raise from CLEARED_UNACKED drops the old latch; the alarm becomes active
                    // again with a new ActiveSince.
                    return TransitionTo(RequiresAck ? AlarmState.ActiveUnacked : AlarmState.ActiveAcked, now);
                }
            case AlarmState.ActiveUnacked:
            case AlarmState.ActiveAcked:
                {
                    if ((bool)condition)
                    {
                        _pendingClearSince = null;
                        return null;
                    }
                    _pendingClearSince ??= now;
                    // An OffDelayMs of zero or less clears on the first false read.
                    if ((now - _pendingClearSince.Value).TotalMilliseconds < OffDelayMs)
                    {
                        return null;
                    }
                    _pendingClearSince = null;
                    // An acked alarm, or one whose RequiresAck was turned off while active, clears
                    // straight to NORMAL.
                    if (_state == AlarmState.ActiveUnacked && RequiresAck)
                    {
                        // ActiveSince is kept through the latch and only cleared once the alarm
                        // reaches NORMAL.
                        return TransitionTo(AlarmState.ClearedUnacked, now);
                    }
                    _activeSince = null;
                    return TransitionTo(AlarmState.Normal, now);
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Client acknowledge: ACTIVE_UNACKED to ACTIVE_ACKED, CLEARED_UNACKED clears its latch to
    /// NORMAL, and states already acknowledged take no action. Returns the transition taken.
    /// </summary>
    public AlarmTransition? Acknowledge(DateTimeOffset now) => _state switch
    {
        AlarmState.ActiveUnacked => TransitionTo(AlarmState.ActiveAcked, now),
        AlarmState.ClearedUnacked => ClearLatch(now),
        _ => null,
    };

    /// <summary>
    /// Server-side reset (ADR-0034): clears any latch and returns the alarm to NORMAL with GOOD
    /// false and timers cleared. Returns the transition taken, or null when already NORMAL.
    /// </summary>
    public AlarmTransition? Reset(DateTimeOffset now)
    {
        // Timers and GOOD are reset even when already NORMAL, so a reset always restarts delay
        // timing.
        _pendingRaiseSince = null;
        _pendingClearSince = null;
        SetGood(false);
        if (_state == AlarmState.Normal)
        {
            return null;
        }
        _activeSince = null;
        return TransitionTo(AlarmState.Normal, now);
    }

    private AlarmTransition? ClearLatch(DateTimeOffset now)
    {
        _activeSince = null;
        return TransitionTo(AlarmState.Normal, now);
    }

    /// <summary>
    /// Always reports a transition, even to the same state; callers must check state first, as
    /// Reset does.
    /// </summary>
    private AlarmTransition TransitionTo(AlarmState to, DateTimeOffset now)
    {
        var from = _state;
        _state = to;
        _lastTransitionAt = now;
        OnPropertyChanged(nameof(CurrentState));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsAcked));
        return new AlarmTransition(from, to);
    }

    /// <summary>
    /// Changing GOOD raises no notification; State() must be polled.
    /// </summary>
    private void SetGood(bool good)
    {
        if (_good == good)
        {
            return;
        }
        _good = good;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Copies configuration only; runtime state and Id are left as they are on the target.
    /// </summary>
    [MemberNotNull(nameof(Name))]
    public void CopyStateFrom(AlarmDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        Description = source.Description;
        FolderId = source.FolderId;
        Enabled = source.Enabled;
        Condition = source.Condition;
        Priority = source.Priority;
        Message = source.Message;
        OnDelayMs = source.OnDelayMs;
        OffDelayMs = source.OffDelayMs;
        RequiresAck = source.RequiresAck;
        Notification = source.Notification;
    }

    public AlarmDefinition CreateDetachedCopy()
        => new AlarmDefinition(this) { Id = Id };
}
