using System;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Autonomous two-point assistant. The two read values belong to the editor view: moving
/// between the ScaleFactor/CalibrationFactor rows must not erase a pending set of readings.
/// The expected values and captured reads are an unsaved candidate for one explicit Tag edit.
/// </summary>
public sealed class TwoPointAssistantSession
{
    public TwoPointAssistantSession(NumericTransformStage stage)
    {
        if (!Enum.IsDefined(stage))
        {
            throw new ArgumentOutOfRangeException(nameof(stage));
        }

        Stage = stage;
    }

    public NumericTransformStage Stage { get; }
    private double? _point1Read;
    private double? _point2Read;
    private StageBaseline? _readingBaseline;

    /// <summary>
    /// User-visible reason for a discarded live reading set.
    /// </summary>
    public static string BaselineChangedMessage(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["TwoPoint_BaselineChanged"];
    }

    /// <summary>Expected value for the first reference, in real-unit space after the active stage.</summary>
    public double? Point1Expected { get; set; }
    /// <summary>
    /// First live value read after the active stage. Setting it clears the capture time.
    /// </summary>
    public double? Point1Read
    {
        get => _point1Read;
        set => SetPointRead(1, value);
    }
    /// <summary>Application observation time of the Point 1 live reading, when captured.</summary>
    public DateTimeOffset? Point1CapturedAt { get; private set; }

    /// <summary>Expected value for the second reference, in the same real units as Point 1.</summary>
    public double? Point2Expected { get; set; }
    /// <summary>
    /// Second live value read after the active stage. Setting it clears the capture time.
    /// </summary>
    public double? Point2Read
    {
        get => _point2Read;
        set => SetPointRead(2, value);
    }
    /// <summary>Application observation time of the Point 2 live reading, when captured.</summary>
    public DateTimeOffset? Point2CapturedAt { get; private set; }

    /// <summary>
    /// Edits one reading and clears its capture time. The baseline is dropped once both
    /// readings are empty.
    /// </summary>
    public void SetPointRead(int point, double? value)
    {
        ValidatePoint(point);
        SetPointReadCore(point, value);
    }

    /// <summary>Manual edit that first protects an existing captured set from a stale baseline.</summary>
    /// <returns>True when the baseline changed and any old set was deliberately discarded.</returns>
    public bool SetPointRead(int point, double? value, ChannelNode channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ValidatePoint(point);
        // Only a finite value can restart the set against a new baseline; clearing a point or
        // entering NaN never discards the partner reading.
        var restarted = value is { } finite
            && double.IsFinite(finite)
            && PrepareBaselineForReading(ReadStageBaseline(channel.CreatePipelinePreviewTag()));
        // The edit is stored after any baseline restart, so the new value survives the wipe in
        // PrepareBaselineForReading.
        SetPointReadCore(point, value);
        return restarted;
    }

    private void SetPointReadCore(int point, double? value)
    {
        switch (point)
        {
            case 1:
                _point1Read = value;
                Point1CapturedAt = null;
                break;
            case 2:
                _point2Read = value;
                Point2CapturedAt = null;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(point));
        }

        // With no readings left there is nothing to pair, so the next reading or capture starts a
        // fresh baseline.
        if (_point1Read is null && _point2Read is null)
        {
            _readingBaseline = null;
        }
    }

    /// <summary>
    /// Captures the active stage value from the latest good reading and stamps it with
    /// <paramref name="now"/>.
    /// </summary>
    public string? Capture(int point, ChannelNode channel, DateTimeOffset now, IStringLocalizer text)
        => Capture(point, channel, now, text, out _);

    /// <summary>Captures a point and reports whether an unrelated older set was discarded.</summary>
    public string? Capture(int point, ChannelNode channel, DateTimeOffset now, IStringLocalizer text,
        out bool startedNewSet)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(text);
        ValidatePoint(point);
        startedNewSet = false;
        var reading = channel.LatestReading;
        // A bad-communication reading is refused before any state changes, so existing points and
        // the baseline stay untouched.
        if (!reading.CommunicationGood)
        {
            return text["TwoPoint_NeedsGoodReading"];
        }

        var sample = channel.CreatePipelinePreviewTag();
        // The latest raw reading is replayed through a preview copy of the current pipeline, so
        // the captured value is the active stage's output and the channel itself is not changed.
        sample.ApplyReading(reading.Raw, reading.CommunicationGood, reading.SourceTimestamp, reading.ApplicationTimestamp);
        var value = GetStageValue(sample, Stage);
        if (value is not { } read || !double.IsFinite(read))
        {
            return text["TwoPoint_StageValueNotFinite"];
        }

        // The baseline is checked only after the value proved finite; a failed capture never
        // discards an older set.
        startedNewSet = PrepareBaselineForReading(ReadStageBaseline(sample));
        if (point == 1)
        {
            _point1Read = read;
            Point1CapturedAt = now;
        }
        else
        {
            _point2Read = read;
            Point2CapturedAt = now;
        }

        return null;
    }

    /// <summary>Evaluates the complete two-point form. Error texts are already localized.</summary>
    public TwoPointEvaluation Evaluate(ChannelNode channel, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(text);
        var sampleTag = channel.CreatePipelinePreviewTag();
        var currentBaseline = ReadStageBaseline(sampleTag);
        // Readings entered without a channel, through the simple SetPointRead, have no baseline
        // yet; the current one is adopted here.
        if (_readingBaseline is null && (_point1Read.HasValue || _point2Read.HasValue))
        {
            _readingBaseline = currentBaseline;
        }
        else if (_readingBaseline is { } capturedBaseline && capturedBaseline != currentBaseline)
        {
            // A changed baseline fails the evaluation but keeps the readings, so the user sees the
            // reason rather than a silent wipe.
            return Failure(BaselineChangedMessage(text));
        }

        if (Point1Expected is not { } expected1 || Point1Read is not { } read1
            || Point2Expected is not { } expected2 || Point2Read is not { } read2)
        {
            return Failure(text["TwoPoint_NeedsBothPoints"]);
        }

        if (!sampleTag.TryCalculateTwoPointCorrection(
            Stage,
            expected1,
            read1,
            expected2,
            read2,
            out var correction,
            out var failure))
        {
            return Failure(MessageFor(failure, text));
        }

        var point1 = PreviewPoint(channel, correction, read1, expected1);
        var point2 = PreviewPoint(channel, correction, read2, expected2);
        if (point1 is null || point2 is null)
        {
            return Failure(text["TwoPoint_CandidateNotEvaluated"]);
        }

        // A missing live preview does not fail the evaluation; it falls back to an empty preview.
        return new(null, correction, point1, point2, PreviewLive(channel, correction) ?? TwoPointPipelinePreview.Empty);
    }

    private TwoPointPipelinePreview? PreviewPoint(
        ChannelNode channel,
        TwoPointCorrection correction,
        double read,
        double expected)
    {
        // The "before" value is the stage output with that stage's own correction removed, so the
        // preview compares an uncorrected read with the correction alone.
        var tag = CreatePassThroughTag(channel);
        tag.ApplyReading(read, true, null, null);
        if (GetStageValue(tag, Stage) is not { } before || !double.IsFinite(before))
        {
            return null;
        }

        // Only the computed correction is applied here; for a good fit, "after" should land close
        // to expected.
        var candidate = CreateCorrectionOnlyTag(channel, correction);
        candidate.ApplyReading(read, true, null, null);
        if (GetStageValue(candidate, Stage) is not { } after || !double.IsFinite(after))
        {
            return null;
        }

        return new(before, after, expected, candidate.ValueToReal());
    }

    private TwoPointPipelinePreview? PreviewLive(ChannelNode channel, TwoPointCorrection correction)
    {
        var raw = channel.LatestReading;
        if (raw.Raw is null)
        {
            return null;
        }

        var currentTag = channel.CreatePipelinePreviewTag();
        currentTag.ApplyReading(raw.Raw, raw.CommunicationGood, raw.SourceTimestamp, raw.ApplicationTimestamp);
        if (GetStageValue(currentTag, Stage) is not { } current || !double.IsFinite(current))
        {
            return null;
        }

        var candidateTag = channel.CreatePipelinePreviewTag();
        // The candidate is set before the reading is applied so that the stage value is computed
        // with the candidate factor and offset.
        ApplyCandidate(candidateTag, correction);
        candidateTag.ApplyReading(raw.Raw, raw.CommunicationGood, raw.SourceTimestamp, raw.ApplicationTimestamp);
        if (GetStageValue(candidateTag, Stage) is not { } candidate || !double.IsFinite(candidate))
        {
            return null;
        }

        var final = CreateCorrectionOnlyTag(channel, correction);
        // The current stage output is fed back in as the raw input of a correction-only tag, so
        // finalRead shows what the correction alone does to today's live value.
        final.ApplyReading(current, raw.CommunicationGood, raw.SourceTimestamp, raw.ApplicationTimestamp);
        if (GetStageValue(final, Stage) is not { } finalRead || !double.IsFinite(finalRead))
        {
            return null;
        }

        return new(current, candidate, finalRead, candidateTag.ValueToReal());
    }

    private Tag CreateCorrectionOnlyTag(ChannelNode channel, TwoPointCorrection correction)
    {
        var tag = channel.CreatePipelinePreviewTag();
        switch (Stage)
        {
            case NumericTransformStage.Scale:
                tag.ScaleEnabled = true;
                tag.ScaleFactor = correction.CorrectionFactor;
                tag.ScaleOffset = correction.CorrectionOffset;
                break;
            case NumericTransformStage.Calibration:
                // Scale is turned off so only the calibration correction acts on the raw read,
                // matching the pass-through tag.
                tag.ScaleEnabled = false;
                tag.CalibrationEnabled = true;
                tag.CalibrationFactor = correction.CorrectionFactor;
                tag.CalibrationOffset = correction.CorrectionOffset;
                break;
        }

        return tag;
    }

    private Tag CreatePassThroughTag(ChannelNode channel)
    {
        // Scale is always removed; for the Calibration stage Calibration is removed as well,
        // matching the correction-only candidate, which also disables Scale.
        var tag = channel.CreatePipelinePreviewTag();
        tag.ScaleEnabled = false;
        if (Stage == NumericTransformStage.Calibration)
        {
            tag.CalibrationEnabled = false;
        }

        return tag;
    }

    private static void ApplyCandidate(Tag tag, TwoPointCorrection correction)
    {
        switch (correction.Stage)
        {
            case NumericTransformStage.Scale:
                tag.ScaleEnabled = true;
                tag.ScaleFactor = correction.CandidateFactor;
                tag.ScaleOffset = correction.CandidateOffset;
                break;
            case NumericTransformStage.Calibration:
                tag.CalibrationEnabled = true;
                tag.CalibrationFactor = correction.CandidateFactor;
                tag.CalibrationOffset = correction.CandidateOffset;
                break;
        }
    }

    private static double? GetStageValue(Tag tag, NumericTransformStage stage) => stage switch
    {
        NumericTransformStage.Scale => tag.ValueScaled,
        NumericTransformStage.Calibration => tag.ValueCalibrated,
        _ => null
    };

    /// <summary>
    /// Returns true only when an existing baseline differed and the captured set was thrown away;
    /// the first baseline is adopted silently.
    /// </summary>
    private bool PrepareBaselineForReading(StageBaseline currentBaseline)
    {
        if (_readingBaseline is null)
        {
            _readingBaseline = currentBaseline;
            return false;
        }

        if (_readingBaseline == currentBaseline)
        {
            return false;
        }

        // A captured point must pair with the effective correction that was active when it
        // was read. Once the active stage changes, both the partner point and its timestamp
        // become ineligible for the new baseline.
        _point1Read = null;
        _point2Read = null;
        Point1CapturedAt = null;
        Point2CapturedAt = null;
        // The new baseline is adopted so the reading that caused the restart starts the next set.
        _readingBaseline = currentBaseline;
        return true;
    }

    private readonly record struct StageBaseline(bool Enabled, double Factor, double Offset);

    private StageBaseline ReadStageBaseline(Tag tag)
    {
        var (enabled, factor, offset) = Stage switch
        {
            NumericTransformStage.Scale => (tag.ScaleEnabled, tag.ScaleFactor, tag.ScaleOffset),
            NumericTransformStage.Calibration => (tag.CalibrationEnabled, tag.CalibrationFactor, tag.CalibrationOffset),
            _ => throw new ArgumentOutOfRangeException(nameof(Stage))
        };

        // A disabled stage counts as the identity factor 1 and offset 0, so stored factor or
        // offset values it ignores do not register as a baseline change.
        if (!enabled)
        {
            return new(false, 1d, 0d);
        }

        return new(true, factor, offset);
    }

    private static TwoPointEvaluation Failure(string error)
        => new(error, null, TwoPointPipelinePreview.Empty, TwoPointPipelinePreview.Empty, TwoPointPipelinePreview.Empty);

    /// <summary>
    /// Any failure not listed here, including values added later, falls back to a general refusal
    /// text.
    /// </summary>
    private static string MessageFor(TwoPointCorrectionFailure failure, IStringLocalizer text) => failure switch
    {
        TwoPointCorrectionFailure.NonNumericTag => text["TwoPoint_NonNumericTag"],
        TwoPointCorrectionFailure.NonFinitePoint => text["TwoPoint_NonFinitePoint"],
        TwoPointCorrectionFailure.ExpectedValuesEqual => text["TwoPoint_ExpectedValuesEqual"],
        TwoPointCorrectionFailure.ReadValuesIndistinguishable => text["TwoPoint_ReadValuesIndistinguishable"],
        TwoPointCorrectionFailure.DifferenceOverflow => text["TwoPoint_DifferenceOverflow"],
        TwoPointCorrectionFailure.CurrentStageInvalid => text["TwoPoint_CurrentStageInvalid"],
        TwoPointCorrectionFailure.CorrectionOverflow => text["TwoPoint_CorrectionOverflow"],
        TwoPointCorrectionFailure.CandidateOverflow => text["TwoPoint_CandidateOverflow"],
        TwoPointCorrectionFailure.CandidateNotInvertible => text["TwoPoint_CandidateNotInvertible"],
        _ => text["TwoPoint_StageRefusesCorrection"]
    };

    private static void ValidatePoint(int point)
    {
        if (point is not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(point));
        }
    }
}

/// <summary>User-facing Evaluate result. Error is localized text ready for display.</summary>
public sealed partial record TwoPointEvaluation(
    string? Error,
    TwoPointCorrection? Correction,
    TwoPointPipelinePreview Point1,
    TwoPointPipelinePreview Point2,
    TwoPointPipelinePreview Live);
