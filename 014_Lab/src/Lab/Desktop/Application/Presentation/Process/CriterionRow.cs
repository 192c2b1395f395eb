using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Editable rows of one criterion.</summary>
public sealed class CriterionRow
{
    public CriterionRow(EvaluationCriterion entity) => Entity = entity;

    public EvaluationCriterion Entity { get; }

    public string Name { get => Entity.Name; set => Entity.Name = value; }

    public Guid ChannelId { get => Entity.ChannelId; set => Entity.ChannelId = value; }

    public static IReadOnlyList<EvaluationAnchorKind> Anchors { get; } = Enum.GetValues<EvaluationAnchorKind>();

    public EvaluationAnchorKind Anchor { get => Entity.Anchor; set => Entity.Anchor = value; }

    /// <summary>
    /// Read only when IsSegmentAnchor holds; other anchors keep the value without using it.
    /// </summary>
    public int SegmentIndex { get => Entity.SegmentIndex; set => Entity.SegmentIndex = value; }

    public int StabilizationMs { get => Entity.StabilizationMs; set => Entity.StabilizationMs = value; }

    /// <summary>
    /// The window bounds are used only while IsTimeWindowAnchor holds.
    /// </summary>
    public int WindowStartMs { get => Entity.WindowStartMs; set => Entity.WindowStartMs = value; }

    public int WindowEndMs { get => Entity.WindowEndMs; set => Entity.WindowEndMs = value; }

    public static IReadOnlyList<CriterionMode> Modes { get; } = Enum.GetValues<CriterionMode>();

    public CriterionMode Mode { get => Entity.Mode; set => Entity.Mode = value; }

    public static IReadOnlyList<CriterionLimitKind> LimitKinds { get; } = Enum.GetValues<CriterionLimitKind>();

    public CriterionLimitKind LimitKind { get => Entity.LimitKind; set => Entity.LimitKind = value; }

    /// <summary>
    /// Min and Max feed a band only for fixed criteria; a null one leaves that side of the band
    /// open.
    /// </summary>
    public double? Min { get => Entity.Min; set => Entity.Min = value; }

    public double? Max { get => Entity.Max; set => Entity.Max = value; }

    /// <summary>
    /// Used only for relative criteria; without it, a relative criterion draws no band.
    /// </summary>
    public Guid? ReferenceChannelId { get => Entity.ReferenceChannelId; set => Entity.ReferenceChannelId = value; }

    // The measurement bands surround the whole reference value with the
    // tolerance on either side: MinY = reference − tolerance,
    // MaxY = reference + tolerance.
    public double Tolerance { get => Entity.Tolerance; set => Entity.Tolerance = value; }

    public static IReadOnlyList<CriterionSeverity> Severities { get; } = Enum.GetValues<CriterionSeverity>();

    public CriterionSeverity Severity { get => Entity.Severity; set => Entity.Severity = value; }

    /// <summary>True exactly while the start moment comes from a recipe segment's
    /// start (<see cref="EvaluationAnchorKind.Segment"/>).</summary>
    public bool IsSegmentAnchor => Anchor == EvaluationAnchorKind.Segment;

    /// <summary>
    /// True exactly while the start moment comes from the operator-declared time window
    /// (<see cref="EvaluationAnchorKind.TimeWindow"/>), bounded by
    /// <see cref="EvaluationCriterion.WindowStartMs"/>/<see cref="EvaluationCriterion.WindowEndMs"/>.
    /// </summary>
    public bool IsTimeWindowAnchor => Anchor == EvaluationAnchorKind.TimeWindow;

    /// <summary>True exactly while the criterion's limits are fixed values, so the limit
    /// kind drives which of the two limit editors the page binds.</summary>
    public bool IsFixedBand => LimitKind == CriterionLimitKind.FixedBand;

    /// <summary>The relative limit kind, the reference-value sibling of
    /// <see cref="IsFixedBand"/>.</summary>
    public bool IsRelative => LimitKind == CriterionLimitKind.RelativeToSetpoint;
}
