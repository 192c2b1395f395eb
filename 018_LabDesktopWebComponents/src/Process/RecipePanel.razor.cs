/*
 * Edits the recipe held by a process node: its name, notes, kind and failure action, its ordinary
 * and finalization setpoints, and an ordered list of segments, each with its own channel targets.
 * OnParametersSet copies the recipe into local fields and row wrappers, finds the selected segment
 * again by id, and builds the channel lists offered for new setpoints and targets. Each edit
 * handler changes both the row list and the underlying Recipe entity, then calls SaveAsync.
 * SaveAsync renumbers Order from list position, notifies the profile chart and saves the whole
 * model. Deletions wait for the confirm dialog first, and target values are converted and
 * validated before they are stored.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class RecipePanel : ComponentBase
{
    [Inject]
    private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject]
    private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject]
    private IActionFeed Feed { get; set; } = null!;

    [Parameter, EditorRequired]
    public ProcessNode Node { get; set; } = null!;

    private string _name = string.Empty;
    /// <summary>
    /// Each row wraps a RecipeSetpoint entity, and its position in this list is the Order that
    /// SaveAsync writes back.
    /// </summary>
    private System.Collections.Generic.List<RecipeSetpointRow> _setpoints = [];
    private System.Collections.Generic.List<RecipeSetpointRow> _finalizationSetpoints = [];
    private global::System.Collections.Generic.List<SegmentRow> _segments = [];
    /// <summary>
    /// Holds the targets of the selected segment only. RebuildSegmentTargets rebuilds it whenever
    /// the selection changes.
    /// </summary>
    private global::System.Collections.Generic.List<SegmentTargetRow> _segmentTargets = [];
    /// <summary>
    /// Filled by ChannelChoices.Offer with writable channels. It is also the input for _rampOptions
    /// and the pool that setpoints and non-ramp targets draw from.
    /// </summary>
    private global::System.Collections.Generic.List<IdOption> _writableOptions = [];
    private global::System.Collections.Generic.IReadOnlyList<IdOption> _rampOptions = [];
    private readonly RecipeProfileChart _profile = new();
    /// <summary>
    /// Refusal messages keyed by target entity id, so a refused entry keeps its message across
    /// renders until a valid value for that target clears it.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<System.Guid, string> _targetRefusals = [];

    /// <summary>
    /// Reads through Node on each access, so every handler works on whichever recipe the current
    /// Node parameter carries.
    /// </summary>
    private Recipe Recipe => Node.Recipe;
    private bool IsInstant => _kind == RecipeKind.Instant;
    private bool IsTemporal => _kind == RecipeKind.Temporal;

    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    private static readonly global::System.Collections.Generic.IReadOnlyList<RecipeKind> RecipeKinds = [.. System.Enum.GetValues<RecipeKind>()];

    private static readonly global::System.Collections.Generic.IReadOnlyList<RecipeFailureAction> FailureActions = [.. System.Enum.GetValues<RecipeFailureAction>()];
    private RecipeKind _kind;
    private RecipeFailureAction _failureAction;
    private string? _notes;
    private SegmentRow? _selectedSegment;

    /// <summary>
    /// Set through the markup's component reference; every removal handler awaits it before
    /// changing anything.
    /// </summary>
    private ConfirmDialog _confirm = null!;
    /// <summary>
    /// Both flags are false when nothing is selected, because the null-conditional gives null,
    /// which matches no kind.
    /// </summary>
    bool SelectedHolds => _selectedSegment?.Kind == SegmentKind.Soak;
    bool SelectedRamps => _selectedSegment?.Kind == SegmentKind.Ramp;

    /// <summary>The channels the selected segment writes. Holds what the recipe decides; ramps
    ///are progressions; soaks hold nothing.</summary>
    global::System.Collections.Generic.IReadOnlyList<IdOption> SegmentChannelOptions => SelectedRamps ? _rampOptions : _writableOptions;

    [global::Microsoft.AspNetCore.Components.Inject]
    ILocalizationService Localization { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.Inject]
    global::Microsoft.Extensions.Localization.IStringLocalizer<global::Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.Inject]
    global::Microsoft.Extensions.Localization.IStringLocalizer<global::Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.Inject]
    global::Microsoft.Extensions.Localization.IStringLocalizer<global::Lab.Desktop.Web.Resources.SharedStrings> SharedText { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.Inject]
    global::Microsoft.Extensions.Localization.IStringLocalizer<Resources.ProcessStrings> L { get; set; } = null!;

    protected override void OnParametersSet()
    {
        var recipe = Recipe;
        _name = recipe.Name;
        _notes = recipe.Notes;
        _kind = recipe.Kind;
        _failureAction = recipe.FailureAction;
        // The row lists are rebuilt from the recipe on every parameter set, which replaces the
        // earlier row objects.
        _setpoints = [.. recipe.OrderedSetpoints.Select(s => new RecipeSetpointRow(s))];
        _finalizationSetpoints = [.. recipe.FinalizationSetpoints.Select(s => new RecipeSetpointRow(s))];
        //The model is rebuilt on every save, so the selection is kept by id and refound.
        var selectedSegmentId = _selectedSegment?.Entity.Id;
        _segments = [.. recipe.OrderedSegments.Select(s => new SegmentRow(s))];
        // If segment 7 was selected and still exists, it is selected again. If it is gone or
        // nothing was selected, the first segment is taken, and an empty list leaves the selection
        // null.
        _selectedSegment = _segments.FirstOrDefault(segment => (selectedSegmentId is { } id) && (segment.Entity.Id == id)) ?? _segments.FirstOrDefault();
        RebuildSegmentTargets();
        // The filter keeps writable roles. The id list passed in is every channel already used by
        // a setpoint, a finalization setpoint or any segment's target.
        _writableOptions = ChannelChoices.Offer(Node.Model, written =>
            written.Role.IsWritable(),
            [.. _setpoints.Concat(_finalizationSetpoints).Select(row => row.ChannelId),
                .. recipe.Segments.SelectMany(segment => segment.Targets).Select(target => target.ChannelId)],
            LayerText);
        _rampOptions = ChannelChoices.ForRamp(Node.Model, _writableOptions, LayerText);
        // Hands the chart the model and recipe; SaveAsync later tells it to refresh through
        // RaiseChanged.
        _profile.SetSource(Node.Model, recipe);
    }

    /// <summary>
    /// Changing the selection only rebuilds the visible target rows; it does not save.
    /// </summary>
    private void SelectSegment(SegmentRow row)
    {
        _selectedSegment = row;
        RebuildSegmentTargets();
    }

    /// <summary>A position is a number; the recording says what it does.</summary>
    private string SegmentLabel(SegmentRow row) =>
        L["Recipe_SegmentName", _segments.IndexOf(row) + 1, row.Kind];

    /// <summary>
    /// A soak shows nothing. Otherwise each target shows the channel's display name, or "?" if the
    /// model has no such channel, and its value formatted with the station separator, all joined
    /// with ", ".
    /// </summary>
    private string TargetsReadout(SegmentRow row) =>
        row.Kind == SegmentKind.Soak
            ? string.Empty
            : string.Join(", ", row.Entity.Targets.Select(target => L["Recipe_TargetReadout",
                Node.Model.FindChannel(target.ChannelId)?.DisplayName ?? "?",
                RecipeValueEntry.Shown(Node.Model, target.ChannelId, target.Value, Separator)].Value));

    /// <summary>What a segment's duration adds up to, beside the number: the segment's length
    ///alone names a floor, never a run, because a temporal recipe rides to a plateau on its own
    ///and a soak lasts until its reading clears.</summary>
    internal static string RunsFor(int milliseconds, global::Microsoft.Extensions.Localization.IStringLocalizer text, global::Microsoft.Extensions.Localization.IStringLocalizer layerText, global::Lab.Desktop.Domain.Features.Settings.Abstractions.ILocalizationService localization) =>
        text["Recipe_RunsFor", ProcedureRunPresentation.DurationText(milliseconds, layerText, localization)];

    /// <summary>
    /// With no override and a recipe action A, the text says the segment follows A. With an
    /// override B, it uses the override message naming B.
    /// </summary>
    private string FailureConsequence(SegmentRow row)
    {
        var action = row.FailureActionOverride ?? _failureAction;
        return row.FailureActionOverride is null
            ? L["Recipe_FailureFollows", ProcessOptionNames.For(_failureAction, LayerText)]
            : L["Recipe_FailureOverride", ProcessOptionNames.For(action, LayerText)];
    }

    /// <summary>
    /// Any value other than WaitUntilDelivered gets the send-effect text.
    /// </summary>
    private string TimeCountingConsequence(SegmentRow row) =>
        row.TimeCounting == SegmentTimeCounting.WaitUntilDelivered
            ? L["Recipe_TimeCountingWaitEffect"]
            : L["Recipe_TimeCountingSendEffect"];

    private void RebuildSegmentTargets() =>
        _segmentTargets = _selectedSegment is null
            ? []
            : [.. _selectedSegment.Entity.Targets.Select(t => new SegmentTargetRow(t))];

    /// <summary>
    /// The mutation runs before SaveAsync, so the renumbering and the save both see the changed
    /// entity.
    /// </summary>
    private Task CommitAsync(System.Action mutate)
    {
        mutate();
        return SaveAsync();
    }

    /// <summary>
    /// Null when the target has no stored refusal.
    /// </summary>
    string? TargetRefusal(SegmentTargetRow row) =>
        _targetRefusals.GetValueOrDefault(row.Entity.Id);

    /// <summary>
    /// Read from Localization on each use, so display and entry parsing share the current separator
    /// style.
    /// </summary>
    DecimalSeparatorStyle Separator => StationDecimal.Of(Localization);

    /// <summary>A target's value, taken the way the operator reads it, and refused where it
    ///would not be kept: the refusal lands here, beside the number it refuses, rather than
    ///turning away silently at the run.</summary>
    private Task CommitTargetValueAsync(SegmentTargetRow row, string value)
    {
        // The entry is converted to its stored form first, so validation checks the exact string
        // that would be saved.
        value = RecipeValueEntry.Taken(Node.Model, row.ChannelId, value, Separator);
        var refusal = Node.Model.ValidateRecipeValue(row.ChannelId, value);
        // On refusal the entity keeps its old value and nothing is saved; only the message is
        // recorded.
        if (refusal is not null)
        {
            _targetRefusals[row.Entity.Id] = ProcedureRefusalText.For(refusal, LayerText, Vocabulary);
            return Task.CompletedTask;
        }
        // Does nothing when no refusal was stored.
        _targetRefusals.Remove(row.Entity.Id);
        return CommitAsync(() => row.Value = value);
    }

    private async Task OnNameChanged(string v)
    {
        var name = v.Trim();
        // A name that is empty after trimming, such as "   ", resets the field to the stored name
        // and reports an error without saving.
        if (name.Length == 0)
        {
            _name = Recipe.Name;
            Feed.Report(L["Recipe_NameRequired"], isError: true);
            return;
        }
        _name = name;
        // The recipe and its node are given the same trimmed name.
        Recipe.Name = name;
        Node.Name = name;
        await SaveAsync();
    }

    private async Task OnNotesChanged(string v)
    {
        _notes = v;
        // Whitespace-only notes are stored as null, while the field keeps what was typed.
        Recipe.Notes = string.IsNullOrWhiteSpace(v) ? null : v;
        await SaveAsync();
    }

    private async Task OnFailureActionChanged(RecipeFailureAction v)
    {
        _failureAction = v;
        Recipe.FailureAction = v;
        await SaveAsync();
    }

    private async Task OnKindChanged(RecipeKind v)
    {
        _kind = v;
        Recipe.Kind = v;
        await SaveAsync();
    }

    /// <summary>
    /// Returns the first writable option not already used by the given rows, or null.
    /// </summary>
    private System.Guid? FirstFreeChannel(global::System.Collections.Generic.IReadOnlyList<IChannelTargetRow> rows) =>
        ChannelTargetChoices.FirstFreeChannel(_writableOptions, rows);

    /// <summary>
    /// A segment records its ramp targets and goals, a hold the channels it decides, and a soak
    /// nothing -- each list offering only what its kind may still take. The tooltip carries why
    /// the button has nothing to offer.
    /// </summary>
    private System.Guid? FirstFreeTargetChannel() =>
        ChannelTargetChoices.FirstFreeChannel(SegmentChannelOptions, _segmentTargets);

    /// <summary>
    /// Null means a free channel exists. Otherwise it returns allTaken when some option is
    /// selectable but every one is already used, and noneAtAll when no option is selectable.
    /// </summary>
    private string? AddTooltip(
        global::System.Collections.Generic.IReadOnlyList<IdOption> options,
        global::System.Collections.Generic.IReadOnlyList<IChannelTargetRow> rows,
        string allTaken,
        string noneAtAll)
    {
        if (ChannelTargetChoices.FirstFreeChannel(options, rows) is not null)
        {
            return null;
        }
        return options.Any(option => option.IsSelectable) ? allTaken : noneAtAll;
    }

    private string? AddSetpointTooltip(global::System.Collections.Generic.IReadOnlyList<IChannelTargetRow> rows) =>
        AddTooltip(_writableOptions, rows, L["Recipe_EverySetpointTaken"], L["Recipe_NoWritableChannels"]);

    /// <summary>
    /// A selected soak always gets the fixed soak text, whatever the options are.
    /// </summary>
    private string? AddTargetTooltip() =>
        SelectedHolds
            ? L["Recipe_SoakHolds"].Value
            : AddTooltip(SegmentChannelOptions, _segmentTargets, L["Recipe_EveryTargetTaken"],
                SelectedRamps ? L["Recipe_NoRampChannels"] : L["Recipe_NoWritableChannels"]);

    /// <summary>
    /// With no free channel the call adds nothing and does not save.
    /// </summary>
    private Task AddSetpointAsync()
    {
        var channelId = FirstFreeChannel(_setpoints);
        if (channelId is not { } id)
        {
            return Task.CompletedTask;
        }
        // A new setpoint starts at "0". Its Order is the current count, and SaveAsync then
        // rewrites it from the row position.
        var setpoint = new RecipeSetpoint
        {
            RecipeId = Recipe.Id,
            ChannelId = id,
            Value = "0",
            Order = Recipe.Setpoints.Count,
        };
        // Added to both the entity collection and the row list so the two stay in step.
        Recipe.Setpoints.Add(setpoint);
        _setpoints.Add(new RecipeSetpointRow(setpoint));
        return SaveAsync();
    }

    private async Task RemoveSetpointAsync(RecipeSetpointRow row)
    {
        if (!await _confirm.ConfirmAsync(L["Recipe_DeleteSetpointTitle"], ConfirmDialog.DeleteMessage(ChannelName(row.ChannelId), L["Recipe_DeleteSetpointNote"], SharedText)))
        {
            return;
        }
        _setpoints.Remove(row);
        Recipe.Setpoints.Remove(row.Entity);
        await SaveAsync();
    }

    private Task AddFinalizationSetpointAsync()
    {
        var channelId = FirstFreeChannel(_finalizationSetpoints);
        if (channelId is not { } id)
        {
            return Task.CompletedTask;
        }
        // Finalization setpoints live in the same Recipe.Setpoints collection and are marked by
        // IsFinalization. Their Order counts only among finalization setpoints.
        var setpoint = new RecipeSetpoint
        {
            RecipeId = Recipe.Id,
            ChannelId = id,
            Value = "0",
            IsFinalization = true,
            Order = Recipe.FinalizationSetpoints.Count,
        };
        Recipe.Setpoints.Add(setpoint);
        _finalizationSetpoints.Add(new RecipeSetpointRow(setpoint));
        return SaveAsync();
    }

    private async Task RemoveFinalizationSetpointAsync(RecipeSetpointRow row)
    {
        if (!await _confirm.ConfirmAsync(L["Recipe_DeleteSetpointTitle"], ConfirmDialog.DeleteMessage(ChannelName(row.ChannelId), L["Recipe_DeleteSetpointNote"], SharedText)))
        {
            return;
        }
        _finalizationSetpoints.Remove(row);
        Recipe.Setpoints.Remove(row.Entity);
        await SaveAsync();
    }

    private Task AddSegmentAsync()
    {
        // A new segment is a soak of 60000 ms, added at the end and selected at once.
        var segment = new RecipeSegment
        {
            RecipeId = Recipe.Id,
            Kind = SegmentKind.Soak,
            DurationMs = 60000,
            Order = Recipe.Segments.Count,
        };
        Recipe.Segments.Add(segment);
        var row = new SegmentRow(segment);
        _segments.Add(row);
        _selectedSegment = row;
        RebuildSegmentTargets();
        return SaveAsync();
    }

    private async Task RemoveSegmentAsync(SegmentRow row)
    {
        if (!await _confirm.ConfirmAsync(L["Recipe_DeleteSegmentTitle"], ConfirmDialog.DeleteMessage(SegmentLabel(row), L["Recipe_DeleteSegmentNote"], SharedText)))
        {
            return;
        }
        _segments.Remove(row);
        Recipe.Segments.Remove(row.Entity);
        // The selection moves to the first remaining segment only when the removed segment was the
        // selected one.
        if (ReferenceEquals(_selectedSegment, row))
        {
            _selectedSegment = _segments.FirstOrDefault();
            RebuildSegmentTargets();
        }
        await SaveAsync();
    }

    private Task AddSegmentTargetAsync()
    {
        // With no segment selected there is nowhere to add a target.
        if (_selectedSegment is not { } segment)
        {
            return Task.CompletedTask;
        }
        // Draws from SegmentChannelOptions, which means ramp options for a ramp and writable
        // options otherwise.
        var channelId = FirstFreeTargetChannel();
        if (channelId is not { } id)
        {
            return Task.CompletedTask;
        }
        // Targets carry no Order, so SaveAsync does not renumber them.
        var target = new RecipeSegmentTarget { SegmentId = segment.Entity.Id, ChannelId = id, Value = "0" };
        segment.Entity.Targets.Add(target);
        _segmentTargets.Add(new SegmentTargetRow(target));
        return SaveAsync();
    }

    private async Task RemoveSegmentTargetAsync(SegmentTargetRow row)
    {
        if (_selectedSegment is not { } segment)
        {
            return;
        }
        // Both the target row and its entity are removed only after confirmation.
        if (!await _confirm.ConfirmAsync(L["Recipe_DeleteTargetTitle"], ConfirmDialog.DeleteMessage(ChannelName(row.ChannelId), L["Recipe_DeleteTargetNote"], SharedText)))
        {
            return;
        }
        _segmentTargets.Remove(row);
        segment.Entity.Targets.Remove(row.Entity);
        await SaveAsync();
    }

    /// <summary>
    /// Falls back to a localized phrase when the model has no channel with this id.
    /// </summary>
    private string ChannelName(System.Guid channelId) =>
        Node.Model.FindChannel(channelId)?.DisplayName ?? L["Recipe_ThisChannel"].Value;

    /// <summary>
    /// Rewrites Order from row positions in three separate sequences, each starting at 0. For
    /// example, removing the second of three setpoints leaves the other two numbered 0 and 1. It
    /// then refreshes the chart and saves the whole model.
    /// </summary>
    private Task SaveAsync()
    {
        for (var i = 0; i < _setpoints.Count; i++)
        {
            _setpoints[i].Entity.Order = i;
        }
        for (var i = 0; i < _finalizationSetpoints.Count; i++)
        {
            _finalizationSetpoints[i].Entity.Order = i;
        }
        for (var i = 0; i < _segments.Count; i++)
        {
            _segments[i].Entity.Order = i;
        }
        _profile.RaiseChanged();
        // Returns the workspace's save task, which callers either await or return.
        return Workspace.SaveModelAsync(Node.Model, StationMutations);
    }
}
