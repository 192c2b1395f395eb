using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Definitions;

/// <summary>A committed alarm transition, with its source and time (ADR-0034, ADR-0010).</summary>
public sealed record AlarmTransitionEvent(
    AlarmDefinition Alarm, AlarmTransition Transition, DateTimeOffset At, string Source);
