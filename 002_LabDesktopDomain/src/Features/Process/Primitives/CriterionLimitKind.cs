namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// How a criterion's limits are determined: absolute thresholds, or
/// offsets from the same cycle's setpoint on the limited channel (available
/// only where a setpoint is defined for that channel).
/// </summary>
public enum CriterionLimitKind
{
    /// <summary>
    /// RelativeToSetpoint needs a setpoint on the limited channel.
    /// </summary>
    FixedBand,
    RelativeToSetpoint,
}
