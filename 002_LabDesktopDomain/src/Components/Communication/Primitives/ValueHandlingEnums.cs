namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>What a value beyond its limits becomes.</summary>
public enum LimitAction
{
    /// <summary>
    /// Null is the default, so an out-of-limit value becomes null unless set otherwise.
    /// </summary>
    Null,
    Clamp,
    ErrorAndNull,
    ErrorAndClamp,
    NaN
}

/// <summary>What a NaN reading becomes: passed on as it is, or replaced.</summary>
public enum NaNAction
{
    /// <summary>
    /// PassThrough is the default.
    /// </summary>
    PassThrough,
    Replace
}

/// <summary>Which stage of a numeric transform a correction applies to.</summary>
public enum NumericTransformStage
{
    /// <summary>
    /// Scale is the default stage.
    /// </summary>
    Scale,
    Calibration
}

/// <summary>What a failed read shows: the error, the last good value, or a replacement.</summary>
public enum ReadFailureAction
{
    /// <summary>
    /// ShowError is the default.
    /// </summary>
    ShowError,
    HoldLastGood,
    Replace
}

/// <summary>Which substitution a value went through, if any.</summary>
public enum ValueSubstitution
{
    /// <summary>
    /// None is the default, so an unset value means no substitution took place.
    /// </summary>
    None,
    NaNReplaced,
    LastGoodHeld,
    ReadFailureReplaced,

    /// <summary>
    /// A sample substituted publicly: it carries its own raw value and source timestamp, published as they are.
    /// </summary>
    PublicSubstituted
}

/// <summary>Why a two-point correction cannot be worked out.</summary>
public enum TwoPointCorrectionFailure
{
    /// <summary>
    /// None is the default, so an unset failure means the correction can be worked out.
    /// </summary>
    None,
    NonNumericTag,
    NonFinitePoint,
    ExpectedValuesEqual,
    /// <summary>
    /// Two readings too close to tell apart, which would make the slope divide by almost nothing.
    /// </summary>
    ReadValuesIndistinguishable,
    DifferenceOverflow,
    CurrentStageInvalid,
    CorrectionOverflow,
    CandidateOverflow,
    CandidateNotInvertible,
    UnsupportedStage
}
