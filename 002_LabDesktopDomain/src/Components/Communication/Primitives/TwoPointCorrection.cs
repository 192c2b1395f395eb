/*
 * Carries the factor and offset pairs for a two-point correction at one numeric transform stage.
 */
namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// A readonly record struct, so two instances are equal only when all eight fields are equal.
/// </summary>
public readonly record struct TwoPointCorrection(
    NumericTransformStage Stage,
    bool BaselineEnabled,
    double BaselineFactor,
    double BaselineOffset,
    double CorrectionFactor,
    double CorrectionOffset,
    double CandidateFactor,
    double CandidateOffset);
