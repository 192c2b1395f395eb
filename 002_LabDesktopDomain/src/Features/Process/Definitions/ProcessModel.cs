using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class ProcessModel
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public ProcessModel()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers use this constructor without an object initializer, which
    /// is valid only because Name is assigned below.
    /// </summary>
    [SetsRequiredMembers]
    public ProcessModel(ProcessModel source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        FolderPath = source.FolderPath;
        Revision = source.Revision;
        Notes = source.Notes;
        StopInterlockEnabled = source.StopInterlockEnabled;
        StopInterlockTagId = source.StopInterlockTagId;
        StopInterlockVariableId = source.StopInterlockVariableId;
        StopInterlockTripWhenTrue = source.StopInterlockTripWhenTrue;
        ProductivityWindowLength = source.ProductivityWindowLength;
        ProductivityWindowUnit = source.ProductivityWindowUnit;
        LabelStartPrinterQueue = source.LabelStartPrinterQueue;
        LabelCompletionPrinterQueue = source.LabelCompletionPrinterQueue;
        ReportStartPrinterQueue = source.ReportStartPrinterQueue;
        ReportCompletionPrinterQueue = source.ReportCompletionPrinterQueue;
    }

    public required string Name { get; set; }
    public string? FolderPath { get; set; }
    public string? Revision { get; set; }
    public string? Notes { get; set; }

    public bool StopInterlockEnabled { get; set; }

    public bool StopInterlockTripWhenTrue { get; set; } = true;

    /// <summary>
    /// The default window is 24 of ProductivityWindowUnit. That unit is left at the enum's default
    /// value, so the window's real span depends on what that default member is.
    /// </summary>
    public int ProductivityWindowLength { get; set; } = 24;
    public ProductivityTimeUnit ProductivityWindowUnit { get; set; }

    /// <summary>
    /// An unknown unit yields TimeSpan.Zero instead of throwing. TimeSpan.FromHours and FromDays
    /// throw when the length overflows a TimeSpan, which ValidateProductivityPeriod refuses before
    /// save. For example, 24 Hour and 1 Day both give a span of 24:00:00.
    /// </summary>
    public TimeSpan ProductivityWindow => ProductivityWindowUnit switch
    {
        ProductivityTimeUnit.Hour => TimeSpan.FromHours(ProductivityWindowLength),
        ProductivityTimeUnit.Day => TimeSpan.FromDays(ProductivityWindowLength),
        _ => TimeSpan.Zero
    };

    public ICollection<QuantityIndicator> QuantityIndicators { get; set; } = new List<QuantityIndicator>();
    public ICollection<ProcessChannel> Channels { get; set; } = new List<ProcessChannel>();
    public ICollection<Unit> Units { get; set; } = new List<Unit>();
    public ICollection<Procedure> Procedures { get; set; } = new List<Procedure>();
    public ICollection<Datalog> Datalogs { get; set; } = new List<Datalog>();
    public ICollection<Recipe> Recipes { get; set; } = new List<Recipe>();
    public ICollection<EvaluationDefinition> Evaluations { get; set; } = new List<EvaluationDefinition>();
    public ICollection<OccurrenceDefinition> Occurrences { get; set; } = new List<OccurrenceDefinition>();
    public ICollection<ProcessAction> Actions { get; set; } = new List<ProcessAction>();
    public ICollection<AliasSet> AliasSets { get; set; } = new List<AliasSet>();
    public ICollection<MetadataField> MetadataFields { get; set; } = new List<MetadataField>();
    public ICollection<ProcessView> Views { get; set; } = new List<ProcessView>();

    public IReadOnlyList<ProcessChannel> OrderedChannels => [.. Channels.OrderBy(c => c.Order)];

    /// <summary>
    /// Ordering ThenBy Id makes the order stable when two actions share an Order value. Actions and
    /// commands are then listed in the same sequence on every call.
    /// </summary>
    public IReadOnlyList<ProcessAction> OrderedActions =>
        [.. Actions.OrderBy(action => action.Order).ThenBy(action => action.Id)];

    /// <summary>The actions a procedure selects, in the model's action order.</summary>
    public IReadOnlyList<ProcessAction> ActionsFor(Procedure procedure)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        // The procedure's selection order is ignored: selected ids are matched against the model's
        // ordered action list. Duplicate selections collapse into one, and ids with no matching
        // action are dropped.
        var selected = procedure.Actions.Select(selection => selection.ActionId).ToHashSet();
        return [.. OrderedActions.Where(action => selected.Contains(action.Id))];
    }

    /// <summary>
    /// Pairs each command with its owning action, flattened in action order and then each action's
    /// command order.
    /// </summary>
    public IReadOnlyList<(ProcessAction Action, ProcessActionCommand Command)> CommandsFor(Procedure procedure) =>
        [.. ActionsFor(procedure).SelectMany(action => action.OrderedCommands.Select(command => (action, command)))];

    /// <summary>The model's views in order; a model without views gets its default one.</summary>
    public IReadOnlyList<ProcessView> OrderedViews()
    {
        // The default view is built fresh on every call and is never added to Views. FindView can
        // still match its Id only if DefaultFor derives that Id deterministically from the model
        // Id.
        if (Views.Count != 0)
            return [.. Views.OrderBy(view => view.Order).ThenBy(view => view.Name, StringComparer.OrdinalIgnoreCase)];

        return [ProcessView.DefaultFor(Id)];
    }

    public ProcessView? FindView(Guid viewId) => OrderedViews().FirstOrDefault(view => view.Id == viewId);

    public ProcessChannel? FindChannel(Guid channelId) => Channels.FirstOrDefault(c => c.Id == channelId);

    /// <summary>The lowest channel number, starting at one, that no channel uses yet.</summary>
    public int NextChannelNumber()
    {
        // Fills gaps before extending the range. For example, with numbers {1, 2, 4} the result is
        // 3, and with no channels it is 1.
        var used = Channels.Select(c => c.Number).ToHashSet();
        var number = 1;
        while (used.Contains(number))
            number++;
        return number;
    }

    /// <summary>
    /// The default Guid.Empty excludes nothing, because channel ids are expected to be non-empty.
    /// Pass the edited channel's own Id so a channel does not collide with itself.
    /// </summary>
    public ProcessChannel? ChannelUsingNumber(int number, Guid excludingChannelId = default) =>
        Channels.FirstOrDefault(c => c.Number == number && c.Id != excludingChannelId);

    public Procedure? FindProcedure(Guid procedureId) => Procedures.FirstOrDefault(p => p.Id == procedureId);

    public Unit? FindUnit(Guid unitId) => Units.FirstOrDefault(u => u.Id == unitId);

    public Recipe? FindRecipe(Guid recipeId) => Recipes.FirstOrDefault(r => r.Id == recipeId);

    public EvaluationDefinition? FindEvaluation(Guid evaluationId) => Evaluations.FirstOrDefault(e => e.Id == evaluationId);

    public OccurrenceDefinition? FindOccurrence(Guid occurrenceId) => Occurrences.FirstOrDefault(o => o.Id == occurrenceId);

    /// <summary>Occurrence definitions that passively observe this procedure, in stable order: the ones the procedure
    /// selects, then every <see cref="OccurrenceArmedMode.Always"/> definition, keeping only enabled ones and each
    /// definition once.</summary>
    public IReadOnlyList<OccurrenceDefinition> ArmedOccurrences(Procedure procedure)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        // Selected occurrences come first, and Always occurrences follow. DistinctBy keeps the
        // first instance, so an occurrence that is both selected and Always keeps its selected
        // position. Selections whose ids do not resolve are dropped by OfType.
        return procedure.Occurrences
            .Select(selection => FindOccurrence(selection.OccurrenceId))
            .OfType<OccurrenceDefinition>()
            .Concat(Occurrences.Where(o => o.ArmedMode == OccurrenceArmedMode.Always))
            .Where(o => o.Enabled)
            .DistinctBy(o => o.Id)
            .ToArray();
    }

    public ProcessAction? FindAction(Guid actionId) => Actions.FirstOrDefault(action => action.Id == actionId);

    public Datalog? FindDatalog(Guid? datalogId) => datalogId is { } id ? Datalogs.FirstOrDefault(d => d.Id == id) : null;
    public AliasSet? FindAliasSet(Guid? aliasSetId) => aliasSetId is { } id ? AliasSets.FirstOrDefault(s => s.Id == id) : null;
    public MetadataField? FindMetadataField(Guid metadataFieldId) => MetadataFields.FirstOrDefault(f => f.Id == metadataFieldId);

    /// <summary>
    /// Starting a procedure must leave the process in one of the shapes Totum can run — or not
    /// start at all. Null when the procedure is runnable; otherwise the first reason it is not,
    /// already in terms the operator sees.
    ///
    /// A procedure may run without a recipe: the checks that concern one pass when there is none.
    /// A procedure may also leave the datalog off — but only a procedure that is asked to log
    /// requires one, and one that runs nothing is refused.
    /// </summary>
    public ProcedureRefusal? ValidateProcedure(Procedure procedure)
    {
        // Productivity is checked first.
        if (ValidateProcedureProductivity(procedure) is { } productivityRefusal)
            return productivityRefusal;

        // Guid.Empty stands in for "no recipe". A RecipeId that does not resolve is treated like
        // no recipe for the mode checks below.
        var recipe = FindRecipe(procedure.RecipeId ?? Guid.Empty);

        // Without a datalog, anything that needs logged data is refused. A procedure with neither
        // a datalog nor a RecipeId has nothing to run. A RecipeId that does not resolve still
        // passes this check.
        if (FindDatalog(procedure.DatalogId) is null)
        {
            if (procedure.EvaluationId is not null)
                return ProcedureRefusal.For(ProcedureRefusalReason.EvaluationWithoutDatalog);

            // Only the first armed occurrence is named in the refusal.
            if (ArmedOccurrences(procedure) is [var occurrence, ..])
                return ProcedureRefusal.For(ProcedureRefusalReason.OccurrenceWithoutDatalog, occurrence.Name);

            if (procedure.RecipeId is null)
                return ProcedureRefusal.For(ProcedureRefusalReason.NothingToRun);
        }

        // Case order matters. For Temporal, a missing duration is reported before any recipe-kind
        // mismatch. Modes that match no case fall through to value validation.
        switch (procedure.Mode)
        {
            case ProcessMode.Instant when recipe is not null && recipe.Kind == RecipeKind.Temporal:
                return ProcedureRefusal.For(ProcedureRefusalReason.InstantModeNeedsInstantRecipe);
            case ProcessMode.Controlled when recipe is not null && recipe.Kind == RecipeKind.Temporal:
                return ProcedureRefusal.For(ProcedureRefusalReason.ControlledModeNeedsInstantRecipe);
            case ProcessMode.Temporal when procedure.DurationMs <= 0:
                return ProcedureRefusal.For(ProcedureRefusalReason.TemporalModeNeedsDuration);
            case ProcessMode.Temporal when recipe is not null && recipe.Kind == RecipeKind.Instant:
                return ProcedureRefusal.For(ProcedureRefusalReason.TemporalModeNeedsTemporalRecipe);
            case ProcessMode.Temporal when recipe is not null && recipe.Kind == RecipeKind.Temporal:
            {
                // The sum of what the recipe's segments ask for is how long it takes; it must fit the window.
                var profileMs = recipe.OrderedSegments.Sum(s => Math.Max(0, s.DurationMs));
                // A profile exactly equal to the window is allowed.
                if (profileMs > procedure.DurationMs)
                    return ProcedureRefusal.For(ProcedureRefusalReason.RecipeProfileLongerThanWindow,
                        profileMs, procedure.DurationMs);
                break;
            }
        }

        return recipe is null ? null : ValidateRecipeValues(recipe);
    }

    /// <summary>
    /// A recipe's values meet the channel they address: text Totum can read back as the channel's
    /// type. Null when every value fits.
    /// </summary>
    public ProcedureRefusal? ValidateRecipeValues(Recipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        // For a temporal recipe only the finalization setpoints are checked here; its segment
        // targets are checked below. For other kinds the ordered setpoints come first, then the
        // finalization setpoints, so the first failing value in that order is the one reported.
        var values = recipe.Kind == RecipeKind.Temporal
            ? recipe.FinalizationSetpoints
            : recipe.OrderedSetpoints.Concat(recipe.FinalizationSetpoints).ToArray();

        foreach (var setpoint in values)
            if (ValidateRecipeValue(setpoint.ChannelId, setpoint.Value) is { } refusal)
                return refusal;

        if (recipe.Kind != RecipeKind.Temporal)
            return null;

        // Soak segments are skipped, so their targets are never checked.
        foreach (var segment in recipe.OrderedSegments.Where(s => s.Kind != SegmentKind.Soak))
            foreach (var target in segment.Targets)
                if (ValidateRecipeValue(target.ChannelId, target.Value) is { } refusal)
                    return refusal;

        return null;
    }

    public ProcedureRefusal? ValidateRecipeValue(Guid channelId, string value)
    {
        var channel = Channels.FirstOrDefault(channel => channel.Id == channelId);
        // Values for channels not in the model are accepted without a check.
        if (channel is null) return null;

        // A null value is treated like empty and reported as missing, not as a type mismatch.
        var text = value ?? string.Empty;

        if (text.Length == 0)
            return ProcedureRefusal.For(ProcedureRefusalReason.RecipeValueMissing, channel.DisplayLabel);

        // Only whether the text parses is checked; the parsed value is discarded.
        if (!RecipeValues.TryParse(text, channel.DataType, out _))
            return ProcedureRefusal.For(ProcedureRefusalReason.RecipeValueDoesNotFitChannel,
                text, channel.DisplayLabel, channel.DataType);

        return null;
    }


    /// <summary>The alias a screen should show: the unit's alias when the channel allows aliasing and the unit names
    /// it, or the model's own alias when there is one. Null when there is no alias at all.</summary>
    public string? EffectiveAlias(ProcessChannel channel, Unit unit)
    {
        // The unit's alias counts only when the channel allows unit aliasing. A blank unit alias
        // falls back to the channel's alias, and a blank channel alias yields null, which
        // DisplayName then replaces with the channel name.
        if (channel.AllowUnitAlias)
        {
            var unitAlias = ResolveBinding(channel, unit)?.Alias;
            if (!string.IsNullOrWhiteSpace(unitAlias))
                return unitAlias;
        }

        return string.IsNullOrWhiteSpace(channel.Alias) ? null : channel.Alias;
    }

    public string DisplayName(ProcessChannel channel, Unit unit) =>
        EffectiveAlias(channel, unit) ?? channel.Name;

    public ChannelBinding? ResolveBinding(ProcessChannel channel, Unit unit) =>
        unit.Bindings.FirstOrDefault(binding => binding.ChannelId == channel.Id);

    public Task SaveAsync(IProcessModelRepository repository, CancellationToken cancellationToken = default)
    {
        // Both checks throw ProcessConfigurationException before the repository is called, so an
        // invalid model is never passed to SaveAsync. Binding problems are reported ahead of
        // productivity problems.
        EnsureBindingsValid();
        EnsureProductivityConfigurationValid();
        return repository.SaveAsync(this, cancellationToken);
    }

    private void EnsureProductivityConfigurationValid()
    {
        if (ValidateProductivityConfiguration() is { } refusal)
            throw new ProcessConfigurationException(refusal);
    }

    /// <summary>
    /// Three refusals, checked in order: the model's own stop interlock source, then each unit's own
    /// source, then every channel binding.
    /// </summary>
    private void EnsureBindingsValid()
    {
        // The model's default source must be well formed even when every unit governs its own
        // interlock.
        if (!DefaultStopInterlockSource.IsWellFormed)
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.ModelDefaultInterlockSourceInvalid, Name));

        // Each unit's own source is checked even for units that follow the model.
        if (Units.FirstOrDefault(unit => !unit.OwnStopInterlockSource.IsWellFormed) is { } misBoundUnit)
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.UnitInterlockSourceInvalid, misBoundUnit.Name));

        if (Units.SelectMany(unit => unit.Bindings).FirstOrDefault(binding => !binding.HasValidBinding) is { } miswired)
        {
            // Falls back to the channel id when the binding names a channel that is not in the
            // model.
            var channel = FindChannel(miswired.ChannelId)?.Name ?? miswired.ChannelId.ToString();
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.ChannelBindingPointsAtTwoSources, channel));
        }
    }

    public static Task<ProcessModel?> LoadAsync(Guid id, IProcessModelRepository repository, CancellationToken cancellationToken = default) =>
        repository.GetAsync(id, cancellationToken);


    public static Task<IReadOnlyList<ProcessModel>> LoadAllAsync(IProcessModelRepository repository, CancellationToken cancellationToken = default) =>
        repository.GetAllAsync(cancellationToken);

    public static Task DeleteAsync(Guid id, IProcessModelRepository repository, CancellationToken cancellationToken = default) =>
        repository.DeleteAsync(id, cancellationToken);

    /// <summary>Print queues for label and report actions, one for each kind and for each trigger: process start
    /// or completion.</summary>
    public string? LabelStartPrinterQueue { get; set; }
    public string? LabelCompletionPrinterQueue { get; set; }
    public string? ReportStartPrinterQueue { get; set; }
    public string? ReportCompletionPrinterQueue { get; set; }

    /// <summary>
    /// Any trigger other than Start maps to the completion queue. Kinds other than Label and
    /// Report have no queue and return null.
    /// </summary>
    public string? PrinterQueueFor(ProcessActionKind kind, ProcessActionTrigger trigger) => (kind, trigger) switch
    {
        (ProcessActionKind.Label, ProcessActionTrigger.Start) => LabelStartPrinterQueue,
        (ProcessActionKind.Label, _) => LabelCompletionPrinterQueue,
        (ProcessActionKind.Report, ProcessActionTrigger.Start) => ReportStartPrinterQueue,
        (ProcessActionKind.Report, _) => ReportCompletionPrinterQueue,
        _ => null
    };

    public void SetPrinterQueue(ProcessActionKind kind, ProcessActionTrigger trigger, string? queue)
    {
        switch ((kind, trigger))
        {
            case (ProcessActionKind.Label, ProcessActionTrigger.Start): LabelStartPrinterQueue = queue; break;
            case (ProcessActionKind.Label, _): LabelCompletionPrinterQueue = queue; break;
            case (ProcessActionKind.Report, ProcessActionTrigger.Start): ReportStartPrinterQueue = queue; break;
            case (ProcessActionKind.Report, _): ReportCompletionPrinterQueue = queue; break;
            // Unlike the getter, the setter throws for kinds that have no printer slot instead of
            // ignoring them.
            default: throw new ArgumentOutOfRangeException(nameof(kind), kind, "Only label and report commands have a printer slot.");
        }
    }

    /// <summary>The queue a unit's label and report steps print to: the model's when the unit follows the model,
    /// otherwise the unit's own.</summary>
    public string? PrinterQueueFor(Unit unit, ProcessActionKind kind, ProcessActionTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // A unit that follows the model reads the model's current queues, so changing the model's
        // queue changes it for all such units.
        return unit.PrintersFollowModel ? PrinterQueueFor(kind, trigger) : unit.PrinterQueueFor(kind, trigger);
    }

    /// <summary>
    /// How far back a unit's productivity is measured: the model's window length when the unit follows the model,
    /// otherwise its own.
    /// </summary>
    public int ProductivityWindowLengthFor(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        return unit.ProductivityFollowsModel ? ProductivityWindowLength : unit.ProductivityWindowLength;
    }

    /// <summary>The unit a unit's productivity window is measured in when it follows the model — the model's own unit — and
    /// the unit's own otherwise.</summary>
    public ProductivityTimeUnit ProductivityWindowUnitFor(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        return unit.ProductivityFollowsModel ? ProductivityWindowUnit : unit.ProductivityWindowUnit;
    }

    /// <summary>
    /// The length of a unit's window as the span it describes, exact whatever its unit: 24 hours is the
    /// same span as one day.
    /// </summary>
    public TimeSpan ProductivityWindowFor(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        return unit.ProductivityFollowsModel ? ProductivityWindow : unit.ProductivityWindow;
    }

    /// <summary>The business indicators that count a unit's procedures — the model's own when the unit follows it,
    /// otherwise the unit's own, in its listed order.</summary>
    public IReadOnlyList<QuantityIndicator> QuantityIndicatorsFor(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // The model's list is used when the unit follows the model, even if the unit has its own
        // indicators set.
        var indicators = unit.ProductivityFollowsModel ? QuantityIndicators : unit.QuantityIndicators;
        var list = new List<QuantityIndicator>();
        // OrderBy is stable, so indicators with equal Order values keep their listed order.
        list.AddRange(indicators.OrderBy(indicator => indicator.Order));
        return list.AsReadOnly();
    }

    /// <summary>Whether a procedure counts toward any business indicator currently in force anywhere in the model.</summary>
    public bool IsProcedureCountedByAQuantityInForce(Guid procedureId) =>
        QuantityIndicatorsInForce().SelectMany(indicator => indicator.Sources)
            .Any(source => source.ProcedureId == procedureId);

    /// <summary>The first indicator currently in force that already counts a step whose recipe declares a different
    /// output unit than <paramref name="outputUnit"/>; null when there is none. Adding another step to such an
    /// indicator would silently change what is being counted, so it is checked before the step is added.</summary>
    public QuantityIndicator? QuantityRefusingOutputUnit(Guid procedureId, string? outputUnit)
    {
        // A blank output unit never conflicts. The comparison trims and ignores case, so " Kg"
        // matches "kg".
        var output = outputUnit?.Trim() ?? string.Empty;
        if (output.Length == 0)
            return null;

        var proceduresById = Procedures.ToDictionary(procedure => procedure.Id);
        foreach (var indicator in QuantityIndicatorsInForce())
        {
            // Only indicators that already count this procedure are examined; the procedure's own
            // source is skipped.
            if (indicator.Sources.All(source => source.ProcedureId != procedureId))
                continue;
            foreach (var source in indicator.Sources)
            {
                if (source.ProcedureId == procedureId) continue;
                // Sources pointing outside the model are ignored here; ValidateQuantityIndicators
                // refuses them at save.
                if (!proceduresById.TryGetValue(source.ProcedureId, out var procedure)) continue;
                var existing = procedure.ProductiveOutputUnit?.Trim();
                if (existing is { Length: > 0 } && !string.Equals(existing, output, StringComparison.OrdinalIgnoreCase))
                    return indicator;
            }
        }
        return null;
    }

    /// <summary>
    /// Indicators of units that follow the model are not in force, because those units use the
    /// model's list.
    /// </summary>
    private IEnumerable<QuantityIndicator> QuantityIndicatorsInForce() =>
        QuantityIndicators.Concat(Units.Where(unit => !unit.ProductivityFollowsModel)
            .SelectMany(unit => unit.QuantityIndicators));

    /// <summary>A saved model is refused wholesale when its productivity
    /// scope cannot be computed without a guess: a procedure whose own
    /// productivity settings are refused, a duplicate procedure identity,
    /// a period of the model or of any unit that cannot be measured, or
    /// an indicator that is unnamed, repeated, has no sources, repeats a
    /// procedure, names a procedure outside the model or one that is not
    /// productive, or sums different output units.</summary>
    public ProcedureRefusal? ValidateProductivityConfiguration()
    {
        // The per-procedure checks and the duplicate-id check must come before ToDictionary, which
        // throws on a duplicate Id.
        foreach (var procedure in Procedures)
            if (ValidateProcedureProductivity(procedure) is { } refusal)
                return refusal;

        if (Procedures.GroupBy(procedure => procedure.Id).FirstOrDefault(group => group.Count() > 1) is not null)
            return ProcedureRefusal.For(ProcedureRefusalReason.ModelDuplicateProcedureIdentities, Name);

        var proceduresById = Procedures.ToDictionary(procedure => procedure.Id);

        if (ValidateProductivityPeriod(Name, ownedByUnit: false,
            ProductivityWindowUnit, ProductivityWindowLength) is { } modelPeriodRefusal)
            return modelPeriodRefusal;

        if (ValidateQuantityIndicators(Name, ownedByUnit: false, QuantityIndicators, proceduresById) is { } modelQuantityRefusal)
            return modelQuantityRefusal;

        // Every unit's own period and indicators are checked the same way, whether or not it follows the model.
        foreach (var unit in Units)
        {
            if (ValidateProductivityPeriod(unit.Name, ownedByUnit: true,
                unit.ProductivityWindowUnit, unit.ProductivityWindowLength) is { } rejected)
                return rejected;

            if (ValidateQuantityIndicators(unit.Name, ownedByUnit: true, unit.QuantityIndicators, proceduresById) is { } unitRejected)
                return unitRejected;
        }

        return null;
    }

    /// <summary>A window with an unknown unit, a length that is not positive, or a length longer than a
    /// <see cref="TimeSpan"/> can hold is refused, with the reason saying whether the model or a unit set it.</summary>
    private static ProcedureRefusal? ValidateProductivityPeriod(string owner, bool ownedByUnit,
        ProductivityTimeUnit windowUnit, int windowLength)
    {
        var reason = ownedByUnit
            ? ProcedureRefusalReason.UnitProductivityPeriodUnitUnsupported
            : ProcedureRefusalReason.ModelProductivityPeriodUnitUnsupported;
        // An undefined enum value, for example one cast from a stored integer, is refused before
        // the span is computed.
        if (!Enum.IsDefined(windowUnit))
            return ProcedureRefusal.For(reason, owner);

        reason = ownedByUnit
            ? ProcedureRefusalReason.UnitProductivityPeriodNotPositive
            : ProcedureRefusalReason.ModelProductivityPeriodNotPositive;
        if (windowLength <= 0)
            return ProcedureRefusal.For(reason, owner);

        // Turning a length into a span throws when the span would not fit in a TimeSpan.
        var maxLength = windowUnit == ProductivityTimeUnit.Day
            ? TimeSpan.MaxValue.TotalDays
            : TimeSpan.MaxValue.TotalHours;
        if (windowLength > maxLength)
            return ProcedureRefusal.For(ownedByUnit
                ? ProcedureRefusalReason.UnitProductivityPeriodTooLong
                : ProcedureRefusalReason.ModelProductivityPeriodTooLong, owner);

        return null;
    }

    private static ProcedureRefusal? ValidateQuantityIndicators(string owner, bool ownedByUnit,
        ICollection<QuantityIndicator> indicators, IReadOnlyDictionary<Guid, Procedure> proceduresById)
    {
        if (indicators.FirstOrDefault(indicator => string.IsNullOrWhiteSpace(indicator.Name)) is not null)
            return ProcedureRefusal.For(ownedByUnit
                ? ProcedureRefusalReason.UnitQuantityWithoutName
                : ProcedureRefusalReason.ModelQuantityWithoutName, owner);

        // Names are compared after trimming and ignoring case, so "Parts" and " parts " count as
        // the same name. This runs after the blank check, so Name is never null here.
        if (indicators.GroupBy(indicator => indicator.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1) is { } repeated)
            return ProcedureRefusal.For(ownedByUnit
                ? ProcedureRefusalReason.UnitQuantityNameRepeated
                : ProcedureRefusalReason.ModelQuantityNameRepeated, owner, repeated.Key);

        foreach (var indicator in indicators)
        {
            var noSources = ownedByUnit
                ? ProcedureRefusalReason.UnitQuantityWithoutSource
                : ProcedureRefusalReason.ModelQuantityWithoutSource;
            if (indicator.Sources.Count == 0)
                return ProcedureRefusal.For(noSources, indicator.Name, owner);

            // The same procedure listed twice in one indicator would be counted twice.
            if (indicator.Sources.GroupBy(source => source.ProcedureId)
                    .FirstOrDefault(group => group.Count() > 1) is not null)
                return ProcedureRefusal.For(ProcedureRefusalReason.QuantityRepeatsProcedure, indicator.Name);

            string? outputUnit = null;
            foreach (var source in indicator.Sources)
            {
                // Guid.Empty marks a source that names no procedure, and it is refused like an
                // unknown id.
                if (source.ProcedureId == Guid.Empty || !proceduresById.TryGetValue(source.ProcedureId, out var procedure))
                    return ProcedureRefusal.For(ProcedureRefusalReason.QuantityProcedureOutsideModel, indicator.Name);

                if (!procedure.ProductivityEnabled)
                    return ProcedureRefusal.For(ProcedureRefusalReason.QuantityProcedureNotProductive,
                        indicator.Name, procedure.Name);

                // The first source sets the output unit, and every later one must match it
                // ignoring case. A blank unit on an enabled procedure was already refused by
                // ValidateProcedureProductivity, but here blank would simply be compared like any
                // other text.
                var unit = procedure.ProductiveOutputUnit.Trim();
                if (outputUnit is null)
                    outputUnit = unit;
                else if (!string.Equals(outputUnit, unit, StringComparison.OrdinalIgnoreCase))
                    return ProcedureRefusal.For(ProcedureRefusalReason.QuantitySumsIncompatibleUnits,
                        indicator.Name, outputUnit, unit);
            }
        }

        return null;
    }

    /// <summary>Checks a procedure's productivity settings. The output
    /// mode must be supported. When productivity is on, a per-cycle mode
    /// needs a temporal procedure, the output quantity must be finite
    /// and positive and exactly one per event or cycle, the output unit
    /// must be named, the reference time unit supported and any
    /// reference rate finite and positive. A disabled procedure is not
    /// checked beyond its output mode.</summary>
    public static ProcedureRefusal? ValidateProcedureProductivity(Procedure procedure)
    {
        ArgumentNullException.ThrowIfNull(procedure);

        // The output mode is checked even when productivity is off, so a stored bad value cannot
        // be saved while disabled.
        if (!Enum.IsDefined(procedure.ProductiveOutputMode))
            return ProcedureRefusal.For(ProcedureRefusalReason.ProductiveOutputModeUnsupported,
                procedure.Name);

        if (!procedure.ProductivityEnabled)
            return null;

        if (procedure.ProductiveOutputMode == ProductiveOutputMode.PerCompletedCycle &&
            procedure.Mode != ProcessMode.Temporal)
            return ProcedureRefusal.For(ProcedureRefusalReason.ProductiveOutputCycleNeedsTemporalMode,
                procedure.Name);
        // Rejects NaN and both infinities, as well as zero and negative values.
        if (!double.IsFinite(procedure.ProductiveOutputQuantity) ||
            procedure.ProductiveOutputQuantity <= 0)
            return ProcedureRefusal.For(ProcedureRefusalReason.ProductiveOutputQuantityNotPositive,
                procedure.Name);
        if (procedure.ProductiveOutputMode is ProductiveOutputMode.PerCompletedRun
                or ProductiveOutputMode.PerCompletedCycle &&
            procedure.ProductiveOutputQuantity != 1)
            // Only one whole output may be attributed to each event,
            // counted completion or completed cycle.
            return ProcedureRefusal.For(
                ProcedureRefusalReason.ProductiveOutputCountMustBeOnePerCompletion,
                procedure.Name);
        if (string.IsNullOrWhiteSpace(procedure.ProductiveOutputUnit))
            return ProcedureRefusal.For(ProcedureRefusalReason.ProductiveOutputUnitMissing,
                procedure.Name);
        if (!Enum.IsDefined(procedure.ReferenceRateTimeUnit))
            return ProcedureRefusal.For(
                ProcedureRefusalReason.ReferenceRateTimeUnitUnsupported, procedure.Name);
        // A null reference rate is allowed and means there is none; a rate that is present must be
        // finite and positive.
        if (procedure.ReferenceOutputRate is { } referenceRate &&
            (!double.IsFinite(referenceRate) || referenceRate <= 0))
            return ProcedureRefusal.For(ProcedureRefusalReason.ReferenceOutputRateNotPositive,
                procedure.Name);

        return null;
    }

    public Guid? StopInterlockTagId { get; set; }
    public Guid? StopInterlockVariableId { get; set; }

    /// <summary>The model's stop interlock as a whole, for the units that follow it and the changes made while none does.</summary>
    public StopInterlockSource DefaultStopInterlockSource =>
        new(StopInterlockTagId, StopInterlockVariableId, StopInterlockTripWhenTrue, true);

    /// <summary>The stop source a unit's own bindings are resolved against: the model's, unless the
    /// unit governs its own.</summary>
    public StopInterlockSource StopInterlockSourceFor(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        return unit.StopInterlockFollowsModel ? DefaultStopInterlockSource : unit.OwnStopInterlockSource;
    }

    /// <summary>Tag-source convenience: bind the stop feed to a given Totum tag, clearing any variable binding.</summary>
    public void BindStopInterlockToTag(Guid? tagId)
    {
        // Guid.Empty is normalized to null, so an empty id clears the binding instead of binding
        // to an empty tag. The two binds are mutually exclusive, which keeps a single source.
        StopInterlockTagId = tagId is { } id && id != Guid.Empty ? id : null;
        StopInterlockVariableId = null;
    }

    /// <summary>
    /// Variable-source convenience: bind the stop feed to a given variable, clearing any tag binding.
    /// </summary>
    public void BindStopInterlockToVariable(Guid? variableId)
    {
        StopInterlockVariableId = variableId is { } id && id != Guid.Empty ? id : null;
        StopInterlockTagId = null;
    }

    public void ClearStopInterlockSource()
    {
        StopInterlockTagId = null;
        StopInterlockVariableId = null;
    }
}
