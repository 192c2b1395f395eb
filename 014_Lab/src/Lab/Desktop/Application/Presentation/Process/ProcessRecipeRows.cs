using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Editable rows of one recipe segment: its kind, duration, the
/// channel targets it writes, and the channel-level failure policy.</summary>
public sealed class RecipeSetpointRow : IChannelTargetRow
{
    /// <summary>
    /// The row writes straight into the setpoint entity, so the segment sees edits immediately.
    /// </summary>
    public RecipeSetpointRow(RecipeSetpoint entity) => Entity = entity;

    public RecipeSetpoint Entity { get; }

    public Guid ChannelId { get => Entity.ChannelId; set => Entity.ChannelId = value; }

    public string Value { get => Entity.Value; set => Entity.Value = value; }
}

public sealed class SegmentRow
{
    public SegmentRow(RecipeSegment entity) => Entity = entity;

    public RecipeSegment Entity { get; }

    public static IReadOnlyList<SegmentKind> Kinds { get; } = Enum.GetValues<SegmentKind>();

    // Changing the kind goes through the entity's ChangeKind.
    public SegmentKind Kind { get => Entity.Kind; set => Entity.ChangeKind(value); }

    public int DurationMs { get => Entity.DurationMs; set => Entity.DurationMs = value; }

    public static IReadOnlyList<SegmentTimeCounting> TimeCountings { get; } =
        Enum.GetValues<SegmentTimeCounting>();

    public SegmentTimeCounting TimeCounting { get => Entity.TimeCounting; set => Entity.TimeCounting = value; }

    /// <summary>The override choices, inherit first; the inherited value is
    /// whatever the recipe sets.</summary>
    public static IReadOnlyList<RecipeFailureAction?> OverrideOptions { get; } =
        [null, RecipeFailureAction.Continue, RecipeFailureAction.Hold, RecipeFailureAction.Abort];

    public RecipeFailureAction? FailureActionOverride
    {
        get => Entity.FailureActionOverride;
        set => Entity.FailureActionOverride = value;
    }
}

/// <summary>One channel target of a recipe segment, with the same channel
/// choices and value tokens as a recipe entry row.</summary>
public sealed class SegmentTargetRow : IChannelTargetRow
{
    /// <summary>
    /// Same write-through shape as RecipeSetpointRow, so both serve through IChannelTargetRow.
    /// </summary>
    public SegmentTargetRow(RecipeSegmentTarget entity) => Entity = entity;

    public RecipeSegmentTarget Entity { get; }

    public Guid ChannelId { get => Entity.ChannelId; set => Entity.ChannelId = value; }

    public string Value { get => Entity.Value; set => Entity.Value = value; }
}
