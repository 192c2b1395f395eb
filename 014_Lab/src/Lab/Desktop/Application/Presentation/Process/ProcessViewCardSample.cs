/*
 * Builds an in-memory preview of a process view from a ProcessModel, with no unit connection and
 * no run. The first procedure by name is staged, and datalogs, evaluations and instant recipes are
 * listed by name, while cycle, verdict and run state are fixed values. The comment and occurrence
 * panels come from the component catalog through Host, which records each accepted view model in
 * _hosted so Dispose releases them together. Productivity is invented for an eight-hour rolling
 * window, with one row per productivity-enabled procedure, and it switches to indicator totals
 * when the model poses quantity indicators for the unit. Chart specs are delegated to a
 * ChannelChartSample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Demonstration of a process view. It shows the layout without connecting to a
/// unit or a live run. The data is generated in memory and <b>does not create a run</b>.
/// </summary>
public sealed class ProcessViewCardSample : IChartSource, IDisposable
{
    private readonly ChannelChartSample _channels;
    private readonly IStringLocalizer _text;
    /// <summary>
    /// Holds only view models accepted by Host. Rejected ones are disposed inside Host and never
    /// added, so Dispose releases exactly what the panels use.
    /// </summary>
    private readonly List<ComponentViewModel> _hosted = new();

    public ProcessViewCardSample(ProcessModel model, ComponentCatalog catalog, IStringLocalizer text, IStringLocalizer? vocabulary = null, ILocalizationService? localization = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(text);
        _text = text;
        _channels = new ChannelChartSample(model);
        Unit = new Unit { Name = "Sample", Code = "U1", ModelId = model.Id };
        // This is null when the model has no procedures. StagedProcedureId and StagedMode then
        // read null, and SequentialPreview falls back to the code "P1".
        StagedProcedure = model.Procedures.OrderBy(procedure => procedure.Name).FirstOrDefault();
        // The first option has a null id and the unset label, so "nothing staged" stays
        // selectable. The procedures follow in the same name order used to pick StagedProcedure.
        StagingOptions =
        [
            new IdOption(null, UnsetNames.None(vocabulary)),
            .. model.Procedures.OrderBy(procedure => procedure.Name).Select(procedure => new IdOption(procedure.Id, procedure.Name)),
        ];
        Datalogs = [.. model.Datalogs.OrderBy(datalog => datalog.Name)];
        Evaluations = [.. model.Evaluations.OrderBy(evaluation => evaluation.Name)];
        InstantRecipes = [.. model.Recipes.Where(recipe => recipe.Kind == RecipeKind.Instant).OrderBy(recipe => recipe.Name)];
        // Both builders read _text, so it must be assigned before these calls. Either property can
        // end up null when the catalog yields a view model of another type.
        Comments = BuildComments(catalog, localization);
        Occurrences = BuildOccurrences(catalog, localization);
        // The productivity panel is preview data too — one shift of invented output,
        // never a run that produced anything.
        Productivity = BuildProductivity(model, Unit);
    }

    public Unit Unit { get; }

    public IReadOnlyList<IdOption> StagingOptions { get; }

    public Procedure? StagedProcedure { get; }

    public Guid? StagedProcedureId => this.StagedProcedure?.Id;

    public ProcessMode? StagedMode => this.StagedProcedure?.Mode;

    public string CycleText => "2 / 5";

    public RunVerdict Verdict => default;

    public bool UnitBusy => true;

    public DaqSessionState? RunState => DaqSessionState.Running;

    public CommentTimelineComponentViewModel Comments { get; }

    public OccurrenceListComponentViewModel Occurrences { get; }

    public UnitProductivitySnapshot Productivity { get; }

    public IReadOnlyList<Datalog> Datalogs { get; }

    public IReadOnlyList<EvaluationDefinition> Evaluations { get; }

    public IReadOnlyList<Recipe> InstantRecipes { get; }

    /// <summary>
    /// This is the id of the first datalog by name, or null when the model has none. EvaluationId
    /// and RecipeId follow the same rule.
    /// </summary>
    public Guid? DatalogId => this.Datalogs.Count > 0 ? this.Datalogs[0].Id : null;

    public Guid? EvaluationId => this.Evaluations.Count > 0 ? this.Evaluations[0].Id : null;

    public Guid? RecipeId => this.InstantRecipes.Count > 0 ? this.InstantRecipes[0].Id : null;

    /// <summary>Invented representative value for a metadata field of the demo sample.</summary>
    public string FieldValue(MetadataField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Numeric fields show "12.5", sequential fields get a real formatted preview, and every
        // other kind falls through to "A1042".
        return field.Kind switch
        {
            MetadataFieldKind.Numeric => "12.5",
            MetadataFieldKind.Sequential => this.SequentialPreview(field),
            _ => "A1042",
        };
    }

    /// <summary>Renders the field's placeholders with its initial counter value, so a preview can show what would be minted.</summary>
    public string SequentialPreview(MetadataField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        try
        {
            // Formats with the field's initial counter, the current local time, the sample unit
            // code "U1", and the staged procedure's code or "P1" when nothing is staged.
            return SequentialMetadataFormatter.Format(field, field.InitialCounterValue, DateTimeOffset.Now, this.Unit.Code, this.StagedProcedure?.Code ?? "P1");
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException from the formatter is turned into the localized
            // Sample_UnitReserved text. Any other exception propagates to the caller.
            return (string)this._text["Sample_UnitReserved"];
        }
    }

    /// <summary>
    /// The accessors discard handlers, so subscribing is harmless and nothing is ever raised. The
    /// sample chart does not change after construction.
    /// </summary>
    public event EventHandler? ChartChanged
    {
        add { }
        remove { }
    }

    public ChartSpec BuildChartSpec() => this._channels.BuildChartSpec();

    public void Dispose()
    {
        // Clearing after disposal leaves the list empty, so a second Dispose call disposes nothing
        // again.
        ComponentViewModel.DisposeAll(this._hosted);
        this._hosted.Clear();
    }

    private CommentTimelineComponentViewModel? BuildComments(ComponentCatalog catalog, ILocalizationService? localization)
    {
        var component = this.Host<CommentTimelineComponentViewModel>(catalog, "CommentTimeline",
            ComponentCatalog.Serialize(new CommentTimelineProperties()), localization);
        if (component is null)
        {
            return null;
        }

        // The timestamp is twelve minutes before construction, so the timeline shows a recent
        // entry. Of the row's two callbacks, the first completes at once without doing anything
        // and the second always returns false.
        var comment = new RunComment { Text = (string)this._text["Sample_Comment"], At = DateTimeOffset.Now.AddMinutes(-12) };
        component.Comments.Add(new RunCommentRow(
            comment,
            (_, _) => Task.CompletedTask,
            () => false));
        return component;
    }

    private OccurrenceListComponentViewModel? BuildOccurrences(ComponentCatalog catalog, ILocalizationService? localization)
    {
        var component = this.Host<OccurrenceListComponentViewModel>(catalog, "OccurrenceList",
            ComponentCatalog.Serialize(new OccurrenceListProperties { Unit = string.Empty }), localization);
        if (component is null)
        {
            return null;
        }

        // Adds a single warning episode in the cleared state. Its display times are fixed strings,
        // not computed durations.
        component.Items.Add(new OccurrenceListItem(
            Name: (string)this._text["Sample_OccurrenceName"],
            Message: (string)this._text["Sample_OccurrenceDetail"],
            Severity: OccurrenceSeverity.Warning,
            Status: OccurrenceEpisodePresentation.StatusText(OccurrenceEpisodeStatus.Cleared, this._text),
            ActiveTime: "4 min 12 s",
            UnavailableTime: "0 s",
            IsActive: false,
            HadSignalLoss: false,
            HasIncompleteSignalCoverage: false,
            IsCurrentlyUnavailable: false));
        return component;
    }

    private TViewModel? Host<TViewModel>(ComponentCatalog catalog, string kind, string propertiesJson, ILocalizationService? localization)
        where TViewModel : ComponentViewModel
    {
        var descriptor = new DashboardComponent
        {
            Kind = kind,
            PropertiesJson = propertiesJson,
        };

        // The catalog may hand back a placeholder. Anything that is not TViewModel is disposed
        // right away and null is returned, so it is neither leaked nor tracked.
        var viewModel = catalog.CreateResolvedOrPlaceholderViewModel(descriptor);
        if (viewModel is not TViewModel typed)
        {
            ComponentViewModel.DisposeAll([viewModel]);
            return null;
        }

        // Localization is assigned before registration, and only on accepted view models.
        typed.Localization = localization;
        this._hosted.Add(typed);
        return typed;
    }

    internal static UnitProductivitySnapshot BuildProductivity(ProcessModel model, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);

        var unitId = unit.Id;
        var until = DateTimeOffset.Now;
        // Only productivity-enabled procedures take part, sorted by name. Their position in this
        // list sets each one's invented quantity below.
        var procedures = model.Procedures.Where(procedure => procedure.ProductivityEnabled).OrderBy(procedure => procedure.Name).ToList();
        if (procedures.Count == 0)
        {
            // With no enabled procedures, this returns the same eight-hour window with empty
            // metrics and empty lists. Quantity indicators are not consulted in this case.
            return new UnitProductivitySnapshot(
                unitId,
                ProductivityPeriod.Rolling,
                until.AddHours(-8),
                until,
                true,
                ProductivityMetricsSnapshot.Empty,
                Array.Empty<ProductivityQuantitySnapshot>(),
                Array.Empty<ProcedureProductivitySnapshot>());
        }

        // Fixed outcome counts for the invented shift. YieldPercent below comes from Ok and Nok
        // only, so with Nok at 0 it is 100 even though one run is counted as Failed.
        var outcomes = new ProductivityOutcomeCounts(Finalized: 18, Ok: 18, Nok: 0, Indeterminate: 0, Unclassified: 0, Aborted: 0, Failed: 1);
        // With the fixed counts, the yield divisor Ok + Nok is 18, so it is never zero here.
        var metrics = new ProductivityMetricsSnapshot(
            ProductivityPercent: 86.4,
            YieldPercent: outcomes.Ok * 100d / (outcomes.Ok + outcomes.Nok),
            TypicalElapsed: TimeSpan.FromMinutes(42),
            Outcomes: outcomes);

        var quantities = new List<ProductivityQuantitySnapshot>(procedures.Count);
        var rows = new List<ProcedureProductivitySnapshot>(procedures.Count);
        for (var index = 0; index < procedures.Count; index++)
        {
            var procedure = procedures[index];
            // The "N" format writes the Guid as 32 hex digits without hyphens, and that string
            // serves as the row's address key.
            var addressKey = procedure.Id.ToString("N");
            var unitText = string.IsNullOrWhiteSpace(procedure.ProductiveOutputUnit)
                ? "pcs"
                : procedure.ProductiveOutputUnit;
            // Output falls by 6 per position down to a floor of 4: index 0 gives 24, index 1 gives
            // 18, index 3 gives 6, and index 4 onward gives 4. The per-hour rate divides by the
            // eight-hour window, so 24 becomes 3 and 18 becomes 2.25.
            var quantity = Math.Max(4, 24 - (index * 6));
            var perHour = Math.Round((double)quantity / 8d, 2);
            quantities.Add(new ProductivityQuantitySnapshot(procedure.Id, addressKey, procedure.Name, unitText, quantity, perHour));
            // Every row shares the one metrics snapshot, so all procedures show identical
            // percentages and outcomes.
            rows.Add(new ProcedureProductivitySnapshot(procedure.Id, addressKey, procedure.Name, unitText, quantity, perHour, metrics));
        }

        var indicators = model.QuantityIndicatorsFor(unit);
        if (indicators is not null && indicators.Count > 0)
        {
            // Indicators replace only the quantity list. The per-procedure rows stay as built
            // above.
            quantities = PosedQuantities(indicators, rows);
        }

        return new UnitProductivitySnapshot(
            unitId,
            ProductivityPeriod.Rolling,
            until.AddHours(-8),
            until,
            true,
            metrics,
            quantities,
            rows);
    }

    /// <summary>
    /// With indicators posed, the preview shows them rather than the raw procedures:
    /// each indicator sums its sources' quantities, and an indicator without a contributing
    /// source is left out.
    /// </summary>
    private static List<ProductivityQuantitySnapshot> PosedQuantities(IReadOnlyList<QuantityIndicator> indicators, IReadOnlyList<ProcedureProductivitySnapshot> procedures)
    {
        var quantities = new List<ProductivityQuantitySnapshot>(indicators.Count);
        foreach (var indicator in indicators)
        {
            // Collecting the ids into a set means a procedure listed twice as a source is still
            // counted once for that indicator.
            var sources = indicator.Sources.Select(source => source.ProcedureId).ToHashSet();
            var contributing = procedures.Where(procedure => sources.Contains(procedure.ProcedureId)).ToList();
            if (contributing.Count == 0)
            {
                continue;
            }

            // The unit comes from the first contributing row in name order. Quantities are summed
            // without comparing units: sources with 24 and 18 give 42, or 5.25 per hour over eight
            // hours.
            var unit = contributing[0].OutputUnit;
            var count = contributing.Sum(procedure => procedure.Quantity);
            quantities.Add(new ProductivityQuantitySnapshot(indicator.Id, ProductivityAddressKey.Output(indicator.Id, unit), indicator.Name, unit, count, Math.Round((double)count / 8d, 2)));
        }

        return quantities;
    }
}
