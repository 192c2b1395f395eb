namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// An alarm state transition reported to <see cref="IAlarmNotificationSink"/>.
/// </summary>
/// <param name="From">The state before the transition.</param>
/// <param name="To">The state after it.</param>
public sealed record AlarmTransition(AlarmState From, AlarmState To);
