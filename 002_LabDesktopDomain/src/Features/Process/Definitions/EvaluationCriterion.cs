namespace Lab.Desktop.Domain.Features.Process.Definitions;

using System.Globalization;
using Primitives;

/// <summary>
/// One pass/fail rule in a finite-sample evaluation.
///
/// One code path: every criterion checks <i>a sample of a finite series</i>.
/// <see cref="EvaluationAnchorKind"/> picks which one, and
/// <see cref="CriterionLimitKind"/> picks where its limits come from.
/// </summary>
/// <remarks>
/// <see cref="ProcessProcedure.Identity"/>, not this, is what a startup action's
/// criteria are joined to — see that member's remarks.
/// </remarks>
public sealed class EvaluationCriterion
{
    /// <summary>Required by EF Core for materialization; all properties init.</summary>
    public EvaluationCriterion()
    {
    }

    /// <summary>
    /// ChannelId and ReferenceChannelId are not copied, and Id is fresh, so the caller must
    /// re-point both channels on the copy.
    /// </summary>
    public EvaluationCriterion(EvaluationCriterion source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        Anchor = source.Anchor;
        SegmentIndex = source.SegmentIndex;
        StabilizationMs = source.StabilizationMs;
        WindowStartMs = source.WindowStartMs;
        WindowEndMs = source.WindowEndMs;
        Mode = source.Mode;
        LimitKind = source.LimitKind;
        Min = source.Min;
        Max = source.Max;
        Tolerance = source.Tolerance;
        Severity = source.Severity;
        Order = source.Order;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid EvaluationId { get; set; }
    public EvaluationDefinition? Evaluation { get; set; }

    /// <summary>
    /// Display-only label. Identity — the sample value the operator sees, a
    /// segment graph, the saved grid — keys on
    /// <see cref="EvaluationDefinition.Identity"/> plus the criterion's own array
    /// position. Renaming a criterion never orphans a segment's saved limits.
    /// </summary>
    public string? Name { get; set; }
    public Guid ChannelId { get; set; }
    public ProcessChannel? Channel { get; set; }
    public EvaluationAnchorKind Anchor { get; set; }

    /// <summary>Required when <see cref="Anchor"/> is <see cref="EvaluationAnchorKind.Segment"/>; ignored otherwise.</summary>
    public int SegmentIndex { get; set; }

    /// <summary>
    /// A settling time in milliseconds; this class applies no range check to it.
    /// </summary>
    public int StabilizationMs { get; set; }

    /// <summary>Start offset of the window when <see cref="Anchor"/> is <see cref="EvaluationAnchorKind.TimeWindow"/>.</summary>
    public int WindowStartMs { get; set; }

    /// <summary>End offset of the window when <see cref="Anchor"/> is <see cref="EvaluationAnchorKind.TimeWindow"/>; 0 = not set.</summary>
    public int WindowEndMs { get; set; }

    public CriterionMode Mode { get; set; }

    /// <summary>Ignored when <see cref="Mode"/> is <see cref="CriterionMode.Record"/>.</summary>
    public CriterionLimitKind LimitKind { get; set; }

    /// <summary>Lower limit for <see cref="CriterionLimitKind.Range"/>; ignored when
    /// <see cref="LimitKind"/> is <see cref="CriterionLimitKind.RelativeToSetpoint"/> or
    /// <see cref="Mode"/> is <see cref="CriterionMode.Record"/>. Null = open.</summary>
    public double? Min { get; set; }

    /// <summary>Upper limit for <see cref="CriterionLimitKind.Range"/>. Null = open.</summary>
    public double? Max { get; set; }

    /// <summary>Required when <see cref="LimitKind"/> is <see cref="CriterionLimitKind.RelativeToSetpoint"/>; ignored otherwise.</summary>
    public Guid? ReferenceChannelId { get; set; }
    public ProcessChannel? ReferenceChannel { get; set; }

    /// <summary>Symmetric ± around the resolved reference value when
    /// <see cref="LimitKind"/> is <see cref="CriterionLimitKind.RelativeToSetpoint"/>, ignored otherwise.</summary>
    public double Tolerance { get; set; }

    /// <summary>Impact when this criterion fails — never a pass/fail rule.</summary>
    public CriterionSeverity Severity { get; set; } = CriterionSeverity.Major;

    public int Order { get; set; }

    /// <summary>True when the fields this <see cref="Mode"/>/<see cref="LimitKind"/>
    /// needs are all present/valid — mirrors the schema's CHECKs.</summary>
    public bool IsWellFormed {
        get {
            if (LimitKind == CriterionLimitKind.RelativeToSetpoint && ReferenceChannelId is null) { return false; }
            // Written as !(lo <= hi) so a NaN in either limit also fails. For example, Min 5 and
            // Max 3 fail; Min 3 and Max 3 pass.
            if (Min is double lo && Max is double hi && !(lo <= hi)) { return false; }
            // For example, start 100 and end 100 fail, while end 0 passes because it means unset.
            if (Anchor == EvaluationAnchorKind.TimeWindow && WindowEndMs != 0 && !(WindowEndMs > WindowStartMs)) { return false; }
            return true;
        }
    }

    /// <summary>Human-readable limits, for prompt text and verdict notes. Invariant-culture so
    /// the operator-facing prompt, the history row's dataRequirement and the exporter's
    /// Dictionary sheet all read the same.</summary>
    public string DescribeLimits() => this.LimitKind switch
    {
        CriterionLimitKind.FixedBand => $"{this.Min?.ToString(CultureInfo.InvariantCulture) ?? "-∞"} .. {this.Max?.ToString(CultureInfo.InvariantCulture) ?? "+∞"}",
        _ => $"ref ± {this.Tolerance.ToString(CultureInfo.InvariantCulture)}",
    };
}
