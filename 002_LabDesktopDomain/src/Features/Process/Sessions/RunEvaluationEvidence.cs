using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// A verdict and the sample counts behind it.
/// </summary>
public sealed record RunEvaluationEvidence(
    RunVerdict Verdict,
    int SamplesEvaluated,
    int SamplesOut,
    int SamplesUnavailable,
    int SamplesInvalid);
