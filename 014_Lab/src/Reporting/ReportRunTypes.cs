using System.Globalization;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;

namespace Reporting;

/// <summary>
/// What a report composed while its run is still open reads from: the run's own open store, the
/// history header the run has so far, and the recipe the run was planned with.
/// </summary>
internal sealed record RunContext(IDaqAcquisitionStore Store, DaqHistory Header, RecipeResolver? PlannedRecipe);

/// <summary>One report command of an action group, as the dispatch publishes, prints and freezes it.</summary>
internal sealed record ActionEntry(
    string Name,
    Guid? CommandId,
    Guid? TemplateId,
    string DocumentName,
    ProcessActionTrigger Trigger,
    RunVerdictFilter VerdictFilter,
    bool AutoPrint,
    bool FreezeInRun,
    string? PrinterQueueName);

/// <summary>The report commands one trigger dispatches, in their configured order.</summary>
internal sealed record ProcessActionPlan(ProcessActionTrigger Trigger, IReadOnlyList<ActionEntry> Actions);

/// <summary>The table a report grid is being written into, handed along by reference.</summary>
internal struct TableHolder
{
    public TableDescriptor Table;
}

/// <summary>
/// A recipe as a report prints it: each planned write with its stage and duration (for a temporal
/// recipe), and the finalization writes made when the run ends.
/// </summary>
internal sealed class RecipeResolver
{
    private RecipeResolver(RecipeKind kind, IReadOnlyList<PlannedRow> rows, IReadOnlyList<FinalizationRow> finalizationRows)
    {
        Kind = kind;
        Rows = rows;
        FinalizationRows = finalizationRows;
    }

    public RecipeKind Kind { get; }

    public IReadOnlyList<PlannedRow> Rows { get; }

    public IReadOnlyList<FinalizationRow> FinalizationRows { get; }

    /// <summary>One planned write: stage and duration are empty for an instant recipe.</summary>
    internal sealed record PlannedRow(string Stage, string Channel, string Value, string Duration);

    /// <summary>One write made when the run ends.</summary>
    internal sealed record FinalizationRow(string Channel, string Value);

    /// <summary>The recipe's planned writes, named by the model's channels; <c>null</c> without a recipe.</summary>
    public static RecipeResolver? Resolve(Recipe? recipe, ProcessModel model, IStringLocalizer text, ILocalizationService? localization)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(text);
        if (recipe is null)
        {
            return null;
        }

        var rows = new List<PlannedRow>();
        if (recipe.Kind == RecipeKind.Temporal)
        {
            var segments = recipe.OrderedSegments;
            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                var stage = (index + 1).ToString(CultureInfo.InvariantCulture) + " · " + segment.Kind;
                var duration = DurationText(segment.DurationMs);
                foreach (var target in segment.Targets)
                {
                    rows.Add(new PlannedRow(stage, ChannelName(model, target.ChannelId, text), target.Value, duration));
                }
            }
        }
        else
        {
            foreach (var setpoint in recipe.OrderedSetpoints)
            {
                rows.Add(new PlannedRow(string.Empty, ChannelName(model, setpoint.ChannelId, text), setpoint.Value, string.Empty));
            }
        }

        var finalization = recipe.FinalizationSetpoints
            .Select(setpoint => new FinalizationRow(ChannelName(model, setpoint.ChannelId, text), setpoint.Value))
            .ToList();
        return new RecipeResolver(recipe.Kind, rows, finalization);
    }

    // A channel the model no longer holds is printed by its id, so the row still says what it wrote.
    private static string ChannelName(ProcessModel model, Guid channelId, IStringLocalizer text) =>
        model.FindChannel(channelId)?.Name ?? channelId.ToString("D", CultureInfo.InvariantCulture);

    // Under a minute in seconds, under an hour in minutes and seconds, otherwise hours and minutes.
    private static string DurationText(int milliseconds)
    {
        var span = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return span.TotalMinutes < 1
            ? span.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s"
            : span.TotalHours < 1
                ? $"{span.Minutes} min {span.Seconds} s"
                : $"{(int)span.TotalHours} h {span.Minutes} min";
    }
}
