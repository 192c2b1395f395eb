using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The detail panel of the selected Procedure — its identity, its assembled definition —
/// Mode, eyebrow Recipe (<see href="../../../Docs/Design/Process/Procedure.md">Procedure.md</see>),
/// the catalogue fields prompted at run start, the evaluation scopes it groups, its eyebrow
/// Occurrences (<c>Occurrence.md</c> § The Procedure side), and the operable actions on it.
/// The working state — the name and notes text boxes and the two pickers — is owned here;
/// everything the operator picks persists straight away, refused on the footer like every
/// Process change.
/// </summary>
public partial class ProcedureDetailPanel : ComponentBase
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IProcessService Process { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;

    /// <summary>The Procedure node whose definition is shown.</summary>
    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    /// <summary>Mode, in the order the prompts read — the combobox's own element.</summary>
    private static IReadOnlyList<ProcessMode> Modes { get; } = Enum.GetValues<ProcessMode>();

    /// <summary>The output-projection disciplines, in the declared order.</summary>
    private static IReadOnlyList<ProductiveOutputMode> ProductiveOutputModes { get; } = Enum.GetValues<ProductiveOutputMode>();

    /// <summary>The reference-rate denominators, in the declared order.</summary>
    private static IReadOnlyList<ProductivityTimeUnit> ProductivityTimeUnits { get; } = Enum.GetValues<ProductivityTimeUnit>();

    /// <summary>The abort check's limit — no check, or the severity that halts the run on NOK.</summary>
    private static IReadOnlyList<CriterionSeverity?> AbortSeverityOptions { get; } =
        [null, CriterionSeverity.Minor, CriterionSeverity.Major, CriterionSeverity.Critical];

    private static readonly string WindowGlyph = NodeGlyphs.Commands;
    private static readonly string RecipeGlyph = ProcessGlyphs.ForKind(ProcessNodeKind.Recipe);
    private static readonly string DatalogGlyph = ProcessGlyphs.ForKind(ProcessNodeKind.Datalog);
    private static readonly string AliasGlyph = ProcessGlyphs.ForKind(ProcessNodeKind.AliasSet);
    private static readonly string EvaluationGlyph = ProcessGlyphs.ForKind(ProcessNodeKind.Evaluation);

    private string _name = string.Empty;
    private string? _notes;
    private List<IdOption> _datalogOptions = [];
    private List<IdOption> _aliasSetOptions = [];
    private List<IdOption> _recipeOptions = [];
    private List<IdOption> _evaluationOptions = [];
    private List<MetadataField> _catalogue = [];
    private List<OccurrenceChoice> _occurrenceChoices = [];

    /// <summary>The selected Recipe's temporal profile — its companion, kept in step in
    /// <see cref="PointProfileAtRecipe"/>.</summary>
    private readonly RecipeProfileChart _profile = new();

    /// <summary>The assembled definition this panel shows.</summary>
    private Procedure Procedure => Node.Procedure;

    /// <summary>
    /// The Counter fields of this Procedure counted per Procedure or per Unit, in catalogue order —
    /// the counter states listed in the Metadata area.
    /// </summary>
    private IReadOnlyList<MetadataField> ProcedureCounterFields =>
    [
        .. Procedure.OrderedMetadataFields.Where(
        metadata => metadata.Kind == MetadataFieldKind.Sequential
            && metadata.CounterScope is MetadataCounterScope.Procedure or MetadataCounterScope.Unit),
    ];

    /// <summary>
    /// A Procedure-scoped counter has no unit, so its scope key is built with Guid.Empty in the
    /// unit position.
    /// </summary>
    private MetadataCounterState? FindProcedureCounterState(MetadataField field) =>
        Process.FindMetadataCounterState(
            field.Id,
            field.CounterScopeKey(Guid.Empty, Procedure.Id));

    private MetadataCounterState? FindProcedureUnitCounterState(MetadataField field, Unit unit) =>
        Process.FindMetadataCounterState(field.Id, field.CounterScopeKey(unit.Id, Procedure.Id));

    private string ProcedureCounterStateKey(MetadataField metadata) =>
        $"{metadata.Id:N}:{Procedure.Id:N}";

    private string ProcedureUnitCounterStateKey(MetadataField metadata, Unit unit) =>
        $"{metadata.Id:N}:{Procedure.Id:N}:{unit.Id:N}";

    /// <summary>The cannot-run-this reason for this Procedure as written, when there is one.</summary>
    private string? Validation
    {
        get
        {
            // The refusal is recomputed on every read, and the markup reads it on every render, so
            // the caution note tracks each edit as it is made.
            ProcedureRefusal? refusal = Node.Model.ValidateProcedure(Procedure);
            return refusal is null ? null : ProcedureRefusalText.For(refusal, LayerText, Vocabulary);
        }
    }

    /// <summary>
    /// Whether the Recipe <paramref name="recipeId"/> cannot run under this Procedure's Mode now
    /// — a Temporal Recipe where an Instant one is required, or the opposite. It stays in the
    /// picker, greyed out, so an existing reference to it — which the domain model never refuses
    /// — is not silently dropped.
    /// </summary>
    private bool IncompatibleRecipe(Guid? recipeId) =>
        recipeId is { } id
            && id != Procedure.RecipeId
            && Node.Model.FindRecipe(id) is { } recipe
            && !FitsMode(recipe.Kind);

    /// <summary>Whether a Recipe of the given kind runs under this Procedure's Mode now.</summary>
    private bool FitsMode(RecipeKind kind) =>
        Procedure.Mode == ProcessMode.Temporal ? kind == RecipeKind.Temporal : kind == RecipeKind.Instant;

    /// <summary>The picker label for one Recipe — the name, or the name plainly marked when
    /// the Recipe's kind contradicts the Procedure's Mode.</summary>
    private string RecipeLabel(IdOption option) =>
        IncompatibleRecipe(option.Id)
            ? L["Procedure_RecipeIncompatible", option.Name]
            : option.Name;

    /// <summary>The tip on an incompatible Recipe — what this Procedure's Mode would need.</summary>
    private string? RecipeHint(IdOption option) =>
        !IncompatibleRecipe(option.Id)
            ? null
            : Procedure.Mode == ProcessMode.Temporal
                ? L["Procedure_NeedsTemporalRecipe"].Value
                : L["Procedure_NeedsInstantRecipe", ProcessOptionNames.For(Procedure.Mode, LayerText)].Value;

    /// <summary>The Recipe the Procedure selects — the Procedure's eyebrow Recipe
    /// (<c>Recipe.md</c> § The second eyebrow) — or none.</summary>
    private Recipe? SelectedRecipe => Procedure.RecipeId is { } id ? Node.Model.FindRecipe(id) : null;

    /// <summary>The Datalog the Procedure selects, or none.</summary>
    private Datalog? SelectedDatalog => Procedure.DatalogId is { } id ? Node.Model.FindDatalog(id) : null;

    /// <summary>The AliasSet the Procedure selects, or none.</summary>
    private AliasSet? SelectedAliasSet => Procedure.AliasSetId is { } id ? Node.Model.FindAliasSet(id) : null;

    /// <summary>The EvaluationDefinition the Procedure selects, or none.</summary>
    private EvaluationDefinition? SelectedEvaluation =>
        Procedure.EvaluationId is { } id ? Node.Model.FindEvaluation(id) : null;

    private string WindowResult => ProcedureRunPresentation.WindowResult(Procedure, LayerText, Localization);

    private string RecipeResult => ProcedureRunPresentation.RecipeResult(SelectedRecipe, LayerText, Localization);

    private string DatalogResult => ProcedureRunPresentation.DatalogResult(Procedure, SelectedDatalog, LayerText, Localization);

    private string AliasSetResult => ProcedureRunPresentation.AliasSetResult(SelectedAliasSet, LayerText);

    private string EvaluationResult =>
        ProcedureRunPresentation.EvaluationResult(Procedure, SelectedEvaluation, LayerText);

    private string ProductiveOutputLegend =>
        ProcedureRunPresentation.ProductiveOutputLegend(LayerText);

    private string ProductiveOutputConsequence =>
        ProcedureRunPresentation.ProductiveOutputConsequence(Procedure, LayerText, Localization);

    /// <summary>How many catalogue fields the operator is prompted at the start of every run —
    /// every Required one a Run validates, plus every optional one ticked in the Metadata
    /// list. The eyebrow count's figure.</summary>
    private int PromptedFieldCount => _catalogue.Count(entry => entry.Required || IsPrompted(entry.Id));

    /// <summary>
    /// The armed count reads the local choice flags rather than the Procedure's references. Those
    /// flags are updated inside the toggle mutation.
    /// </summary>
    private int ArmedOccurrenceCount => _occurrenceChoices.Count(choice => choice.IsSelected);

    protected override void OnParametersSet()
    {
        // This runs on every parameter set, not only when the Node changes. It resets _name and
        // _notes from the model, and it rebuilds every option list and the occurrence choices.
        // Each picker list starts with a null-id entry meaning none, and the rest follow by name.
        ProcessModel model = Node.Model;
        Procedure procedure = Procedure;
        _name = procedure.Name;
        _notes = procedure.Notes;
        _datalogOptions = [
            new IdOption(null, UnsetNames.None(Vocabulary)),
            .. model.Datalogs.OrderBy(d => d.Name).Select(d => new IdOption(d.Id, d.Name)),
        ];
        _aliasSetOptions = [
            new IdOption(null, UnsetNames.None(Vocabulary)),
            .. model.AliasSets.OrderBy(s => s.Name).Select(s => new IdOption(s.Id, s.Name)),
        ];
        _recipeOptions = [
            new IdOption(null, UnsetNames.None(Vocabulary)),
            .. model.Recipes.OrderBy(r => r.Name).Select(r => new IdOption(r.Id, r.Name)),
        ];
        _evaluationOptions = [
            new IdOption(null, UnsetNames.None(Vocabulary)),
            .. model.Evaluations.OrderBy(e => e.Name).Select(e => new IdOption(e.Id, e.Name)),
        ];
        _catalogue = [.. model.MetadataFields.OrderBy(f => f.Order)];
        // The IsSelected flag comes from whether the Procedure already holds a reference to the
        // Occurrence. The third argument records whether that Occurrence is armed selectably.
        _occurrenceChoices = [.. model.Occurrences
            .OrderBy(o => o.Name)
            .Select(o => new OccurrenceChoice(o.Id, o.Name, o.ArmedMode == OccurrenceArmedMode.DuringProcedure,
                procedure.Occurrences.Any(x => x.OccurrenceId == o.Id)))];
        // The chart source is re-pointed here so that it follows the Recipe of a newly supplied
        // Node.
        PointProfileAtRecipe();
    }

    /// <summary>Points the profile companion at the selected Recipe's profile when it has one, or
    /// clears it when there is none — a non-temporal Recipe, or an unknown reference.</summary>
    private void PointProfileAtRecipe()
    {
        Recipe? recipe = SelectedRecipe;
        if (recipe is { Kind: RecipeKind.Temporal })
        {
            _profile.SetSource(Node.Model, recipe);
        }
        else
        {
            _profile.ClearSource();
        }
    }

    /// <summary>
    /// Applies <paramref name="mutate"/>, persists the definition, and reverts — refusal arrives
    /// on the Action Feed — in one breath. <paramref name="revert"/> restores
    /// the value the mutation changed, so the refused edit does not stay applied.
    /// </summary>
    private async Task CommitAsync(Action mutate, Action? revert = null)
    {
        mutate();
        // The save runs after the mutation, so it persists the edited model. The revert runs only
        // when the save returns false and a revert was supplied. Callers that pass none keep the
        // mutated value in memory after a refused save.
        if (!await Workspace.TrySaveModelAsync(Node.Model, StationMutations) && revert is not null)
        {
            revert();
            // A refusal arrives after an await and outside the input's own event cycle, so the
            // panel is asked to re-render explicitly to show the restored value.
            StateHasChanged();
        }
    }

    /// <summary>Persists the eyebrow Recipe the picker selected, then refreshes the definition
    /// companion with the selection now in force (<c>Procedure.md</c> § Recipe).</summary>
    private async Task OnRecipeChangedAsync(Guid? recipeId) =>
        await CommitAsync(() =>
        {
            Procedure.RecipeId = recipeId;
            // The chart is re-pointed inside the mutation so that it shows the Recipe just chosen.
            // This mutation has no revert, so after a refused save the new Recipe and its chart
            // stay in place.
            PointProfileAtRecipe();
        });

    /// <summary>Persists a changed Mode — the eyebrow it carries (<c>Procedure.md</c> § Mode),
    /// reverted on a refused save.</summary>
    private async Task OnProcedureModeChanged(ProcessMode mode)
    {
        ProcessMode previous = Procedure.Mode;
        await CommitAsync(() => Procedure.Mode = mode, () => Procedure.Mode = previous);
    }

    /// <summary>Persists the Procedure's name — trimmed — and shows it on its tree row; an empty
    /// name is refused with a tick rather than persisted blank.</summary>
    private async Task OnNameChanged(string v)
    {
        string name = v.Trim();
        if (name.Length == 0)
        {
            // A blank or whitespace-only name restores the text box to the stored name, reports a
            // refusal and never reaches the save.
            _name = Procedure.Name;
            Feed.Report(L["Procedure_NameRequired"], isError: true);
            StateHasChanged();
            return;
        }

        await CommitAsync(() =>
        {
            // The trimmed name is written to the text box, the definition and the tree node, so
            // the header and the tree row show the same value.
            _name = name;
            Procedure.Name = name;
            Node.Name = name;
        });
    }

    /// <summary>Persists the Procedure's notes — blank keeps none at all.</summary>
    private async Task OnNotesChanged(string v) =>
        await CommitAsync(() =>
        {
            // The text box keeps the raw text, while the definition stores null for a blank or
            // whitespace-only note.
            _notes = v;
            Procedure.Notes = string.IsNullOrWhiteSpace(v) ? null : v;
        });

    /// <summary>Unique identity of this Procedure in the definition.</summary>
    private async Task OnProcedureCodeChangedAsync(string value)
    {
        string? previous = Procedure.Code;
        // A blank code is stored as null and any other code is trimmed. The previous value, which
        // may be null, is restored on refusal.
        await CommitAsync(() => Procedure.Code = string.IsNullOrWhiteSpace(value) ? null : value.Trim(),
            () => Procedure.Code = previous);
    }

    /// <summary>Persists the Procedure-level stop-on-NOK severity; no value keeps the historical
    /// informative behaviour.</summary>
    private async Task OnAbortSeverityChanged(CriterionSeverity? severity) =>
        await CommitAsync(() => Procedure.AbortOnNokSeverity = severity);

    private async Task OnProductiveOutputModeChanged(ProductiveOutputMode mode)
    {
        // Both values are captured because choosing PerRun or PerCycle also overwrites the
        // quantity. A revert that restored only the mode would leave the forced quantity of 1
        // behind.
        ProductiveOutputMode previousMode = Procedure.ProductiveOutputMode;
        double previousQuantity = Procedure.ProductiveOutputQuantity;
        await CommitAsync(() =>
        {
            Procedure.ProductiveOutputMode = mode;
            if (mode is ProductiveOutputMode.PerCompletedRun or ProductiveOutputMode.PerCompletedCycle)
            {
                // PerRun and PerCycle always count one unit of output per run or cycle, so any
                // quantity typed for Fixed is replaced with 1.
                Procedure.ProductiveOutputQuantity = 1d;
            }
        }, () =>
        {
            Procedure.ProductiveOutputMode = previousMode;
            Procedure.ProductiveOutputQuantity = previousQuantity;
        });
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so an option is disabled when any of three clauses
    /// holds. Disabled is blocked while a quantity in force counts this Procedure. Any counting
    /// mode is blocked until an output unit is set. PerCycle is blocked unless the Mode is
    /// Temporal.
    /// </summary>
    private bool ProductiveOutputModeDisabled(ProductiveOutputMode mode) =>
        mode == ProductiveOutputMode.Disabled && ProcedureUsedByQuantityIndicator
        || mode != ProductiveOutputMode.Disabled && string.IsNullOrWhiteSpace(Procedure.ProductiveOutputUnit)
        || mode == ProductiveOutputMode.PerCompletedCycle && Procedure.Mode != ProcessMode.Temporal;

    private string? ProductiveOutputModeHint(ProductiveOutputMode mode)
    {
        // The checks run in the same order as in ProductiveOutputModeDisabled, so a disabled
        // option shows the reason for its first failing clause.
        if (mode == ProductiveOutputMode.Disabled && ProcedureUsedByQuantityIndicator)
        {
            return L["Procedure_RemoveFromQuantitiesFirst"];
        }

        if (mode != ProductiveOutputMode.Disabled && string.IsNullOrWhiteSpace(Procedure.ProductiveOutputUnit))
        {
            return L["Procedure_SetOutputUnitFirst"];
        }

        return mode == ProductiveOutputMode.PerCompletedCycle && Procedure.Mode != ProcessMode.Temporal
            ? L["Procedure_CycleNeedsTemporal"].Value
            : null;
    }

    private bool ProcedureUsedByQuantityIndicator =>
        Node.Model.IsProcedureCountedByAQuantityInForce(Procedure.Id);

    private string ProductiveOutputModeLabel(ProductiveOutputMode mode) => mode switch
    {
        ProductiveOutputMode.Disabled => L["Procedure_OutputModeDisabled"],
        ProductiveOutputMode.PerCompletedRun => L["Procedure_OutputModePerRun"],
        ProductiveOutputMode.PerCompletedCycle => L["Procedure_OutputModePerCycle"],
        _ => L["Procedure_OutputModeFixed"],
    };

    private string ProductivityTimeUnitLabel(ProductivityTimeUnit unit) =>
        unit == ProductivityTimeUnit.Hour ? L["Procedure_PerHour"] : L["Procedure_PerDay"];

    private async Task OnProductiveOutputUnitChanged(string value)
    {
        string? normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // These refusals happen before CommitAsync, so nothing is mutated or saved. Clearing the
        // unit is refused while productivity is enabled. A unit that a quantity indicator would
        // refuse is also rejected, and that indicator is named in the report.
        if (Procedure.ProductivityEnabled && normalized is null)
        {
            Feed.Report(L["Procedure_OutputUnitRequired"], isError: true);
            StateHasChanged();
            return;
        }

        QuantityIndicator? clash = Node.Model.QuantityRefusingOutputUnit(Procedure.Id, normalized);
        if (clash is not null)
        {
            Feed.Report(L["Procedure_QuantityUnitClash", clash.Name], isError: true);
            StateHasChanged();
            return;
        }

        // The previous unit is read only after both checks pass, just before the value changes.
        string? previous = Procedure.ProductiveOutputUnit;
        await CommitAsync(
            () => Procedure.ProductiveOutputUnit = normalized,
            () => Procedure.ProductiveOutputUnit = previous);
    }

    /// <summary>Whether the operator is prompted to fill the catalogue field at every run start.</summary>
    private bool IsPrompted(Guid fieldId) => Procedure.MetadataFields.Any(s => s.MetadataFieldId == fieldId);

    /// <summary>
    /// The catalogue entry's row label — a Required entry is named plainly, tagged with what it is
    /// (<c>Procedure.md</c> § Catalogue of captures). The checkbox reads ticked and disabled for it,
    /// and its tooltip gives the reason.
    /// </summary>
    private string MetaLabel(MetadataField f) => L[f.Required ? "Procedure_MetaLabelRequired" : "Procedure_MetaLabel", f.Name, f.Kind];

    /// <summary>Binds or unbinds a catalogue field — a Required one is always bound, its checkbox
    /// disabled; the join row is the Procedure's, so the definition references the field without
    /// owning it (<c>Procedure.md</c> § Catalogue of captures, § Context preparation).</summary>
    private async Task OnMetadataToggledAsync(MetadataField field, bool selected)
    {
        // A Required field is always counted as prompted whether or not a join row exists, so
        // toggling it changes nothing.
        if (field.Required) // disabled in the list — nothing to persist
        {
            return;
        }

        await CommitAsync(() =>
        {
            ProcedureMetadataField? existing =
                Procedure.MetadataFields.FirstOrDefault(s => s.MetadataFieldId == field.Id);
            // The existence checks keep a repeated toggle from adding a second join row or
            // removing a row that is not there.
            if (selected && existing is null)
            {
                Procedure.MetadataFields.Add(new ProcedureMetadataField
                {
                    ProcedureId = Procedure.Id,
                    MetadataFieldId = field.Id,
                    MetadataField = field,
                });
            }
            else if (!selected && existing is not null)
            {
                Procedure.MetadataFields.Remove(existing);
            }
        });
    }

    /// <summary>Arms or disarms a procedural Occurrence. The row's identity stays the Occurrence's
    /// own; this edits the Procedure's reference to it (<c>Occurrence.md</c> § The Procedure side).</summary>
    private async Task OnOccurrenceToggledAsync(OccurrenceChoice choice, bool selected) =>
        await CommitAsync(() =>
        {
            // The choice flag is set before the save so that the armed count updates at once. No
            // revert is passed, so the flag and the reference stay changed if the save is refused.
            choice.IsSelected = selected;
            ProcedureOccurrence? existing =
                Procedure.Occurrences.FirstOrDefault(x => x.OccurrenceId == choice.OccurrenceId);
            // An Occurrence is referenced at most once. Adding happens only when no reference
            // exists, and removing only when one does.
            if (selected && existing is null)
            {
                Procedure.Occurrences.Add(new ProcedureOccurrence
                {
                    ProcedureId = Procedure.Id,
                    OccurrenceId = choice.OccurrenceId,
                });
            }
            else if (!selected && existing is not null)
            {
                Procedure.Occurrences.Remove(existing);
            }
        });
}
