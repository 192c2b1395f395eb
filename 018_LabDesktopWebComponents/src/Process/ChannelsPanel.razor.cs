using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The Channels page: the model's channels in a grid above the units
/// that bind them.
///
/// Picking a channel opens its inspector in the settings area; picking
/// a unit shows that unit's bindings there instead. A freshly added
/// channel is selected and scrolled into view.
/// </summary>
public partial class ChannelsPanel
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    [Inject] private Application.Shell.IActionFeed Feed { get; set; } = default!;
    [Inject] private Application.Presentation.Process.ProcessUnitBindingState Bindings { get; set; } = default!;

    [Parameter, EditorRequired] public Pages.Process Page { get; set; } = default!;
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;

    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);
    private static readonly string MoveUpGlyph = char.ConvertFromUtf32(0xE1A5);
    private static readonly string MoveDownGlyph = char.ConvertFromUtf32(0xE0D3);
    private static readonly string WarnGlyph = char.ConvertFromUtf32(0xE86D);
    private static readonly string ApplyGlyph = char.ConvertFromUtf32(0xE45C);

    /// <summary>
    /// The two alias scopes: whole model, then per unit.
    /// </summary>
    internal static readonly IReadOnlyList<bool> AliasScopes = [false, true];

    private List<Application.Presentation.Process.ProcessChannelRow> _rows = [];

    private IReadOnlyList<Unit> _units = [];

    /// <summary>
    /// Null while a unit is picked: the grid follows unit selection and
    /// the settings frame below switches to that unit's bindings.
    /// </summary>
    private Guid? _selectedChannelId;

    /// <summary>
    /// The last refused channel number, shown as an alert under the
    /// grid until it is cleared.
    /// </summary>
    private string? _numberRefusal;
    private Guid _refusedChannelId;

    private ConfirmDialog _confirm = default!;

    private int _numberRevision;

    private ChannelChartSample _preview = default!;
    private ProcessModel? _previewOf;
    private string? _drawn;

    // The alias set picked for applying to the selected unit.
    private Guid? _selectedAliasSetId;

    // The declared chart groups, read once per preview refresh.
    private IReadOnlyList<string> _groups = [];

    /// <summary>
    /// A freshly created channel to scroll into view; cleared once its
    /// cycle has rendered.
    /// </summary>
    private Guid? _revealChannelId;

    protected override void OnParametersSet()
    {
        _rows = [.. Model.OrderedChannels.Select(c => new Application.Presentation.Process.ProcessChannelRow(c))];

        // The grid's selection is cleared while a unit is picked; otherwise the previous channel
        // is kept if it still exists, falling back to the first row.
        _selectedChannelId = SelectedUnit is null
            ? SelectedRow?.Channel.Id ?? _rows.FirstOrDefault()?.Channel.Id
            : null;

        // A channel created elsewhere on the page is taken only once it appears in the rows, then
        // selected and scrolled into view on this render.
        var created = Page.TakeCreatedRow(id => _rows.Any(row => row.Channel.Id == id));

        if (created is { } newId)
        {
            _selectedChannelId = newId;
            _revealChannelId = newId;
        }

        // A refusal about a channel that no longer exists has nothing
        // left to point at.
        if (_refusedChannelId != Guid.Empty && Model.FindChannel(_refusedChannelId) is null)
        {
            ClearNumberRefusal();
        }

        _units = [.. Model.Units.OrderBy(unit => unit.Order)];
        TrackPickedUnit();

        // A new Model instance gets its own chart sample.
        if (!ReferenceEquals(_previewOf, Model))
        {
            _previewOf = Model;
            _preview = new ChannelChartSample(Model);
            _drawn = null;
        }

        RefreshPreview();
    }

    /// <summary>
    /// The settings panel's subject, or null with nothing chosen to
    /// describe.
    /// </summary>
    private Application.Presentation.Process.ProcessChannelRow? SelectedRow =>
        _selectedChannelId is { } id ? _rows.FirstOrDefault(row => row.Channel.Id == id) : null;

    /// <summary>
    /// The row named by the reveal request; cleared once its cycle has
    /// rendered.
    /// </summary>
    private Application.Presentation.Process.ProcessChannelRow? RevealChannelRow =>
        _revealChannelId is { } id ? _rows.FirstOrDefault(row => row.Channel.Id == id) : null;

    /// <summary>
    /// The reveal request lasts a single render, so later renders do not scroll back to the new
    /// row.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) => _revealChannelId = null;

    private bool IsSelected(Application.Presentation.Process.ProcessChannelRow row)
        => _selectedChannelId == row.Channel.Id;

    private void SelectChannel(Application.Presentation.Process.ProcessChannelRow row)
    {
        _selectedChannelId = row.Channel.Id;
        Page.ClearPickedUnit();
    }

    private object NumberFieldKey(Application.Presentation.Process.ProcessChannelRow row) => (row.Channel.Id, _numberRevision);

    private bool SettingsOnUnit => SelectedUnit is not null;
    private bool SettingsHasSelection => SettingsOnUnit || SelectedRow is not null;

    private string? SettingsTitle => SettingsOnUnit ? SelectedUnit?.Name : SelectedRow?.Channel.DisplayLabel;

    private string? SettingsKey => SettingsOnUnit
        ? $"unit:{SelectedUnit!.Id}"
        : SelectedRow is { } row ? $"channel:{row.Channel.Id}" : null;

    private string? SettingsSource => SettingsOnUnit ? null : L["Channels_SettingsSource"].Value;

    private string SettingsNoSelectionText => L["Channels_NoSelection"];

    /// <summary>
    /// The model-level pill on the channel frame, counting through the
    /// grid's own plural: "1 channel" against "3 channels".
    /// </summary>
    private string ChannelPill => _rows.Count == 1 ? L["Channels_ChannelPillOne"] : L["Channels_ChannelPillMany", _rows.Count];

    /// <summary>
    /// The same count for the units.
    /// </summary>
    private string UnitPill => _units.Count == 1 ? L["ModelPanel_UnitPillOne"] : L["ModelPanel_UnitPillMany", _units.Count];

    private Unit? SelectedUnit => Page.PickedUnit(Model);

    /// <summary>
    /// Matched by id, not by reference.
    /// </summary>
    private bool IsPickedUnit(Unit unit) => SelectedUnit?.Id == unit.Id;

    private void PickUnit(Unit unit)
    {
        // Tracking starts before the page records the pick, so the unit's binding rows are
        // available by the time the settings area renders them.
        Bindings.Track(Model, unit);
        Page.PickUnit(unit);
        _selectedChannelId = null;
    }

    /// <summary>
    /// Only the picked unit is tracked; an empty list stops tracking when no unit is picked.
    /// </summary>
    private void TrackPickedUnit() => Bindings.Track(Model, SelectedUnit is null ? [] : [SelectedUnit]);

    /// <summary>
    /// The unit's binding coverage as one line.
    /// </summary>
    private string CoverageOf(Unit unit)
    {
        var (bound, total) = Workspace.Coverage(Model, unit);
        return CoverageLabel(bound, total, L);
    }

    /// <summary>
    /// A caution class while some channels are still missing.
    /// </summary>
    private string? CoverageClass(Unit unit)
        => Workspace.Coverage(Model, unit) is var (bound, total) && total - bound > 0 ? "as-units-missing" : null;

    /// <summary>
    /// The wording, on its own — localized through the page's own
    /// singular/plural lines.
    /// </summary>
    internal static string CoverageLabel(int bound, int total, IStringLocalizer text) =>
        total == 0 ? text["Channels_CoverageNone"] :
        bound == total ? text["Channels_CoverageAllBound", bound] :
        text["Channels_CoverageMissing", total - bound, total];

    private static string SourceTooltip(BindingSourceChoice choice)
        => choice.UnavailableReason;

    private Task OnSourceChanged(Unit unit, BindingRow row, string value)
        => Bindings.SelectSourceAsync(Model, unit, row, value, StationMutations);

    private Task OnAliasChanged(Unit unit, BindingRow row, string? value)
    {
        // The alias input is disabled in this case, but a change that still arrives is dropped so
        // a fixed alias is never written.
        if (!row.Channel.AllowUnitAlias)
        {
            return Task.CompletedTask;
        }

        return Bindings.SetAliasAsync(Model, unit, row, value, StationMutations);
    }

    private static string AliasTooltip(BindingRow row, IStringLocalizer text)
        => text[row.Channel.AllowUnitAlias ? "Channels_UnitAliasAllowed" : "Channels_UnitAliasFixed"];

    private async Task ApplyAliasSetAsync(Unit unit)
    {
        // Does nothing when no set is picked, or when the picked id no longer matches a set on the
        // model.
        if (_selectedAliasSetId is not { } id || Model.AliasSets.FirstOrDefault(set => set.Id == id) is not { } set)
        {
            return;
        }

        await Workspace.ApplyAliasSetAsync(Model, unit, set, StationMutations);
        // The binding rows are rebuilt so the grid shows the aliases the set just wrote.
        Bindings.RefreshIfCurrent(Model, unit);
    }

    private string AliasScopeQuestion => L["Channels_AliasScopeQuestion"];

    internal static string AliasScopeLabel(bool allowUnitAlias, IStringLocalizer text) =>
        text[allowUnitAlias ? "Channels_AliasScopePerUnit" : "Channels_AliasScopeWholeModel"];

    internal static string AliasScopeShortLabel(bool allowUnitAlias, IStringLocalizer text) =>
        text[allowUnitAlias ? "Channels_AliasScopePerUnitShort" : "Channels_AliasScopeWholeModelShort"];

    private string AliasReading(Application.Presentation.Process.ProcessChannelRow row)
        => L["Channels_AliasReading", row.Channel.DisplayName];

    private string RoleLabel(ChannelRole role) => Application.Presentation.Process.ProcessOptionNames.For(role, LayerText);

    /// <summary>
    /// Each role's effect named outright, not inferred from its name:
    /// the grid's hover text and the inspector's legend read the same.
    /// </summary>
    private string RoleConsequence(ChannelRole role) => role switch
    {
        ChannelRole.ReadOnly => L["Channels_RoleReadOnly"],
        ChannelRole.WriteOnly => L["Channels_RoleWriteOnly"],
        _ => L["Channels_RoleReadWrite"],
    };

    /// <summary>
    /// Example text in the type's own voice, followed by the engineering
    /// unit; the lowercase category name stands in where no sample is
    /// spelled out.
    /// </summary>
    private string SampleReading(Application.Presentation.Process.ProcessChannelRow row)
    {
        var sample = ValueReadout.Text(row.DataType switch
        {
            ApplicationDataType.Bool => true,
            ApplicationDataType.Integer => 24L,
            ApplicationDataType.Real => 24.53,
            ApplicationDataType.String => "OK",
            ApplicationDataType.DateTime => DateTimeOffset.Now,
            ApplicationDataType.Color => "#2F6FED",
            _ => null,
        }, Localization) ?? ValueCategoryNames.Lowercase(row.DataType, Vocabulary);

        return string.IsNullOrWhiteSpace(row.EngineeringUnit) ? sample : $"{sample} {row.EngineeringUnit}";
    }

    private IReadOnlyList<string> Groups => _groups;

    /// <summary>
    /// What the channel's settings mean on the charts: not drawn when
    /// unreadable, in its group's band when it has a group, otherwise on
    /// the top band or the one shared scale.
    /// </summary>
    private string ChartConsequence(Application.Presentation.Process.ProcessChannelRow row)
    {
        if (!row.Role.IsReadable())
        {
            return L["Channels_ChartNotDrawn"];
        }

        var group = Application.Presentation.Process.ChannelChartAppearance.GroupOf(row.Channel);
        return group.Length > 0
            ? L["Channels_ChartInGroupBand", group]
            : L[Application.Presentation.Process.ChannelChartAppearance.Bands(
                Application.Presentation.Process.ChannelChartAppearance.Readable(Model)).Count > 1
                ? "Channels_ChartTopBand"
                : "Channels_ChartOneScale"];
    }

    /// <summary>
    /// The ink the chart shows for the channel now.
    /// </summary>
    private string Ink(Application.Presentation.Process.ProcessChannelRow row)
        => Application.Presentation.Process.ChannelChartAppearance.Ink(Model, row.Channel);

    /// <summary>
    /// A dealt colour — no declared ink of its own — is marked on the
    /// swatch.
    /// </summary>
    private string? SwatchClass(Application.Presentation.Process.ProcessChannelRow row)
        => Application.Presentation.Process.ChannelChartAppearance.DeclaresInk(row.Channel)
            ? "edit-color-swatch"
            : "edit-color-swatch is-dealt";

    private string SwatchTitle(Application.Presentation.Process.ProcessChannelRow row)
        => L[Application.Presentation.Process.ChannelChartAppearance.DeclaresInk(row.Channel)
            ? "Channels_SwatchDeclared"
            : "Channels_SwatchDealt"];

    [Inject] private ILocalizationService Localization { get; set; } = default!;
    [Inject] private IStringLocalizer<Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;
    [Inject] private IStringLocalizer<Application.Resources.ProcessStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<Resources.ProcessStrings> L { get; set; } = default!;

    private static string Text(Microsoft.AspNetCore.Components.ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    private void RefreshPreview()
    {
        // The group list is read again on every refresh, so newly typed groups show up in the
        // combo box.
        _groups = Application.Presentation.Process.ChannelChartAppearance.DeclaredGroups(Model);

        // One redraw per changed appearance, not per cycle.
        var fingerprint = string.Join('\n', Application.Presentation.Process.ChannelChartAppearance.Readable(Model).Select(channel =>
            string.Join('\t', channel.DisplayName, channel.EngineeringUnit,
                Application.Presentation.Process.ChannelChartAppearance.Ink(Model, channel),
                Application.Presentation.Process.ChannelChartAppearance.GroupOf(channel))));

        if (fingerprint == _drawn)
        {
            return;
        }

        _drawn = fingerprint;
        _preview.Redraw();
    }

    private Task CommitAsync(Action mutate)
    {
        // The change is applied to the row before the save; this path has no rollback on a failed
        // save, unlike number, move and removal.
        mutate();
        return SaveAsync();
    }

    /// <summary>
    /// The declared ink committed from the swatch or the hex field: a
    /// blank value clears it, a normalized one is saved, and one that is
    /// not a colour is reported and put back, not dropped.
    /// </summary>
    private Task CommitColorAsync(Application.Presentation.Process.ProcessChannelRow row, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return CommitAsync(() => row.ColorHex = null);
        }

        var normalized = Application.Models.Charting.HexColor.Normalize(value);

        // Normalize returns null for text that is not a colour; the channel keeps its current ink
        // and nothing is saved.
        if (normalized is null)
        {
            // Bumping the revision remakes the hex field, so it shows
            // the value the channel actually holds.
            _colorRevision++;
            Feed.Report(Application.Models.Charting.HexColor.FormatReason(Vocabulary), true);
            // The revision was changed outside a render event that Blazor tracks, so a re-render
            // is requested explicitly.
            StateHasChanged();
            return Task.CompletedTask;
        }

        return CommitAsync(() => row.ColorHex = normalized);
    }

    /// <summary>
    /// Bumped to remake the picker cells, so a text a format rule
    /// declined goes back to the value it actually holds.
    /// </summary>
    private int _colorRevision;

    private async Task RemoveChannelAsync(Application.Presentation.Process.ProcessChannelRow row)
    {
        if (!await _confirm.ConfirmAsync(L["Channels_RemoveTitle"], RemoveChannelMessage(Model, row.Channel, L)))
        {
            return;
        }

        // Every reference into the channel goes with it; the snapshot
        // lets a failed save give all of it back.
        var undo = ChannelRemovalUndo.Capture(Model);
        var restoreRows = _rows.ToList();
        var previousSelection = _selectedChannelId;

        _rows.Remove(row);

        // Selection moves to the first remaining row only when the removed channel was the
        // selected one.
        if (_selectedChannelId == row.Channel.Id)
        {
            _selectedChannelId = _rows.FirstOrDefault()?.Channel.Id;
        }

        Model.Channels.Remove(row.Channel);

        ProcessWorkspaceState.PurgeChannelReferences(Model, row.Channel.Id);

        if (!await SaveAsync())
        {
            // Restore brings back the model's lists and orders; the grid rows and selection are
            // restored separately because they live only in this component.
            undo.Restore(Model);
            _rows = restoreRows;
            _selectedChannelId = previousSelection;
        }
    }

    /// <summary>
    /// The confirmation for removing one channel: what removing it
    /// removes with it — every per-channel reference, counted per
    /// location from the same model the save will publish. Singular
    /// and plural labels, so no wording joins two counts.
    /// </summary>
    internal static string RemoveChannelMessage(ProcessModel model, ProcessChannel channel, IStringLocalizer text)
    {
        var id = channel.Id;
        var parts = new List<string>();

        void Count(int count, string oneKey, string manyKey)
        {
            if (count > 0)
            {
                // Locations with no references are left out of the message entirely; a count of
                // one takes the singular key.
                parts.Add(count == 1 ? text[oneKey] : text[manyKey, count]);
            }
        }

        Count(model.Datalogs.Sum(d => d.Channels.Count(c => c.ChannelId == id)),
            "Channels_CountDatalogColumnOne", "Channels_CountDatalogColumnMany");
        Count(model.Recipes.Sum(r => r.Setpoints.Count(s => s.ChannelId == id)),
            "Channels_CountRecipeSetpointOne", "Channels_CountRecipeSetpointMany");
        Count(model.Recipes.Sum(r => r.Segments.Sum(s => s.Targets.Count(t => t.ChannelId == id))),
            "Channels_CountSegmentTargetOne", "Channels_CountSegmentTargetMany");
        Count(model.Units.Sum(u => u.Bindings.Count(b => b.ChannelId == id)),
            "Channels_CountUnitBindingOne", "Channels_CountUnitBindingMany");
        Count(model.Evaluations.Sum(e => e.Criteria.Count(c => c.ChannelId == id)),
            "Channels_CountEvaluationCriterionOne", "Channels_CountEvaluationCriterionMany");
        Count(model.AliasSets.Sum(a => a.Entries.Count(e => e.ChannelId == id)),
            "Channels_CountAliasEntryOne", "Channels_CountAliasEntryMany");

        var head = text["Channels_RemoveHead", channel.Name, channel.Number].Value;

        // With no references the message says that only the channel itself goes.
        if (parts.Count == 0)
        {
            return text["Channels_RemoveNothingElse", head];
        }

        // A serial list, not a comma join: the last pair and the items
        // before it each have their own wording.
        var list = parts[0];

        // For three parts a, b and c, the loop makes Item(a, b) and then Pair(that, c).
        for (var i = 1; i < parts.Count; i++)
        {
            list = i == parts.Count - 1 ? text["Channels_RemoveListPair", list, parts[i]].Value : text["Channels_RemoveListItem", list, parts[i]].Value;
        }

        return text["Channels_RemoveWithReferences", head, list];
    }

    /// <summary>
    /// Everything a channel removal touches, captured before the removal
    /// and given back wholesale when the save refuses: the channel goes,
    /// the references go with it; if the save does not keep it, the
    /// operator must find nothing moved.
    /// </summary>
    internal sealed class ChannelRemovalUndo
    {
        private readonly List<ProcessChannel> _channels;
        private readonly Dictionary<Guid, int> _orders;

        private readonly List<(ICollection<DatalogChannel> Target, List<DatalogChannel> Items)> _datalogColumns;
        private readonly List<(ICollection<RecipeSetpoint> Target, List<RecipeSetpoint> Items)> _setpoints;
        private readonly List<(ICollection<RecipeSegmentTarget> Target, List<RecipeSegmentTarget> Items)> _targets;
        private readonly List<(ICollection<ChannelBinding> Target, List<ChannelBinding> Items)> _bindings;
        private readonly List<(ICollection<EvaluationCriterion> Target, List<EvaluationCriterion> Items)> _criteria;
        private readonly List<(ICollection<AliasSetEntry> Target, List<AliasSetEntry> Items)> _aliasEntries;
        private readonly Dictionary<EvaluationCriterion, Guid?> _referenceChannels;

        private ChannelRemovalUndo(ProcessModel model)
        {
            _channels = [.. model.Channels];
            _orders = model.Channels.ToDictionary(channel => channel.Id, channel => channel.Order);

            _datalogColumns = model.Datalogs.Select(d => ((ICollection<DatalogChannel>)d.Channels, d.Channels.ToList())).ToList();
            _setpoints = model.Recipes.Select(r => ((ICollection<RecipeSetpoint>)r.Setpoints, r.Setpoints.ToList())).ToList();
            _targets = model.Recipes.SelectMany(r => r.Segments).Select(s => ((ICollection<RecipeSegmentTarget>)s.Targets, s.Targets.ToList())).ToList();
            _bindings = model.Units.Select(u => ((ICollection<ChannelBinding>)u.Bindings, u.Bindings.ToList())).ToList();
            _criteria = model.Evaluations.Select(e => ((ICollection<EvaluationCriterion>)e.Criteria, e.Criteria.ToList())).ToList();
            _aliasEntries = model.AliasSets.Select(a => ((ICollection<AliasSetEntry>)a.Entries, a.Entries.ToList())).ToList();

            // Keyed by the criterion instance; a criterion appearing twice across evaluations
            // would make ToDictionary throw.
            _referenceChannels = model.Evaluations.SelectMany(e => e.Criteria)
                .ToDictionary(criterion => criterion, criterion => criterion.ReferenceChannelId);
        }

        public static ChannelRemovalUndo Capture(ProcessModel model) => new(model);

        public void Restore(ProcessModel model)
        {
            // The channel list is refilled in place, never rebound.
            model.Channels.Clear();

            foreach (var channel in _channels)
            {
                // Orders are set back from the captured map because the save already renumbered
                // the remaining channels before it failed.
                channel.Order = _orders[channel.Id];
                model.Channels.Add(channel);
            }

            RestoreAll(_datalogColumns);
            RestoreAll(_setpoints);
            RestoreAll(_targets);
            RestoreAll(_bindings);
            RestoreAll(_criteria);
            RestoreAll(_aliasEntries);

            // Reference channel ids are captured apart from the criteria lists because a purge may
            // clear the field on a criterion it keeps, which refilling the list would not undo.
            foreach (var (criterion, channelId) in _referenceChannels)
            {
                criterion.ReferenceChannelId = channelId;
            }
        }

        private static void RestoreAll<T>(List<(ICollection<T> Target, List<T> Items)> snapshots)
        {
            foreach (var (target, items) in snapshots)
            {
                // Each snapshot pairs the live collection with a copy of its items, so clearing
                // and re-adding restores both the contents and the order.
                target.Clear();

                foreach (var item in items)
                {
                    target.Add(item);
                }
            }
        }
    }

    private async Task CommitNumberAsync(Application.Presentation.Process.ProcessChannelRow row, int number)
    {
        // Typing the number the channel already holds is a no-op and leaves any standing refusal
        // as it is.
        if (number == row.Number)
        {
            return;
        }

        // A clash isn't corrected: the alert names the channel holding
        // the number, and the field is remade to show the held value.
        var refusal = ChannelNumberRefusal(Model, row.Channel, number, L);

        if (refusal is not null)
        {
            _numberRefusal = refusal;
            _refusedChannelId = row.Channel.Id;
            // The field key includes the revision, so bumping it remakes the field and drops the
            // typed number in favour of the held one.
            _numberRevision++;
            return;
        }

        var previous = row.Number;
        row.Number = number;
        ClearNumberRefusal();

        if (!await SaveAsync())
        {
            // After a failed save the old number goes back and the field is remade so it does not
            // keep showing the value that was refused.
            row.Number = previous;
            _numberRevision++;
        }
    }

    /// <summary>
    /// Why a number is refused, or null when it is free to take.
    /// </summary>
    internal static string? ChannelNumberRefusal(ProcessModel model, ProcessChannel channel, int number, IStringLocalizer text)
    {
        // Channel numbers start at 1; zero and negatives are refused before the duplicate check.
        if (number < 1)
        {
            return text["Channels_NumberBelowOne", channel.Name, channel.Number];
        }

        // The channel itself is excluded, so keeping its own number is never reported as a clash.
        var holder = model.ChannelUsingNumber(number, channel.Id);
        return holder is null ? null : text["Channels_NumberTaken", number, holder.Name, channel.Name, channel.Number].Value;
    }

    private void ClearNumberRefusal()
    {
        _numberRefusal = null;
        _refusedChannelId = Guid.Empty;
    }

    private bool CanMoveUp(Application.Presentation.Process.ProcessChannelRow row) => _rows.IndexOf(row) > 0;

    private bool CanMoveDown(Application.Presentation.Process.ProcessChannelRow row)
    {
        // -1 for a row not in the list fails the check, so an unknown row can never be moved down.
        var index = _rows.IndexOf(row);
        return index >= 0 && index < _rows.Count - 1;
    }

    /// <summary>
    /// Moves one row across the order; a refused save puts the rows and
    /// their stored orders back wholesale, not by walking the move in
    /// reverse.
    /// </summary>
    private async Task MoveChannelAsync(Application.Presentation.Process.ProcessChannelRow row, int offset)
    {
        var restore = _rows.ToList();
        var orders = restore.ToDictionary(candidate => candidate.Channel.Id, candidate => candidate.Channel.Order);

        if (!TryMoveRow(_rows, row, offset))
        {
            return;
        }

        if (await SaveAsync())
        {
            return;
        }

        // A refused save restores the row list and every channel's stored Order from the snapshot
        // taken before the move, so the grid and the model agree again; reversing the single move
        // would not undo the renumbering ApplyRowOrder did.
        _rows = restore;

        // The snapshot takes the stored orders back.
        foreach (var candidate in _rows)
        {
            candidate.Channel.Order = orders[candidate.Channel.Id];
        }
    }

    /// <summary>
    /// Moves one row across the order in place and normalizes the
    /// numbering — false when the move would leave the list.
    /// </summary>
    internal static bool TryMoveRow(IList<Application.Presentation.Process.ProcessChannelRow> rows, Application.Presentation.Process.ProcessChannelRow row, int offset)
    {
        var index = rows.IndexOf(row);
        var target = index + offset;

        // A move past either end, or a row not in the list, returns false with the list untouched;
        // for example index 0 with offset -1 gives target -1.
        if (index < 0 || target < 0 || target >= rows.Count)
        {
            return false;
        }

        // Removing first and inserting at the target index works for both directions, because the
        // target is counted in the list as it stands after the removal.
        rows.RemoveAt(index);
        rows.Insert(target, row);
        ApplyRowOrder(rows);
        return true;
    }

    /// <summary>
    /// Renumbers the rows' channels into the rows' current order.
    /// </summary>
    internal static void ApplyRowOrder(IEnumerable<Application.Presentation.Process.ProcessChannelRow> rows)
    {
        // Order is zero-based and follows list position: three rows get 0, 1 and 2.
        var order = 0;

        foreach (var candidate in rows)
        {
            candidate.Channel.Order = order++;
        }
    }

    private Task<bool> SaveAsync()
    {
        // Every save first renumbers Order from the grid's row order, so Order always runs 0, 1, 2
        // … with no gaps; a removal or move therefore needs nothing beyond changing _rows before
        // the save.
        ApplyRowOrder(_rows);
        RefreshPreview();
        return Workspace.TrySaveModelAsync(Model, StationMutations);
    }
}
