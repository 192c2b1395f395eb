namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

using Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// How each <see cref="AlarmPriority"/> draws.
/// <br/> Shared because the editors and the viewer colour their controls by priority; a priority nobody has set draws neutral.
/// This is colour only.
/// </summary>
public static class AlarmSeverity {
    /// <summary>The priority's tone name; <c>neutral</c> for a priority nobody has set.</summary>
    public static string Tone(AlarmPriority? priority)
        => priority switch {
            AlarmPriority.High   => "critical",
            AlarmPriority.Medium => "caution",
            AlarmPriority.Low    => "attention",
            _                    => "neutral"
        };

    /// <summary>The CSS variable that priority's row draws in.</summary>
    public static string ColorVar(AlarmPriority? priority)
        => priority switch {
            AlarmPriority.High   => "var(--color-critical)",
            AlarmPriority.Medium => "var(--color-caution)",
            AlarmPriority.Low    => "var(--color-accent-text)",
            _                    => "var(--color-text-secondary)"
        };

    /// <summary>The priority's indicator dot.</summary>
    public static StateDot.DotState Dot(AlarmPriority? priority)
        => priority switch {
            AlarmPriority.High   => StateDot.DotState.Critical,
            AlarmPriority.Medium => StateDot.DotState.Caution,
            AlarmPriority.Low    => StateDot.DotState.Attention,
            _                    => StateDot.DotState.Neutral
        };
}
