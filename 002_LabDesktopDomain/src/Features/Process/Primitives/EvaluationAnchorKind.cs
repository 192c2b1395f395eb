namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// What an evaluation runs against. Every anchor kind resolves to an
/// absolute datalog time range.
/// </summary>
public enum EvaluationAnchorKind
{
    /// <summary>
    /// Every kind resolves to an absolute datalog time range before judging.
    /// </summary>
    Run,
    TimeWindow,
    Segment,
}
