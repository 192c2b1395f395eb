/*
 * Loads and saves a process model together with all of its child collections through one EF Core
 * context. Reads build a single split query over every child collection and return it untracked. A
 * save first loads the stored graph tracked, then normalizes the incoming graph: it assigns ids
 * and foreign keys, validates it, and nulls navigations while recording how to restore them. It
 * then checks productivity settings and either inserts the whole graph or reconciles each child
 * collection by id. Every save ends by clearing the change tracker and restoring the navigations,
 * whether it succeeded or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Lab.Desktop.Database.Repositories;

/// <summary>
/// EF Core implementation of the procedure-model aggregate.
/// Reads use <c>AsSplitQuery</c> so that the many collection includes do not
/// multiply each other. Saves reconcile each owned child collection by id:
/// incoming-only entities are added, existing children absent from the incoming
/// model are removed explicitly, and existing children are patched in place from
/// their incoming counterpart so matching ids are preserved.
/// </summary>
internal sealed class ProcessModelRepository : IProcessModelRepository
{
    /// <summary>
    /// The only state the repository holds. SaveAsync clears this context's change tracker on exit,
    /// so any entity tracked by the same context before the call is no longer tracked afterwards.
    /// </summary>
    private readonly ConfigDbContext _context;

    /// <summary>
    /// The context is supplied by the caller, who controls its lifetime. The repository never
    /// disposes it.
    /// </summary>
    public ProcessModelRepository(ConfigDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Builds the one query that loads a model with every collection SaveAsync reconciles. The
    /// reads pass tracking false, so the graphs they return are detached. SaveAsync passes true
    /// because SyncSet edits the loaded collections, and EF must observe those edits to produce
    /// updates and deletes.
    /// </summary>
    private IQueryable<ProcessModel> Aggregate(bool tracking)
    {
        // Each repeated Include of Units adds another path under the same navigation, and EF
        // merges them into one load. Procedure selections for occurrences and actions load only
        // the selection rows. Metadata field selections also load the referenced field and its
        // sequence parts.
        IQueryable<ProcessModel> query = _context.ProcessModels
            .Include(m => m.Channels)
            .Include(m => m.Units)
                .ThenInclude(u => u.Bindings)
            .Include(m => m.Units)
                .ThenInclude(u => u.QuantityIndicators)
                    .ThenInclude(indicator => indicator.Sources)
            .Include(m => m.QuantityIndicators)
                .ThenInclude(indicator => indicator.Sources)
            .Include(m => m.Units)
                .ThenInclude(u => u.Automation)!
                    .ThenInclude(automation => automation.CommandSources)
            .Include(m => m.Units)
                .ThenInclude(u => u.Automation)!
                    .ThenInclude(automation => automation.ProcedureSelections)
            .Include(m => m.Units)
                .ThenInclude(u => u.Automation)!
                    .ThenInclude(automation => automation.MetadataMappings)
            .Include(m => m.Units)
                .ThenInclude(u => u.Automation)!
                    .ThenInclude(automation => automation.Returns)
            .Include(m => m.Procedures)
                .ThenInclude(p => p.MetadataFields)
                    .ThenInclude(selection => selection.MetadataField)
                        .ThenInclude(field => field!.SequenceParts)
            .Include(m => m.Procedures)
                .ThenInclude(a => a.Occurrences)
            .Include(m => m.Procedures)
                .ThenInclude(a => a.Actions)
            .Include(m => m.Actions)
                .ThenInclude(a => a.Commands)
                    .ThenInclude(command => command.Mappings)
            .Include(m => m.Actions)
                .ThenInclude(a => a.Commands)
                    .ThenInclude(command => command.DatabaseColumns)
            .Include(m => m.MetadataFields)
                .ThenInclude(field => field.SequenceParts)
            .Include(m => m.Views)
                .ThenInclude(view => view.Cards)
            .Include(m => m.Datalogs)
                .ThenInclude(d => d.Channels)
            .Include(m => m.Occurrences)
            .Include(m => m.AliasSets)
                .ThenInclude(s => s.Entries)
            .Include(m => m.Recipes)
                .ThenInclude(r => r.Setpoints)
            .Include(m => m.Recipes)
                .ThenInclude(r => r.Segments)
                    .ThenInclude(s => s.Targets)
            .Include(m => m.Evaluations)
                .ThenInclude(e => e.Criteria)
            .AsSplitQuery();

        // Untracked results carry no snapshots. Edits a caller makes to them are persisted only
        // when the graph is passed back to SaveAsync.
        return tracking ? query : query.AsNoTracking();
    }

    /// <summary>
    /// Returns every stored model fully loaded. The list is empty when no rows exist.
    /// </summary>
    public async Task<IReadOnlyList<ProcessModel>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The split query runs as several round trips, one per collection path, instead of one
        // wide join.
        return await Aggregate(tracking: false).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no model has the given id.
    /// </summary>
    public async Task<ProcessModel?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await Aggregate(tracking: false)
            .FirstOrDefaultAsync(m => m.Id == id, cancellationToken);
    }

    /// <summary>
    /// Inserts or updates, depending on whether a model with the same id is stored. model.Id is
    /// used as given; Normalize assigns ids only to children. Normalize and the productivity check
    /// both run before any write, so a refused configuration writes nothing.
    /// </summary>
    public async Task SaveAsync(ProcessModel model, CancellationToken cancellationToken = default)
    {
        // The stored graph is loaded tracked first, so the PersistAsync update path can compare
        // and patch its collections.
        ProcessModel? existing = await Aggregate(tracking: true)
            .FirstOrDefaultAsync(m => m.Id == model.Id, cancellationToken);

        // Created before the try so the finally block can restore whatever Normalize had already
        // suspended, even if Normalize throws partway through.
        SuspendedNavigations? navigations = new();

        try
        {
            // Assign ids and foreign keys and suspend navigations; the navigations are
            // restored once the save completes.
            Normalize(model, navigations);

            // Runs after Normalize and before any write. A non-null refusal aborts the save with
            // ProcessConfigurationException; the finally block still clears the tracker,
            // discarding the loaded existing graph.
            ProcedureRefusal? productivityFailure = model.ValidateProductivityConfiguration();
            if (productivityFailure is not null)
            {
                throw new ProcessConfigurationException(productivityFailure);
            }

            await PersistAsync(model, existing, cancellationToken);
        }
        finally
        {
            // Detaches everything: the loaded existing graph, the inserted model, and anything
            // else the context tracked. Because this runs before Restore, putting the navigations
            // back happens on detached objects, and the tracker records none of it.
            _context.ChangeTracker.Clear();
            // Gives the caller back its graph with navigations in place. Ids and foreign keys
            // assigned by Normalize are kept.
            navigations.Restore();
        }
    }

    /// <summary>
    /// Holds two paths. With no stored model, the whole incoming graph is added and saved.
    /// Otherwise the stored graph is patched from the incoming one, collection by collection, and
    /// then saved once.
    /// </summary>
    private async Task PersistAsync(ProcessModel model, ProcessModel? existing, CancellationToken cancellationToken)
    {
        if (existing is null)
        {
            // Adding the root marks the model and every child reachable through its collections as
            // Added. Reference navigations were nulled by Normalize, so relationships are written
            // through the foreign key scalars.
            await _context.ProcessModels.AddAsync(model, cancellationToken);
            await SaveChangesAsync(cancellationToken);
            return;
        }

        // Copies the root's scalar values by property name, including the stop interlock fields
        // that Normalize set. Collections are not copied this way, which is why each one is
        // reconciled below.
        _context.Entry(existing).CurrentValues.SetValues(model);

        // Channels take all scalar values through SetValues. ModelId is then set to the stored
        // model's id, which equals model.Id because existing was found by that id.
        SyncSet(existing.Channels, model.Channels, _context.Set<ProcessChannel>(), (current, update) =>
        {
            _context.Entry(current).CurrentValues.SetValues(update);
            current.ModelId = existing.Id;
        });

        // Units are patched field by field, so properties not listed here, such as Id and ModelId,
        // keep their loaded values. The interlock copy can throw here. The tracker is then cleared
        // in SaveAsync before anything is saved.
        SyncSet(existing.Units, model.Units, _context.Set<Unit>(), (current, update) =>
        {
            current.Name = update.Name;
            current.Code = update.Code;
            current.Notes = update.Notes;
            current.Order = update.Order;
            current.ProductivityFollowsModel = update.ProductivityFollowsModel;
            current.ProductivityHasOwnConfiguration = update.ProductivityHasOwnConfiguration;
            current.ProductivityWindowLength = update.ProductivityWindowLength;
            current.ProductivityWindowUnit = update.ProductivityWindowUnit;
            current.StopInterlockFollowsModel = update.StopInterlockFollowsModel;
            current.StopInterlockTripWhenTrue = update.StopInterlockTripWhenTrue;
            current.PrintersFollowModel = update.PrintersFollowModel;
            current.LabelStartPrinterQueue = update.LabelStartPrinterQueue;
            current.LabelCompletionPrinterQueue = update.LabelCompletionPrinterQueue;
            current.ReportStartPrinterQueue = update.ReportStartPrinterQueue;
            current.ReportCompletionPrinterQueue = update.ReportCompletionPrinterQueue;
            CopyStopInterlockSource(current, update);
            SyncBindings(current.Bindings, update.Bindings);
            SyncQuantityIndicators(current.QuantityIndicators, update.QuantityIndicators);
            SyncAutomation(current, update);
        });

        // Model-level indicators are reconciled separately from the unit-level ones handled inside
        // each unit. Normalize gave model-level indicators a ModelId and no UnitId.
        SyncQuantityIndicators(existing.QuantityIndicators, model.QuantityIndicators);

        // A procedure keeps references such as RecipeId and DatalogId as scalar ids only. Its
        // selection rows are matched by the selection's own id, not by the referenced id. A
        // selection arriving under a new id for the same field is therefore a delete plus an
        // insert.
        SyncSet(existing.Procedures, model.Procedures, _context.Set<Procedure>(), (current, update) =>
        {
            current.Name = update.Name;
            current.Code = update.Code;
            current.Notes = update.Notes;
            current.RecipeId = update.RecipeId;
            current.EvaluationId = update.EvaluationId;
            current.AbortOnNokSeverity = update.AbortOnNokSeverity;
            current.DatalogId = update.DatalogId;
            current.AliasSetId = update.AliasSetId;
            current.Mode = update.Mode;
            current.DurationMs = update.DurationMs;
            current.CycleCount = update.CycleCount;
            current.ProductiveOutputMode = update.ProductiveOutputMode;
            current.ProductiveOutputQuantity = update.ProductiveOutputQuantity;
            current.ProductiveOutputUnit = update.ProductiveOutputUnit;
            current.ReferenceOutputRate = update.ReferenceOutputRate;
            current.ReferenceRateTimeUnit = update.ReferenceRateTimeUnit;
            SyncSet(current.MetadataFields, update.MetadataFields, _context.Set<ProcedureMetadataField>(), (cf, uf) =>
            {
                cf.MetadataFieldId = uf.MetadataFieldId;
            });
            SyncSet(current.Occurrences, update.Occurrences, _context.Set<ProcedureOccurrence>(), (co, uo) =>
            {
                co.OccurrenceId = uo.OccurrenceId;
            });
            SyncSet(current.Actions, update.Actions, _context.Set<ProcedureAction>(), (ca, ua) =>
            {
                ca.ActionId = ua.ActionId;
            });
        });

        // Actions nest two levels: commands, then each command's label mappings and database
        // columns. Each level is reconciled with the same add/remove/patch rule.
        SyncSet(existing.Actions, model.Actions, _context.Set<ProcessAction>(), (currentAction, updateAction) =>
        {
            currentAction.Name = updateAction.Name;
            currentAction.Order = updateAction.Order;

            SyncSet(currentAction.Commands, updateAction.Commands, _context.Set<ProcessActionCommand>(), (currentCommand, updateCommand) =>
            {
                currentCommand.Order = updateCommand.Order;
                currentCommand.Kind = updateCommand.Kind;
                currentCommand.Trigger = updateCommand.Trigger;
                currentCommand.LabelTemplateId = updateCommand.LabelTemplateId;
                currentCommand.ReportTemplateId = updateCommand.ReportTemplateId;
                currentCommand.LogicActionId = updateCommand.LogicActionId;
                currentCommand.DatabaseDeviceId = updateCommand.DatabaseDeviceId;
                currentCommand.DatabaseTable = updateCommand.DatabaseTable;
                currentCommand.AutoPrint = updateCommand.AutoPrint;
                currentCommand.FreezeInRun = updateCommand.FreezeInRun;
                currentCommand.VerdictFilter = updateCommand.VerdictFilter;

                SyncSet(currentCommand.Mappings, updateCommand.Mappings, _context.Set<LabelFieldMapping>(), (currentMapping, updateMapping) =>
                {
                    currentMapping.Marker = updateMapping.Marker;
                    currentMapping.SourceKind = updateMapping.SourceKind;
                    currentMapping.SourceId = updateMapping.SourceId;
                    currentMapping.SourceCycleIndex = updateMapping.SourceCycleIndex;
                    currentMapping.ValueFormat = updateMapping.ValueFormat;
                    currentMapping.DecimalPlaces = updateMapping.DecimalPlaces;
                });

                SyncSet(currentCommand.DatabaseColumns, updateCommand.DatabaseColumns, _context.Set<DatabaseColumnMapping>(), (currentColumn, updateColumn) =>
                {
                    currentColumn.Column = updateColumn.Column;
                    currentColumn.Order = updateColumn.Order;
                    currentColumn.TypeName = updateColumn.TypeName;
                    currentColumn.Required = updateColumn.Required;
                    currentColumn.SourceKind = updateColumn.SourceKind;
                    currentColumn.SourceId = updateColumn.SourceId;
                    currentColumn.FixedText = updateColumn.FixedText;
                });
            });
        });

        // A datalog's channel rows are matched by row id. ChannelId and Order are the only values
        // patched on a kept row.
        SyncSet(existing.Datalogs, model.Datalogs, _context.Set<Datalog>(), (current, update) =>
        {
            current.Name = update.Name;
            current.IntervalMs = update.IntervalMs;
            SyncSet(current.Channels, update.Channels, _context.Set<DatalogChannel>(), (cc, uc) =>
            {
                cc.ChannelId = uc.ChannelId;
                cc.Order = uc.Order;
            });
        });

        // Alias entries are patched in place, so an existing entry's id survives a change of alias
        // text.
        SyncSet(existing.AliasSets, model.AliasSets, _context.Set<AliasSet>(), (current, update) =>
        {
            current.Name = update.Name;
            SyncSet(current.Entries, update.Entries, _context.Set<AliasSetEntry>(), (ce, ue) =>
            {
                ce.ChannelId = ue.ChannelId;
                ce.Alias = ue.Alias;
            });
        });

        // Metadata fields and their sequence parts are reconciled here at model level. Procedures
        // reference them only through selection rows.
        SyncSet(existing.MetadataFields, model.MetadataFields, _context.Set<MetadataField>(), (current, update) =>
        {
            current.Name = update.Name;
            current.Kind = update.Kind;
            current.Required = update.Required;
            current.Order = update.Order;
            current.CounterScope = update.CounterScope;
            current.InitialCounterValue = update.InitialCounterValue;
            current.CounterDigits = update.CounterDigits;
            current.PadCounterWithZeros = update.PadCounterWithZeros;

            SyncSet(current.SequenceParts, update.SequenceParts, _context.Set<MetadataSequencePart>(), (currentPart, updatePart) =>
            {
                currentPart.Kind = updatePart.Kind;
                currentPart.Text = updatePart.Text;
                currentPart.YearDigits = updatePart.YearDigits;
                currentPart.Order = updatePart.Order;
            });
        });

        // View cards are reconciled per view. Cards that move between views are not handled as
        // moves: such a card is removed from one view and added to the other.
        SyncSet(existing.Views, model.Views, _context.Set<ProcessView>(), (current, update) =>
        {
            current.Name = update.Name;
            current.Icon = update.Icon;
            current.Order = update.Order;
            current.ShowOnHome = update.ShowOnHome;

            SyncSet(current.Cards, update.Cards, _context.Set<ProcessViewCard>(), (currentCard, updateCard) =>
            {
                currentCard.Card = updateCard.Card;
                currentCard.ScreenId = updateCard.ScreenId;
                currentCard.HeightPx = updateCard.HeightPx;
                currentCard.Enabled = updateCard.Enabled;
                currentCard.Order = updateCard.Order;
            });
        });

        // Occurrence definitions have no children. Only scalar values are patched.
        SyncSet(existing.Occurrences, model.Occurrences, _context.Set<OccurrenceDefinition>(), (current, update) =>
        {
            current.Name = update.Name;
            current.Message = update.Message;
            current.Condition = update.Condition;
            current.Severity = update.Severity;
            current.ArmedMode = update.ArmedMode;
            current.OnDelayMs = update.OnDelayMs;
            current.OffDelayMs = update.OffDelayMs;
            current.Enabled = update.Enabled;
        });

        // Recipes reconcile two child collections: setpoints and segments. Segments in turn
        // reconcile their targets.
        SyncSet(existing.Recipes, model.Recipes, _context.Set<Recipe>(), (current, update) =>
        {
            current.Name = update.Name;
            current.Notes = update.Notes;
            current.Kind = update.Kind;
            current.FailureAction = update.FailureAction;

            SyncSet(current.Setpoints, update.Setpoints, _context.Set<RecipeSetpoint>(), (cs, us) =>
            {
                cs.ChannelId = us.ChannelId;
                cs.Value = us.Value;
                cs.IsFinalization = us.IsFinalization;
                cs.Order = us.Order;
            });

            SyncSet(current.Segments, update.Segments, _context.Set<RecipeSegment>(), (cs, us) =>
            {
                cs.Order = us.Order;
                cs.Kind = us.Kind;
                cs.DurationMs = us.DurationMs;
                cs.TimeCounting = us.TimeCounting;
                cs.FailureActionOverride = us.FailureActionOverride;

                // The inner lambda reuses the names cs and us. It is a separate lambda from the
                // setpoint one, so the names do not clash.
                SyncSet(cs.Targets, us.Targets, _context.Set<RecipeSegmentTarget>(), (ct, ut) =>
                {
                    ct.ChannelId = ut.ChannelId;
                    ct.Value = ut.Value;
                });
            });
        });

        // Criteria are patched field by field. ReferenceChannelId and ChannelId are scalar
        // references only.
        SyncSet(existing.Evaluations, model.Evaluations, _context.Set<EvaluationDefinition>(), (current, update) =>
        {
            current.Name = update.Name;
            current.Notes = update.Notes;

            SyncSet(current.Criteria, update.Criteria, _context.Set<EvaluationCriterion>(), (cc, uc) =>
            {
                cc.Name = uc.Name;
                cc.ChannelId = uc.ChannelId;
                cc.Anchor = uc.Anchor;
                cc.SegmentIndex = uc.SegmentIndex;
                cc.StabilizationMs = uc.StabilizationMs;
                cc.WindowStartMs = uc.WindowStartMs;
                cc.WindowEndMs = uc.WindowEndMs;
                cc.Mode = uc.Mode;
                cc.LimitKind = uc.LimitKind;
                cc.Min = uc.Min;
                cc.Max = uc.Max;
                cc.ReferenceChannelId = uc.ReferenceChannelId;
                cc.Tolerance = uc.Tolerance;
                cc.Severity = uc.Severity;
                cc.Order = uc.Order;
            });
        });

        // All adds, deletes and modifications from the reconciliation above are sent in this one
        // SaveChanges call.
        await SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Loads only the root, with no includes. What happens to child rows depends on the
    /// relationship configuration, not on this method. An unknown id is a silent no-op.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        ProcessModel? existing = await _context.ProcessModels
            .FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

        if (existing is null)
        {
            return;
        }

        _context.ProcessModels.Remove(existing);
        // Calls the context directly, so concurrency failures here are not rewrapped the way
        // SaveChangesAsync rewraps them.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Reconciles unit bindings by id and copies each matching binding's channel,
    /// alias and source (tag, variable or none).
    /// </summary>
    private void SyncBindings(
        ICollection<ChannelBinding> existing,
        ICollection<ChannelBinding> incoming)
    {
        // Checks run in order tag, variable, none. If update reports both BindsToTag and
        // BindsToVariable, the tag wins.
        SyncSet(
            existing,
            incoming,
            _context.Set<ChannelBinding>(),
            (current, update) =>
            {
                current.ChannelId = update.ChannelId;
                current.Alias = update.Alias;
                if (update.BindsToTag)
                {
                    current.BindToTag(update.TagKey);
                }
                else if (update.BindsToVariable)
                {
                    current.BindToVariable(update.VariableKey);
                }
                else
                {
                    current.ClearSource();
                }
            });
    }

    /// <summary>
    /// Reconciles one tracked collection against an incoming one by id. Example: stored ids {A, B}
    /// and incoming ids {B, C} give: A removed from the collection and deleted, B patched from its
    /// incoming counterpart, C added. Matched incoming instances are never tracked; only their
    /// values are copied.
    /// </summary>
    private static void SyncSet<T>(
        ICollection<T> existing,
        ICollection<T> incoming,
        DbSet<T> set,
        Action<T, T> copy) where T : class
    {
        // Maps each supported entity type to its Id. Any child type added to the aggregate needs
        // an arm here. Without one, SyncSet throws as soon as it meets an element of that type.
        // Empty collections never reach this switch.
        static Guid GetId(T entity) => entity switch
        {
            ProcessChannel channel => channel.Id,
            Unit unit => unit.Id,
            QuantityIndicator indicator => indicator.Id,
            QuantityIndicatorSource source => source.Id,
            ChannelBinding binding => binding.Id,
            Procedure procedure => procedure.Id,
            ProcessAction action => action.Id,
            ProcessActionCommand command => command.Id,
            ProcedureAction selection => selection.Id,
            LabelFieldMapping mapping => mapping.Id,
            DatabaseColumnMapping column => column.Id,
            Datalog datalog => datalog.Id,
            DatalogChannel datalogChannel => datalogChannel.Id,
            ProcedureMetadataField selection => selection.Id,
            Recipe recipe => recipe.Id,
            RecipeSetpoint setpoint => setpoint.Id,
            RecipeSegment segment => segment.Id,
            RecipeSegmentTarget target => target.Id,
            EvaluationDefinition evaluation => evaluation.Id,
            EvaluationCriterion criterion => criterion.Id,
            OccurrenceDefinition occurrence => occurrence.Id,
            ProcedureOccurrence arming => arming.Id,
            AliasSet aliasSet => aliasSet.Id,
            AliasSetEntry entry => entry.Id,
            MetadataField field => field.Id,
            MetadataSequencePart part => part.Id,
            ProcessView view => view.Id,
            ProcessViewCard viewCard => viewCard.Id,
            UnitAutomation automation => automation.Id,
            UnitAutomationCommandSource commandSource => commandSource.Id,
            UnitAutomationProcedureSelection selection => selection.Id,
            UnitAutomationMetadataMapping mapping => mapping.Id,
            UnitAutomationReturnMapping mapping => mapping.Id,
            _ => throw new InvalidOperationException($"Unsupported sync type '{typeof(T).Name}'.")
        };

        // Incoming ids must be unique. A duplicate id makes ToDictionary throw ArgumentException
        // before any change is made to this collection.
        Dictionary<Guid, T> incomingById = incoming.ToDictionary(GetId);

        // Iterates a snapshot, because the loop removes items from the collection it is walking.
        foreach (T existingItem in existing.ToList())
        {
            if (incomingById.TryGetValue(GetId(existingItem), out T? update))
            {
                copy(existingItem, update);
                // Removing the matched id leaves the dictionary holding only the incoming items
                // with no stored counterpart, which the final loop adds.
                incomingById.Remove(GetId(existingItem));
            }
            else
            {
                // Removing from both the navigation and the set marks the child Deleted and keeps
                // the loaded collection consistent with what will be saved.
                existing.Remove(existingItem);
                set.Remove(existingItem);
            }
        }

        // Each remaining item is new. Its id was already set by Normalize, so Add does not rely on
        // a generated key. Its own child collections are added with it.
        foreach (T added in incomingById.Values)
        {
            set.Add(added);
            existing.Add(added);
        }
    }

    /// <summary>
    /// Wraps DbUpdateConcurrencyException in InvalidOperationException. The message lists each
    /// failing entry as its type name, state and Id, for example "Unit State=Modified Id=…", joined
    /// with "; ".
    /// </summary>
    private async Task SaveChangesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            string details = string.Join("; ", ex.Entries.Select(e =>
                $"{e.Entity.GetType().Name} State={e.State} Id={e.Property("Id").CurrentValue}"));

            throw new InvalidOperationException(
                $"Procedure model save concurrency failure. Offending entries: {details}", ex);
        }
    }

    /// <summary>Restores suspended navigations once a save completes.</summary>
    private sealed class SuspendedNavigations
    {
        /// <summary>
        /// Restore actions, kept in the order the navigations were cleared.
        /// </summary>
        private readonly List<Action> _restores = [];

        /// <summary>Sets a navigation to null and registers its restore action.</summary>
        public void Clear<TNavigation>(TNavigation? value, Action<TNavigation?> set) where TNavigation : class
        {
            // A navigation that is already null is not recorded, so Restore never assigns a
            // property that was null to begin with.
            if (value is null)
            {
                return;
            }

            set(null);
            // The closure captures the original reference, so Restore puts back the same object,
            // not a copy.
            _restores.Add(() => set(value));
        }

        /// <summary>
        /// Runs every recorded restore in registration order, then empties the list. A second call
        /// does nothing.
        /// </summary>
        public void Restore()
        {
            foreach (Action restore in _restores)
            {
                restore();
            }

            _restores.Clear();
        }
    }

    /// <summary>
    /// For each child in the graph it does three things. It sets Id to a new Guid when the Id is
    /// Guid.Empty, sets the foreign key scalar to its parent's id, and nulls the navigations
    /// through the recorder. Several checks along the way throw ProcessConfigurationException:
    /// interlock sources, blank action names and automation settings. Navigations cleared before a
    /// throw are still restored by SaveAsync.
    /// </summary>
    private static void Normalize(ProcessModel model, SuspendedNavigations navigations)
    {
        // Validate the stop interlock source before any database write.
        NormalizeStopInterlockSource(model);

        // Assign missing ids, set the foreign key scalars and suspend the navigations,
        // so that the relationships are persisted through the foreign keys only.
        foreach (ProcessChannel channel in model.Channels)
        {
            // Guid.Empty marks a new child. Any non-empty id is kept, and SyncSet later uses it to
            // match against the stored row.
            channel.Id = channel.Id == Guid.Empty ? Guid.NewGuid() : channel.Id;
            channel.ModelId = model.Id;
            navigations.Clear(channel.Model, v => channel.Model = v);
        }

        foreach (Unit unit in model.Units)
        {
            unit.Id = unit.Id == Guid.Empty ? Guid.NewGuid() : unit.Id;
            unit.ModelId = model.Id;
            navigations.Clear(unit.Model, v => unit.Model = v);

            // The unit's own interlock source is validated before its bindings, automation and
            // indicators are touched.
            NormalizeStopInterlockSource(unit);
            NormalizeBindings(unit.Bindings, unit.Id, navigations);
            NormalizeAutomation(unit, navigations);
            // Unit-level indicators get UnitId set and ModelId null. The model-level call below
            // does the opposite, so each indicator has exactly one owner key.
            NormalizeQuantityIndicators(unit.QuantityIndicators, null, unit.Id, navigations);
        }

        NormalizeQuantityIndicators(model.QuantityIndicators, model.Id, null, navigations);

        foreach (Procedure procedure in model.Procedures)
        {
            procedure.Id = procedure.Id == Guid.Empty ? Guid.NewGuid() : procedure.Id;
            procedure.ModelId = model.Id;
            navigations.Clear(procedure.Model, v => procedure.Model = v);
            // Cross-references such as Recipe, Datalog and AliasSet are nulled as well. The
            // referenced entity is then saved only through the model's own collection, and the
            // procedure keeps just the id.
            navigations.Clear(procedure.Recipe, v => procedure.Recipe = v);
            navigations.Clear(procedure.Datalog, v => procedure.Datalog = v);
            navigations.Clear(procedure.AliasSet, v => procedure.AliasSet = v);

            foreach (ProcedureMetadataField selection in procedure.MetadataFields)
            {
                selection.Id = selection.Id == Guid.Empty ? Guid.NewGuid() : selection.Id;
                selection.ProcedureId = procedure.Id;
                navigations.Clear(selection.Procedure, v => selection.Procedure = v);
                navigations.Clear(selection.MetadataField, v => selection.MetadataField = v);
            }

            foreach (ProcedureOccurrence arming in procedure.Occurrences)
            {
                arming.Id = arming.Id == Guid.Empty ? Guid.NewGuid() : arming.Id;
                arming.ProcedureId = procedure.Id;
                navigations.Clear(arming.Procedure, v => arming.Procedure = v);
                navigations.Clear(arming.Occurrence, v => arming.Occurrence = v);
            }

            foreach (ProcedureAction selection in procedure.Actions)
            {
                selection.Id = selection.Id == Guid.Empty ? Guid.NewGuid() : selection.Id;
                selection.ProcedureId = procedure.Id;
                navigations.Clear(selection.Procedure, v => selection.Procedure = v);
                navigations.Clear(selection.Action, v => selection.Action = v);
            }
        }

        foreach (ProcessAction action in model.Actions)
        {
            // A null, empty or whitespace-only name is refused before the action gets an id.
            if (string.IsNullOrWhiteSpace(action.Name))
            {
                throw new ProcessConfigurationException(
                    ProcedureRefusal.For(ProcedureRefusalReason.ActionNameMissing));
            }

            action.Id = action.Id == Guid.Empty ? Guid.NewGuid() : action.Id;
            action.ModelId = model.Id;
            // The name is stored trimmed, so "  Print " is saved as "Print".
            action.Name = action.Name.Trim();
            navigations.Clear(action.Model, v => action.Model = v);

            foreach (ProcessActionCommand command in action.Commands)
            {
                command.Id = command.Id == Guid.Empty ? Guid.NewGuid() : command.Id;
                command.ActionId = action.Id;
                navigations.Clear(command.Action, v => command.Action = v);
                // Template references are cleared like the other navigations, so only
                // LabelTemplateId and ReportTemplateId are written.
                navigations.Clear(command.LabelTemplate, v => command.LabelTemplate = v);
                navigations.Clear(command.ReportTemplate, v => command.ReportTemplate = v);

                foreach (LabelFieldMapping mapping in command.Mappings)
                {
                    mapping.Id = mapping.Id == Guid.Empty ? Guid.NewGuid() : mapping.Id;
                    mapping.CommandId = command.Id;
                    navigations.Clear(mapping.Command, v => mapping.Command = v);
                }

                foreach (DatabaseColumnMapping column in command.DatabaseColumns)
                {
                    column.Id = column.Id == Guid.Empty ? Guid.NewGuid() : column.Id;
                    column.CommandId = command.Id;
                    navigations.Clear(column.Command, v => column.Command = v);
                }
            }
        }

        foreach (Datalog datalog in model.Datalogs)
        {
            datalog.Id = datalog.Id == Guid.Empty ? Guid.NewGuid() : datalog.Id;
            datalog.ModelId = model.Id;
            navigations.Clear(datalog.Model, v => datalog.Model = v);
            foreach (DatalogChannel channel in datalog.Channels)
            {
                channel.Id = channel.Id == Guid.Empty ? Guid.NewGuid() : channel.Id;
                channel.DatalogId = datalog.Id;
                navigations.Clear(channel.Datalog, v => channel.Datalog = v);
                // Both the parent datalog and the referenced process channel are suspended. The
                // row keeps DatalogId and ChannelId.
                navigations.Clear(channel.Channel, v => channel.Channel = v);
            }
        }

        foreach (Recipe recipe in model.Recipes)
        {
            recipe.Id = recipe.Id == Guid.Empty ? Guid.NewGuid() : recipe.Id;
            recipe.ModelId = model.Id;
            navigations.Clear(recipe.Model, v => recipe.Model = v);
            foreach (RecipeSetpoint setpoint in recipe.Setpoints)
            {
                setpoint.Id = setpoint.Id == Guid.Empty ? Guid.NewGuid() : setpoint.Id;
                setpoint.RecipeId = recipe.Id;
                navigations.Clear(setpoint.Recipe, v => setpoint.Recipe = v);
                navigations.Clear(setpoint.Channel, v => setpoint.Channel = v);
            }

            foreach (RecipeSegment segment in recipe.Segments)
            {
                segment.Id = segment.Id == Guid.Empty ? Guid.NewGuid() : segment.Id;
                segment.RecipeId = recipe.Id;
                navigations.Clear(segment.Recipe, v => segment.Recipe = v);
                foreach (RecipeSegmentTarget target in segment.Targets)
                {
                    target.Id = target.Id == Guid.Empty ? Guid.NewGuid() : target.Id;
                    target.SegmentId = segment.Id;
                    navigations.Clear(target.Segment, v => target.Segment = v);
                    navigations.Clear(target.Channel, v => target.Channel = v);
                }
            }
        }

        foreach (EvaluationDefinition evaluation in model.Evaluations)
        {
            evaluation.Id = evaluation.Id == Guid.Empty ? Guid.NewGuid() : evaluation.Id;
            evaluation.ModelId = model.Id;
            navigations.Clear(evaluation.Model, v => evaluation.Model = v);
            foreach (EvaluationCriterion criterion in evaluation.Criteria)
            {
                criterion.Id = criterion.Id == Guid.Empty ? Guid.NewGuid() : criterion.Id;
                criterion.EvaluationId = evaluation.Id;
                navigations.Clear(criterion.Evaluation, v => criterion.Evaluation = v);
                navigations.Clear(criterion.Channel, v => criterion.Channel = v);
                // A criterion can point at two channels. Both references are suspended, and
                // ChannelId and ReferenceChannelId carry them.
                navigations.Clear(criterion.ReferenceChannel, v => criterion.ReferenceChannel = v);
            }
        }

        foreach (OccurrenceDefinition occurrence in model.Occurrences)
        {
            occurrence.Id = occurrence.Id == Guid.Empty ? Guid.NewGuid() : occurrence.Id;
            occurrence.ModelId = model.Id;
            navigations.Clear(occurrence.Model, v => occurrence.Model = v);
        }

        foreach (AliasSet aliasSet in model.AliasSets)
        {
            aliasSet.Id = aliasSet.Id == Guid.Empty ? Guid.NewGuid() : aliasSet.Id;
            aliasSet.ModelId = model.Id;
            navigations.Clear(aliasSet.Model, v => aliasSet.Model = v);

            foreach (AliasSetEntry entry in aliasSet.Entries)
            {
                entry.Id = entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id;
                entry.AliasSetId = aliasSet.Id;
                navigations.Clear(entry.AliasSet, v => entry.AliasSet = v);
                // Entries reference a channel by ChannelId, so the Channel navigation is suspended
                // along with the parent set.
                navigations.Clear(entry.Channel, v => entry.Channel = v);
            }
        }

        foreach (MetadataField field in model.MetadataFields)
        {
            field.Id = field.Id == Guid.Empty ? Guid.NewGuid() : field.Id;
            field.ModelId = model.Id;
            navigations.Clear(field.Model, v => field.Model = v);

            foreach (MetadataSequencePart part in field.SequenceParts)
            {
                part.Id = part.Id == Guid.Empty ? Guid.NewGuid() : part.Id;
                part.MetadataFieldId = field.Id;
                navigations.Clear(part.MetadataField, v => part.MetadataField = v);
            }
        }

        foreach (ProcessView view in model.Views)
        {
            view.Id = view.Id == Guid.Empty ? Guid.NewGuid() : view.Id;
            view.ModelId = model.Id;
            navigations.Clear(view.Model, v => view.Model = v);

            foreach (ProcessViewCard card in view.Cards)
            {
                card.Id = card.Id == Guid.Empty ? Guid.NewGuid() : card.Id;
                card.ViewId = view.Id;
                navigations.Clear(card.View, v => card.View = v);
            }
        }

        // Runs last, after every action has its final id. A selection whose ActionId was
        // Guid.Empty, or pointed to an action not in the model, never matches and is dropped.
        PurgeOrphanActionSelections(model);
    }

    /// <summary>
    /// Removes action selections whose <c>ActionId</c> is not among the model's actions,
    /// so a stale reference never reaches the database.
    /// </summary>
    private static void PurgeOrphanActionSelections(ProcessModel model)
    {
        // Collects the final ids of the model's actions for the lookup below.
        HashSet<Guid> actionIds = model.Actions.Select(action => action.Id).ToHashSet();
        foreach (Procedure procedure in model.Procedures)
        {
            // Materialized with ToList because the matching selections are removed from the same
            // collection.
            foreach (ProcedureAction selection in procedure.Actions.Where(selection => !actionIds.Contains(selection.ActionId)).ToList())
            {
                procedure.Actions.Remove(selection);
            }
        }
    }

    /// <summary>
    /// Shared by the unit-level and model-level indicators. Both go through the same
    /// QuantityIndicator set.
    /// </summary>
    private void SyncQuantityIndicators(
        ICollection<QuantityIndicator> current,
        ICollection<QuantityIndicator> update)
    {
        SyncSet(current, update, _context.Set<QuantityIndicator>(), (currentIndicator, updateIndicator) =>
        {
            currentIndicator.Name = updateIndicator.Name;
            currentIndicator.Order = updateIndicator.Order;

            SyncSet(
                currentIndicator.Sources,
                updateIndicator.Sources,
                _context.Set<QuantityIndicatorSource>(),
                (currentSource, updateSource) =>
                {
                    // A source row keeps its id and only its ProcedureId is patched.
                    currentSource.ProcedureId = updateSource.ProcedureId;
                });
        });
    }

    /// <summary>
    /// The callers pass exactly one of modelId and unitId. The other is stored as null, which
    /// detaches the indicator from the other owner kind.
    /// </summary>
    private static void NormalizeQuantityIndicators(
        ICollection<QuantityIndicator> indicators,
        Guid? modelId,
        Guid? unitId,
        SuspendedNavigations navigations)
    {
        foreach (QuantityIndicator indicator in indicators)
        {
            indicator.Id = indicator.Id == Guid.Empty ? Guid.NewGuid() : indicator.Id;
            indicator.ModelId = modelId;
            navigations.Clear(indicator.Model, v => indicator.Model = v);
            indicator.UnitId = unitId;
            navigations.Clear(indicator.Unit, v => indicator.Unit = v);

            foreach (QuantityIndicatorSource source in indicator.Sources)
            {
                source.Id = source.Id == Guid.Empty ? Guid.NewGuid() : source.Id;
                source.IndicatorId = indicator.Id;
                navigations.Clear(source.Indicator, v => source.Indicator = v);
            }
        }
    }

    /// <summary>
    /// Only the owning unit's id is set as a key here. ChannelId is left as supplied, while the
    /// Channel navigation is suspended.
    /// </summary>
    private static void NormalizeBindings(
        ICollection<ChannelBinding> bindings,
        Guid unitId,
        SuspendedNavigations navigations)
    {
        foreach (ChannelBinding binding in bindings)
        {
            binding.Id = binding.Id == Guid.Empty ? Guid.NewGuid() : binding.Id;
            binding.UnitId = unitId;
            navigations.Clear(binding.Unit, v => binding.Unit = v);
            navigations.Clear(binding.Channel, v => binding.Channel = v);
        }
    }

    /// <summary>
    /// Handles three cases. With no incoming automation, a stored one is removed and deleted. With
    /// no stored one, the incoming instance itself is attached and added together with its
    /// collections. With both present, scalars are copied and four collections are reconciled.
    /// </summary>
    private void SyncAutomation(Unit currentUnit, Unit updateUnit)
    {
        UnitAutomation? current = currentUnit.Automation;
        UnitAutomation? update = updateUnit.Automation;
        if (update is null)
        {
            if (current is not null)
            {
                currentUnit.Automation = null;
                _context.UnitAutomations.Remove(current);
            }

            return;
        }

        if (current is null)
        {
            update.UnitId = currentUnit.Id;
            // Set to null directly, not through SuspendedNavigations, so Restore does not put this
            // reference back.
            update.Unit = null;
            currentUnit.Automation = update;
            _context.UnitAutomations.Add(update);
            return;
        }

        current.Enabled = update.Enabled;
        current.SelectionMode = update.SelectionMode;
        current.FixedProcedureId = update.FixedProcedureId;
        current.SelectorTagId = update.SelectorTagId;
        current.SelectorVariableId = update.SelectorVariableId;
        // Uses the context's typed sets, which the SyncSet calls treat the same way as Set<T>().
        SyncSet(current.CommandSources, update.CommandSources, _context.UnitAutomationCommandSources,
            (saved, draft) =>
            {
                saved.Command = draft.Command;
                saved.TagId = draft.TagId;
                saved.VariableId = draft.VariableId;
            });
        SyncSet(current.ProcedureSelections, update.ProcedureSelections,
            _context.UnitAutomationProcedureSelections, (saved, draft) =>
            {
                saved.Code = draft.Code;
                saved.ProcedureId = draft.ProcedureId;
            });
        SyncSet(current.MetadataMappings, update.MetadataMappings,
            _context.UnitAutomationMetadataMappings, (saved, draft) =>
            {
                saved.ProcedureId = draft.ProcedureId;
                saved.MetadataFieldId = draft.MetadataFieldId;
                saved.SourceKind = draft.SourceKind;
                saved.FixedValue = draft.FixedValue;
                saved.TagId = draft.TagId;
                saved.VariableId = draft.VariableId;
            });
        SyncSet(current.Returns, update.Returns, _context.UnitAutomationReturnMappings,
            (saved, draft) =>
            {
                saved.Kind = draft.Kind;
                saved.TagId = draft.TagId;
            });
    }

    /// <summary>
    /// Validates and normalizes one unit's automation, checking in order: selector, selection mode,
    /// command sources, procedure selections, metadata mappings and returns. The first failure
    /// throws with the unit's name. Children before the failing one already have ids and keys
    /// assigned.
    /// </summary>
    private static void NormalizeAutomation(Unit unit, SuspendedNavigations navigations)
    {
        UnitAutomation? automation = unit.Automation;
        if (automation is null)
        {
            return;
        }

        automation.Id = automation.Id == Guid.Empty ? Guid.NewGuid() : automation.Id;
        automation.UnitId = unit.Id;
        navigations.Clear(automation.Unit, v => automation.Unit = v);

        // The selector must resolve to a single source. Ambiguous selectors are refused before any
        // child is processed.
        if (!automation.HasUnambiguousSelector)
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.AutomationSelectorSourceInvalid, unit.Name));
        }

        // Enum.IsDefined rejects numeric values that have no named member, such as one cast from
        // an int.
        if (!Enum.IsDefined(automation.SelectionMode))
        {
            throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.AutomationSelectionModeUnsupported, unit.Name));
        }

        // Each run command may be routed from at most one source.
        var commandRoutes = new HashSet<ProcessRunCommand>();
        foreach (UnitAutomationCommandSource source in automation.CommandSources)
        {
            source.Id = source.Id == Guid.Empty ? Guid.NewGuid() : source.Id;
            source.AutomationId = automation.Id;
            navigations.Clear(source.Automation, v => source.Automation = v);
            // An undefined command value is refused under the same reason as a repeat. Example:
            // two sources both for one command means the second Add returns false, and the save is
            // refused.
            if (!Enum.IsDefined(source.Command) || !commandRoutes.Add(source.Command))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.AutomationCommandSourceRepeated, unit.Name));
            }

            // A source must be unambiguous and bound to either a tag or a variable. An unbound
            // source is refused even if it is unambiguous.
            if (!source.HasUnambiguousSource || (!source.BindsToTag && !source.BindsToVariable))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.AutomationCommandSourceInvalid,
                    source.Command, unit.Name));
            }
        }

        // Selector codes must be unique per automation, and each must name a procedure. Codes 1,
        // 2, 1 fail on the third selection.
        var selectedCodes = new HashSet<long>();
        foreach (UnitAutomationProcedureSelection selection in
                 automation.ProcedureSelections)
        {
            selection.Id = selection.Id == Guid.Empty ? Guid.NewGuid() : selection.Id;
            selection.AutomationId = automation.Id;
            navigations.Clear(selection.Automation, v => selection.Automation = v);
            if (selection.ProcedureId == Guid.Empty || !selectedCodes.Add(selection.Code))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.AutomationSelectorCodeInvalid, unit.Name));
            }
        }

        // A procedure may map a given metadata field only once. Both ids must be non-empty.
        var mappedPairs = new HashSet<(Guid ProcedureId, Guid MetadataFieldId)>();
        foreach (UnitAutomationMetadataMapping mapping in automation.MetadataMappings)
        {
            mapping.Id = mapping.Id == Guid.Empty ? Guid.NewGuid() : mapping.Id;
            mapping.AutomationId = automation.Id;
            navigations.Clear(mapping.Automation, v => mapping.Automation = v);
            if (mapping.ProcedureId == Guid.Empty || mapping.MetadataFieldId == Guid.Empty ||
                !mappedPairs.Add((mapping.ProcedureId, mapping.MetadataFieldId)))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.AutomationMetadataMappingRepeated, unit.Name));
            }

            // Keeps the fields of the chosen source kind and clears the others. Tag and Variable
            // require a non-empty id. Without one they fall through to default and throw, as any
            // undefined kind does. Fixed does not check FixedValue.
            switch (mapping.SourceKind)
            {
                case UnitAutomationMetadataSourceKind.Fixed:
                    mapping.TagId = null;
                    mapping.VariableId = null;
                    break;
                case UnitAutomationMetadataSourceKind.Tag when mapping.TagId is { } tagId
                                                              && tagId != Guid.Empty:
                    mapping.VariableId = null;
                    mapping.FixedValue = null;
                    break;
                case UnitAutomationMetadataSourceKind.Variable
                    when mapping.VariableId is { } variableId
                         && variableId != Guid.Empty:
                    mapping.TagId = null;
                    mapping.FixedValue = null;
                    break;
                // Automatic clears all three source fields, so nothing stale remains from an
                // earlier source kind.
                case UnitAutomationMetadataSourceKind.Automatic:
                    mapping.TagId = null;
                    mapping.VariableId = null;
                    mapping.FixedValue = null;
                    break;
                default:
                    throw new ProcessConfigurationException(ProcedureRefusal.For(
                        ProcedureRefusalReason.AutomationMetadataSourceIncomplete, unit.Name));
            }
        }

        // Each return kind may appear once, with a defined kind and a non-empty TagId.
        var returnKinds = new HashSet<UnitAutomationReturnKind>();
        foreach (UnitAutomationReturnMapping mapping in automation.Returns)
        {
            mapping.Id = mapping.Id == Guid.Empty ? Guid.NewGuid() : mapping.Id;
            mapping.AutomationId = automation.Id;
            navigations.Clear(mapping.Automation, v => mapping.Automation = v);
            if (mapping.TagId == Guid.Empty || !Enum.IsDefined(mapping.Kind) ||
                !returnKinds.Add(mapping.Kind))
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.AutomationReturnInvalid, unit.Name));
            }
        }
    }

    /// <summary>
    /// Applies the incoming unit's own interlock source to the tracked unit through its binding
    /// methods, repeating the well-formedness check. If update reports both a tag and a variable,
    /// the tag binding wins.
    /// </summary>
    private static void CopyStopInterlockSource(Unit current, Unit update)
    {
        StopInterlockSource source = update.OwnStopInterlockSource;
        // A malformed source aborts the save mid-reconciliation. SaveAsync's finally block then
        // clears the tracker, so nothing is written.
        if (!source.IsWellFormed)
        {
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(ProcedureRefusalReason.UnitInterlockSourceInvalid, update.Name));
        }

        if (source.BindsToTag)
        {
            current.BindStopInterlockToTag(source.TagId);
        }
        else if (source.BindsToVariable)
        {
            current.BindStopInterlockToVariable(source.VariableId);
        }
        else
        {
            current.ClearStopInterlockSource();
        }
    }

    /// <summary>
    /// Validates a unit's own interlock source and re-applies it to the same unit through its
    /// binding methods. The tag is checked before the variable, and neither clears the source.
    /// </summary>
    private static void NormalizeStopInterlockSource(Unit unit)
    {
        StopInterlockSource source = unit.OwnStopInterlockSource;
        if (!source.IsWellFormed)
        {
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(ProcedureRefusalReason.UnitInterlockSourceInvalid, unit.Name));
        }

        if (source.BindsToTag)
        {
            unit.BindStopInterlockToTag(source.TagId);
        }
        else if (source.BindsToVariable)
        {
            unit.BindStopInterlockToVariable(source.VariableId);
        }
        else
        {
            unit.ClearStopInterlockSource();
        }
    }

    /// <summary>
    /// Same rule for the model's default interlock source. It runs first in Normalize, so a bad
    /// default refuses the save before any child is touched.
    /// </summary>
    private static void NormalizeStopInterlockSource(ProcessModel model)
    {
        StopInterlockSource source = model.DefaultStopInterlockSource;
        if (!source.IsWellFormed)
        {
            throw new ProcessConfigurationException(
                ProcedureRefusal.For(ProcedureRefusalReason.ModelDefaultInterlockSourceInvalid, model.Name));
        }

        if (source.BindsToTag)
        {
            // Re-binding routes the value through the model's own setter, so the stored fields
            // follow whatever rules that setter applies.
            model.BindStopInterlockToTag(source.TagId);
        }
        else if (source.BindsToVariable)
        {
            model.BindStopInterlockToVariable(source.VariableId);
        }
        else
        {
            model.ClearStopInterlockSource();
        }
    }
}
