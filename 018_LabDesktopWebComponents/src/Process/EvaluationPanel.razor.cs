using Microsoft.AspNetCore.Components;

using Microsoft.Extensions.Localization;

using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;


using ProcessLayer = Lab.Desktop.Web.Components.Pages.Process;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>The process layer's acceptance step: whether the evaluation agrees with the
/// baselines the reading layer measured.</summary>
public partial class EvaluationPanel : ComponentBase
{
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);

    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    private string _name = string.Empty;

    private string? _notes;

    private List<CriterionRow> _rows = new();

    private List<IdOption> _readableOptions = new();

    private CriterionRow? _selected;

    private CriterionPreviewChart _preview = null!;

    private ConfirmDialog _confirm = null!;

    /// <summary>The process layer's mutation authority.</summary>
    [Inject]
    private ProcessWorkspaceState Workspace { get; set; } = null!;

    [Inject]
    private IStationMutationBoundary StationMutations { get; set; } = null!;

    [Inject]
    private IActionFeed Feed { get; set; } = null!;

    [Parameter, EditorRequired]
    public ProcessNode Node { get; set; } = null!;

    [Parameter, EditorRequired]
    public ProcessLayer Page { get; set; } = null!;

    private EvaluationDefinition Evaluation => Node.Evaluation;

    protected override void OnInitialized()
    {
        _preview = new CriterionPreviewChart(LayerText);
    }

    protected override void OnParametersSet()
    {
        _name = Evaluation.Name;
        _notes = Evaluation.Notes;
        // Captured before the rows are rebuilt, so the same criterion stays selected across a
        // parameter refresh even though every CriterionRow instance is replaced.
        var selectedId = _selected?.Entity.Id;
        // Rows wrap the model's criteria, so the grid shows and renumbers them in OrderedCriteria
        // order. Each refresh builds new rows, which is why selection is restored by id rather
        // than by reference.
        _rows = Evaluation.OrderedCriteria.Select(c => new CriterionRow(c)).ToList();
        // Channels the rows already point at are passed in, presumably so a criterion naming a
        // channel that is no longer readable still shows an option (likely marked unselectable)
        // rather than a blank box.
        _readableOptions = ChannelChoices.Offer(
            Node.Model,
            channel => channel.Role.IsReadable(),
            _rows.SelectMany(row => new[] { row.ChannelId, row.ReferenceChannelId ?? Guid.Empty }),
            LayerText);
        // Falls back to the first row when the previous selection was deleted or never existed;
        // with no criteria at all this is null and the inspector stays empty.
        _selected = _rows.FirstOrDefault(row => row.Entity.Id == selectedId) ?? _rows.FirstOrDefault();
        // The preview chart only follows the selection through PointPreview, so every place that
        // changes _selected must call it or the chart keeps drawing the old criterion.
        PointPreview();
    }

    private void PointPreview()
    {
        if (_selected is not null)
        {
            // Nothing is done when the selection becomes null, so the chart keeps its last source;
            // the inspector hides it then, so the stale source is never shown.
            _preview.SetSource(Node.Model, _selected.Entity);
        }
    }

    private void SelectCriterion(CriterionRow row)
    {
        _selected = row;
        PointPreview();
    }

    private CriterionResultShape Result(CriterionRow row)
        => CriterionResultShape.Of(Node.Model, Evaluation, row.Entity, LayerText);

    // ---- the process that conditions this evaluation ---------------------------------

    /// <summary>Whether this evaluation conditions any procedure.</summary>
    private bool Used => Node.Model.Procedures.Any(procedure => procedure.EvaluationId == Evaluation.Id);

    /// <summary>
    /// Computes Result for every row on each read, and UnjudgeableNote reads it up to twice, so the
    /// cost grows with the row count per render.
    /// </summary>
    private int Unjudgeable => _rows.Count(row => !Result(row).Judgeable);

    private string UnjudgeableNote
        => (Unjudgeable == 1 ? L["Evaluation_UnjudgeableOne"] : L["Evaluation_UnjudgeableMany", Unjudgeable]).Value;

    // ---- mutation --------------------------------------------------------------------

    private Task CommitAsync(Action mutate)
    {
        // The model is mutated before saving, and SaveAsync renumbers Order from the grid, so any
        // mutation that reorders rows must reorder _rows rather than Order directly.
        mutate();
        return SaveAsync();
    }

    /// <summary>A named criterion's name, else a position word - a row is never
    /// left headed by a blank.</summary>
    private string CriterionLabel(CriterionRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.Name))
        {
            return row.Name;
        }
        // Position is one-based for display: the third row with no name is labelled with 3.
        return L["Evaluation_UnnamedCriterion", _rows.IndexOf(row) + 1].Value;
    }

    /// <summary>Shared-segment remarks for the evaluation - its own window and each criterion's.
    /// Empty when everything is distinct or there is nothing to evaluate with.</summary>
    private IReadOnlyList<string> AddressRemarks
    {
        get
        {
            var remarks = new List<string>();
            if (EvaluationAddressRemarks.ForEvaluation(Node.Model, Evaluation) is { } shared)
            {
                remarks.Add(L["Evaluation_AddressShared", shared.Segment, string.Join(", ", shared.Names)].Value);
            }
            foreach (var segment in EvaluationAddressRemarks.ForCriteria(Node.Model, Evaluation))
            {
                remarks.Add(L["Evaluation_CriterionAddressShared", segment.Segment, string.Join(", ", segment.Names)].Value);
            }
            return remarks;
        }
    }

    private async Task OnNotesChanged(string? v)
    {
        _notes = v;
        // A blank or whitespace-only note is stored as null, while the field keeps the raw text
        // until the next refresh.
        Evaluation.Notes = string.IsNullOrWhiteSpace(v) ? null : v;
        await SaveAsync();
    }

    /// <summary>Why "Add criterion" cannot add anything - the evaluation judges channels, so without
    /// a readable one there is nothing a criterion could name truthfully. Null when adding is possible.</summary>
    private string? AddCriterionBlockReason
        => Node.Model.OrderedChannels.Any(channel => channel.Role.IsReadable())
            ? null
            : L["Evaluation_NoReadableChannel"].Value;

    private Task AddCriterionAsync()
    {
        // Repeats the button's disabled check, so a click that races the state change cannot add a
        // criterion with no readable channel to point at.
        if (AddCriterionBlockReason is not null)
        {
            return Task.CompletedTask;
        }
        var first = Node.Model.OrderedChannels.FirstOrDefault(c => c.Role.IsReadable());
        var criterion = new EvaluationCriterion
        {
            EvaluationId = Evaluation.Id,
            ChannelId = first?.Id ?? Guid.Empty,
            Order = Evaluation.Criteria.Count,
        };
        Evaluation.Criteria.Add(criterion);
        var row = new CriterionRow(criterion);
        _rows.Add(row);
        SelectCriterion(row);
        return SaveAsync();
    }

    /// <summary>Deletes only after the operator confirms (which names the criterion and states that what
    /// it says is lost). The grid's only deletion, and the most destructive one here: a criterion is the
    /// premise a verdict stands on and has no recovery.</summary>
    private async Task RemoveCriterionAsync(CriterionRow row)
    {
        var label = string.IsNullOrWhiteSpace(row.Name)
            ? Node.Model.FindChannel(row.ChannelId)?.DisplayName ?? L["Evaluation_UnnamedRow"].Value
            : row.Name;
        if (!await _confirm.ConfirmAsync(
                L["Evaluation_DeleteCriterionTitle"],
                ConfirmDialog.DeleteMessage(label, L["Evaluation_DeleteCriterionNote"], SharedText)))
        {
            return;
        }

        // Both the grid list and the model collection must lose the row, because SaveAsync
        // renumbers from _rows while the save writes Evaluation.Criteria.
        _rows.Remove(row);
        Evaluation.Criteria.Remove(row.Entity);
        // Only a deleted selection moves the selection and the preview; deleting another row
        // leaves both as they were.
        if (ReferenceEquals(_selected, row))
        {
            _selected = _rows.FirstOrDefault();
            PointPreview();
        }
        await SaveAsync();
    }

    /// <summary>Renumbers the criteria to the grid's order and writes the whole model through the
    /// process layer's save.</summary>
    private Task SaveAsync()
    {
        // Order always matches the grid position after any save, so gaps left by deletion close
        // up. For example, removing the second of three criteria gives orders 0 and 1.
        for (var index = 0; index < _rows.Count; index++)
        {
            _rows[index].Entity.Order = index;
        }
        // Raised before the save runs, so the chart redraws from the mutated model even if the
        // save later fails.
        _preview.RaiseChanged();
        return Workspace.SaveModelAsync(Node.Model, StationMutations);
    }

    // ---- naming ----------------------------------------------------------------------

    private string AnchorLabel(EvaluationAnchorKind anchor) => ProcessOptionNames.For(anchor, LayerText);

    private string ModeLabel(CriterionMode mode) => ProcessOptionNames.For(mode, LayerText);

    private string LimitLabel(CriterionLimitKind kind) => ProcessOptionNames.For(kind, LayerText);

    private string SeverityLabel(CriterionSeverity severity) => ProcessOptionNames.For(severity, LayerText);

    /// <summary>What choosing the anchor does to the reading window.</summary>
    private string AnchorConsequence(EvaluationAnchorKind anchor) => anchor switch
    {
        EvaluationAnchorKind.Run => L["Evaluation_AnchorRun"].Value,
        EvaluationAnchorKind.TimeWindow => L["Evaluation_AnchorTimeWindow"].Value,
        EvaluationAnchorKind.Segment => L["Evaluation_AnchorSegment"].Value,
        _ => string.Empty,
    };

    /// <summary>What choosing the mode does to the judged value.</summary>
    private string ModeConsequence(CriterionMode mode) => mode switch
    {
        CriterionMode.Window => L["Evaluation_ModeWindow"].Value,
        CriterionMode.Point => L["Evaluation_ModePoint"].Value,
        _ => string.Empty,
    };

    /// <summary>What choosing the limit kind does to the threshold.</summary>
    private string LimitConsequence(CriterionLimitKind kind) => kind switch
    {
        CriterionLimitKind.FixedBand => L["Evaluation_LimitFixedBand"].Value,
        CriterionLimitKind.RelativeToSetpoint => L["Evaluation_LimitRelative"].Value,
        _ => string.Empty,
    };

    // ---- injected ---------------------------------------------------------------------

    [Inject]
    private ILocalizationService Localization { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;

    /// <summary>This layer's application-side strings.</summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;

    /// <summary>Shared-layer locale (delete-confirmation wording).</summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> SharedText { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;

    // ---- derived readouts ------------------------------------------------------------

    /// <summary>The threshold the verdict rule reads, said as a statement.</summary>
    private string BandReadout(CriterionRow row)
    {
        var min = row.Min;
        var max = row.Max;
        LocalizedString phrase;
        if (min is null && max is null)
        {
            phrase = L["Evaluation_BandNoLimit"];
        }
        else if (min is not null && max is null)
        {
            phrase = L["Evaluation_BandAtLeast", Number(min.GetValueOrDefault())];
        }
        else if (min is null)
        {
            phrase = L["Evaluation_BandAtMost", Number(max!.GetValueOrDefault())];
        }
        else if (min.GetValueOrDefault() > max!.GetValueOrDefault())
        {
            phrase = L["Evaluation_BandInverted"];
        }
        else
        {
            phrase = L["Evaluation_BandBetween", Number(min.GetValueOrDefault()), Number(max.GetValueOrDefault())];
        }
        return phrase.Value;
    }

    /// <summary>The relative limit's tolerance and reference channel, named.</summary>
    private string RelativeReadout(CriterionRow row)
    {
        var reference = ReferenceName(row);
        return reference is null
            ? L["Evaluation_RelativeNoReference"].Value
            : L["Evaluation_RelativeWithin", Number(row.Tolerance), reference].Value;
    }

    /// <summary>The row's reference channel by name, or <c>null</c> when none is chosen.</summary>
    private string? ReferenceName(CriterionRow row)
    {
        if (row.ReferenceChannelId is not { } id)
        {
            return null;
        }
        return _readableOptions.FirstOrDefault(option => option.Id == id)?.Name;
    }

    /// <summary>A segment criterion's reading window in plain words.</summary>
    private string SegmentWindowReadout(CriterionRow row)
        => row.StabilizationMs > 0
            ? L["Evaluation_SegmentOpensAfter", Milliseconds(row.StabilizationMs), row.SegmentIndex].Value
            : L["Evaluation_SegmentOpensWith", row.SegmentIndex].Value;

    /// <summary>A time-window criterion's reading window in plain words.</summary>
    private string TimeWindowReadout(CriterionRow row)
    {
        // An end of zero or below means the window runs open to the end of the run, so zero is not
        // an empty window.
        if (row.WindowEndMs <= 0)
        {
            return L["Evaluation_WindowToRunEnd", Milliseconds(row.WindowStartMs)].Value;
        }
        // An end at or before the start leaves nothing to read. For example, a window from 500 ms
        // to 500 ms is reported as empty.
        return row.WindowEndMs <= row.WindowStartMs
            ? L["Evaluation_WindowEmpty"].Value
            : L["Evaluation_WindowBetween", Milliseconds(row.WindowStartMs), Milliseconds(row.WindowEndMs)].Value;
    }

    /// <summary>Milliseconds as a time a reader takes in.</summary>
    private string Milliseconds(int value)
    {
        // At one second and above the time is shown in seconds with up to three places, so 1500 ms
        // reads as 1.5 s. Below that it is shown as whole milliseconds.
        if (value >= 1_000)
        {
            return $"{Number(value / 1_000.0, 3)} s";
        }
        return ScalarReadout.Number(value, 0, Localization) + " ms";
    }

    /// <summary>A window boundary or tolerance in the application's number notation, held to at
    /// most six places.</summary>
    private string Number(double value)
        => Number(value, 6);

    /// <summary>A number in the application's notation, held to at most <paramref name="most"/> places.</summary>
    private string Number(double value, int most)
        => ScalarReadout.Number(value, ReadoutPlaces.Of(value, most), Localization);

    private async Task CommitNameAsync(string value)
    {
        await Page.CommitEvaluationRenameAsync(Evaluation, value);
        // The name is read back from the model rather than taken from the input, because the
        // commit may normalize or refuse it. Node.Name is kept in step for the header and the
        // tree.
        _name = Evaluation.Name;
        Node.Name = Evaluation.Name;
    }

    /// <summary>
    /// Commits a criterion row's name the way every named element's identifier does, and brings a
    /// refusal back on the notices instead of leaving the grid showing a name that was never saved
    /// (where nothing explained it and the next edit would carry the rejected value along).
    /// </summary>
    private async Task CommitCriterionNameAsync(EvaluationCriterion criterion, string value)
    {
        // no change, no refusal: replaying an unchanged name is not a request.
        if (string.Equals(criterion.Name ?? string.Empty, value.Trim(), StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            await Page.CommitCriterionRenameAsync(criterion, value);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The base exception is unwrapped so the refusal text is built from the underlying
            // cause rather than a wrapper.
            Feed.Report(ConfigurationNameRefusalText.Of(exception.GetBaseException(), Vocabulary), isError: true);
        }
    }
}
