using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;
using System.Collections;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed partial class ProcessWorkspaceState : ObservableState, IDisposable
{
    /// <summary>
    /// Saves a model and redraws the tree, so a row added or renamed shows. A refusal is reported
    /// in the operator's words (station lock, procedure or name refusal) and false is returned
    /// instead of throwing; the model keeps the edit, and the caller decides whether to undo it.
    /// </summary>
    public async Task<bool> TrySaveModelAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        try
        {
            connection?.ThrowIfMutationBlocked();
            await _procedures.SaveModelAsync(model);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(StationLockRefusalText.Of(exception, _vocabulary) ?? RefusalText(exception), isError: true);
            return false;
        }

        using (_treeGate.EnterScope())
        {
            RebuildTree();
        }
        Raise();
        return true;
    }

    /// <summary>Saves a model as <see cref="TrySaveModelAsync"/> does, for callers that need no answer.</summary>
    public Task SaveModelAsync(ProcessModel model, IStationMutationBoundary? connection = null)
        => TrySaveModelAsync(model, connection);

    /// <summary>Drops a datalog from the model and clears the procedures that referenced it.</summary>
    public Task RemoveDatalogAsync(ProcessModel model, Datalog datalog, IStationMutationBoundary? connection = null)
    {
        using (_treeGate.EnterScope())
        {
            model.Datalogs.Remove(datalog);
            // References are cleared inside the same gate scope as the removal, so no reader sees
            // a procedure pointing at a removed datalog.
            foreach (var procedure in model.Procedures.Where(p => p.DatalogId == datalog.Id))
                procedure.DatalogId = null;
        }
        return SaveModelAsync(model, connection);
    }

    /// <summary>
    /// Adds a panel to the HMI, naming it after the first free slot and appending it to the
    /// end of the order, and saves the model. Returns null when saving fails.
    /// </summary>
    public async Task<ProcessView?> AddViewAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        ProcessView view;
        using (_treeGate.EnterScope())
        {
            // Views may still be empty while OrderedViews has panels; filling it first makes
            // Views.Count below the real panel count, so the new panel goes last.
            MaterializeViews(model);
            view = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(
                    number => _text["Structure_NewPanel", number],
                    model.OrderedViews().Select(existing => existing.Name), TagAddressing.Segment),
                Order = model.Views.Count
            };
            model.Views.Add(view);
        }

        // On a failed save the new panel stays in the model, but the caller gets null.
        return await TrySaveModelAsync(model, connection) ? view : null;
    }

    /// <summary>Reason a panel cannot be removed, or null when it can. The last one stays.</summary>
    public string? ViewRemovalBlockReason(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Counted under the gate, so the answer matches the tree at that moment; RemoveViewAsync
        // asks before it takes the gate itself, so the count can change between the check and the
        // removal.
        using (_treeGate.EnterScope()) return model.OrderedViews().Count <= 1 ? _text["Structure_LastPanel"].Value : null;
    }

    /// <summary>
    /// Removes a panel and closes the gap in the order. The last remaining panel is kept.
    /// When saving fails, the panel is put back.
    /// </summary>
    public async Task RemoveViewAsync(ProcessModel model, ProcessView view,
                                      IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(view);

        // At least one panel must remain; the reason is reported as an error instead of throwing.
        if (ViewRemovalBlockReason(model) is { } blocked)
        {
            Report(blocked, isError: true);
            return;
        }

        var index = 0;
        ProcessView? stored;
        using (_treeGate.EnterScope())
        {
            // Without this, an empty Views list would find no stored panel and the removal would
            // silently do nothing.
            MaterializeViews(model);
            stored = model.Views.FirstOrDefault(candidate => candidate.Id == view.Id);
            if (stored is not null)
            {
                // Remember the slot before removing, so a failed save can reinsert the panel at
                // the same place rather than at the end.
                index = model.Views.ToList().IndexOf(stored);
                model.Views.Remove(stored);
                // Orders are renumbered 0..n-1 after the removal, so removing the panel at order 1
                // of orders 0,1,2 leaves 0,1 and the next added panel gets order 2 from
                // Views.Count.
                NormalizeViewOrders(model);
            }
        }

        // A panel that is no longer in the model leaves nothing to save.
        if (stored is null) return;

        // When the save fails, the panel is restored only in memory; nothing is saved again.
        if (!await TrySaveModelAsync(model, connection))
            using (_treeGate.EnterScope())
            {
                // Put it back exactly where it was, so a failed save does not reorder the panels
                var views = model.Views.ToList();
                // The index comes from the list as it stood before removal, so it is never past
                // the end of the shorter list; Math.Max only guards against a negative index.
                views.Insert(Math.Max(0, index), stored);
                model.Views = views;
                NormalizeViewOrders(model);
            }
    }

    /// <summary>
    /// Fills the model's panel list from its ordered panels. Does nothing once the list
    /// holds any panel.
    /// </summary>
    public static void MaterializeViews(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Any panel already in the list means it is treated as complete, so a partly filled list
        // is never topped up from OrderedViews.
        if (model.Views.Count > 0) return;

        foreach (var view in model.OrderedViews()) model.Views.Add(view);
    }

    private static void NormalizeViewOrders(ProcessModel model)
    {
        var order = 0;
        // Sorting by the current Order before numbering keeps the relative order even when the
        // values have gaps or repeats.
        foreach (var view in model.Views.OrderBy(view => view.Order).ToList()) view.Order = order++;
    }

    /// <summary>Adds a reusable alias set, named after the first free slot, and saves it.</summary>
    public async Task<AliasSet?> AddAliasSetAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        AliasSet aliasSet;
        using (_treeGate.EnterScope())
        {
            aliasSet = new() { ModelId = model.Id, Name = FirstFreeName(
                number => _text["Structure_NewAliasSet", number],
                model.AliasSets.Select(existing => existing.Name), TagAddressing.Segment) };
            model.AliasSets.Add(aliasSet);
        }

        return await TrySaveModelAsync(model, connection) ? aliasSet : null;
    }

    /// <summary>Drops an alias set and clears the procedures that chose it.</summary>
    public Task RemoveAliasSetAsync(ProcessModel model, AliasSet aliasSet,
                                    IStationMutationBoundary? connection = null)
    {
        using (_treeGate.EnterScope())
        {
            model.AliasSets.Remove(aliasSet);
            foreach (var procedure in model.Procedures.Where(p => p.AliasSetId == aliasSet.Id))
                procedure.AliasSetId = null;
        }

        return SaveModelAsync(model, connection);
    }

    /// <summary>Overwrites a unit's alias values from a set and saves the model.</summary>
    public Task ApplyAliasSetAsync(ProcessModel model, Unit unit, AliasSet aliasSet,
                                   IStationMutationBoundary? connection = null)
    {
        // The unit's alias values are overwritten under the gate, so readers never see a
        // half-applied set.
        using (_treeGate.EnterScope()) aliasSet.ApplyTo(model, unit);
        return SaveModelAsync(model, connection);
    }

    /// <summary>Adds a recipe, named after the first free slot, and saves the model.</summary>
    public async Task<Recipe?> AddRecipeAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        Recipe recipe;
        using (_treeGate.EnterScope())
        {
            recipe = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(n => _text["Structure_NewRecipe", n], model.Recipes.Select(existing => existing.Name), TagAddressing.Segment)
            };
            model.Recipes.Add(recipe);
        }

        return await TrySaveModelAsync(model, connection) ? recipe : null;
    }

    /// <summary>Drops a recipe and clears the procedures that chose it.</summary>
    public Task RemoveRecipeAsync(ProcessModel model, Recipe recipe, IStationMutationBoundary? connection = null)
    {
        using (_treeGate.EnterScope())
        {
            foreach (var procedure in model.Procedures.Where(p => p.RecipeId == recipe.Id))
                procedure.RecipeId = null;
            model.Recipes.Remove(recipe);
        }

        return SaveModelAsync(model, connection);
    }

    /// <summary>Adds an evaluation, named after the first free slot, and saves the model.</summary>
    public async Task<EvaluationDefinition?> AddEvaluationAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        EvaluationDefinition evaluation;
        using (_treeGate.EnterScope())
        {
            evaluation = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(n => _text["Structure_NewEvaluation", n], model.Evaluations.Select(existing => existing.Name), TagAddressing.Segment)
            };
            model.Evaluations.Add(evaluation);
        }

        return await TrySaveModelAsync(model, connection) ? evaluation : null;
    }

    /// <summary>Drops an evaluation and clears the procedures that chose it.</summary>
    public Task RemoveEvaluationAsync(ProcessModel model, EvaluationDefinition evaluation,
                                      IStationMutationBoundary? connection = null)
    {
        using (_treeGate.EnterScope())
        {
            foreach (var procedure in model.Procedures.Where(p => p.EvaluationId == evaluation.Id))
                procedure.EvaluationId = null;
            model.Evaluations.Remove(evaluation);
        }

        return SaveModelAsync(model, connection);
    }

    /// <summary>Adds a channel with the next free number and a free name, and saves the model.</summary>
    public async Task<ProcessChannel?> AddChannelAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ProcessChannel channel;
        using (_treeGate.EnterScope())
        {
            channel = new()
            {
                ModelId = model.Id,
                Number = model.NextChannelNumber(),
                Name = FirstFreeName(
                    number => _text["Structure_NewChannel", number],
                    model.Channels.Select(c => c.Name), ChannelIdentifiers.Sanitize),
                Order = model.Channels.Count
            };
            model.Channels.Add(channel);
        }

        return await TrySaveModelAsync(model, connection) ? channel : null;
    }

    /// <summary>
    /// Adds a blank metadata field, naming it after the first free slot it finds, and
    /// appending it at the end of the model's order, and saves the model. Returns null
    /// when saving fails.
    /// </summary>
    public async Task<MetadataField?> AddMetadataFieldAsync(ProcessModel model,
                                                            IStationMutationBoundary? connection = null)
    {
        MetadataField field;
        using (_treeGate.EnterScope())
        {
            field = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(
                    number => _text["Structure_NewField", number],
                    model.MetadataFields.Select(c => c.Name),
                    TagAddressing.Segment),
                Order = model.MetadataFields.Count
            };
            model.MetadataFields.Add(field);
        }

        return await TrySaveModelAsync(model, connection) ? field : null;
    }

    /// <summary>The first numbered name that the existing ones leave free.</summary>
    private static string FirstFreeName(Func<int, string> nameOf, IEnumerable<string> existing,
                                        Func<string, string> identifierOf)
    {
        // Names are compared after the same identifier conversion used for the candidate, ignoring
        // case, so "Panel 1" and "panel_1" clash when they map to the same identifier.
        var taken = existing.Select(identifierOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int number = 1;
        string name;
        // The loop only ends on a name no existing item takes. With Panel 1 and Panel 3 present it
        // returns Panel 2, filling the first gap rather than counting past the highest.
        do name = nameOf(number++); while (taken.Contains(identifierOf(name)));
        return name;
    }

    /// <summary>Drops a metadata field and clears every per-procedure value recorded for it.</summary>
    public Task RemoveMetadataFieldAsync(ProcessModel model, MetadataField field,
                                         IStationMutationBoundary? connection = null)
    {
        using (_treeGate.EnterScope())
        {
            model.MetadataFields.Remove(field);
            PurgeMetadataFieldReferences(model, field.Id);
        }
        return SaveModelAsync(model, connection);
    }

    /// <summary>Removes every procedure's recorded value for a field.</summary>
    public static void PurgeMetadataFieldReferences(ProcessModel model, Guid metadataFieldId)
    {
        foreach (var procedure in model.Procedures)
            foreach (var value in procedure.MetadataFields
                                           .Where(s => s.MetadataFieldId == metadataFieldId)
                                           .ToList())
                procedure.MetadataFields.Remove(value);
    }

    /// <summary>Adds an occurrence definition, named after the first free slot, and saves the model.</summary>
    public async Task<OccurrenceDefinition?> AddOccurrenceAsync(ProcessModel model,
                                                                IStationMutationBoundary? connection = null)
    {
        OccurrenceDefinition occurrence;
        using (_treeGate.EnterScope())
        {
            occurrence = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(
                    n => _text["Structure_NewOccurrence", n],
                    model.Occurrences.Select(existing => existing.Name), TagAddressing.Segment)
            };
            model.Occurrences.Add(occurrence);
        }

        return await TrySaveModelAsync(model, connection) ? occurrence : null;
    }

    /// <summary>Drops an occurrence definition and every per-procedure occurrence flag that points at it.</summary>
    public Task RemoveOccurrenceAsync(ProcessModel model, OccurrenceDefinition occurrence,
                                      IStationMutationBoundary? connection = null)
    {
        using (_treeGate.EnterScope())
        {
            foreach (var procedure in model.Procedures)
                foreach (var o in procedure.Occurrences
                                           .Where(x => x.OccurrenceId == occurrence.Id).ToList())
                    procedure.Occurrences.Remove(o);
            model.Occurrences.Remove(occurrence);
        }
        return SaveModelAsync(model, connection);
    }

    /// <summary>Adds a server action named after the first free slot, and saves the model.</summary>
    public async Task<ProcessAction?> AddActionAsync(ProcessModel model,
                                                       IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        ProcessAction action;
        using (_treeGate.EnterScope())
        {
            action = new()
            {
                ModelId = model.Id,
                Name = NextActionName(model, _text),
                Order = model.Actions.Count
            };
            model.Actions.Add(action);
        }

        return await TrySaveModelAsync(model, connection) ? action : null;
    }

    /// <summary>Adds a command to an action and saves the model.</summary>
    public async Task<ProcessActionCommand?> AddCommandAsync(ProcessModel model,
                                                              ProcessAction action,
                                                              IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(action);

        ProcessActionCommand command;
        using (_treeGate.EnterScope())
        {
            command = new()
            {
                ActionId = action.Id,
                Order = action.Commands.Count,
                Kind = ProcessActionKind.LogicAction,
                Trigger = ProcessActionTrigger.Completion
            };
            action.Commands.Add(command);
        }

        return await TrySaveModelAsync(model, connection) ? command : null;
    }

    /// <summary>Removes an action and clears procedures that referenced it.</summary>
    public Task RemoveActionAsync(ProcessModel model, ProcessAction action,
                                  IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(action);

        using (_treeGate.EnterScope())
        {
            model.Actions.Remove(action);
            // References are purged before renumbering so that no procedure keeps the removed
            // action's id.
            PurgeActionReferences(model, action.Id);
            // Renumbering closes the gap left by the removed action so that the next append by
            // count stays unique.
            NormalizeActionOrders(model);
        }

        return SaveModelAsync(model, connection);
    }

    private static void NormalizeActionOrders(ProcessModel model)
    {
        var order = 0;
        foreach (var action in model.OrderedActions)
            action.Order = order++;
    }

    /// <summary>First action name, counting on from the number of actions, that no action uses yet.</summary>
    public static string NextActionName(ProcessModel model, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(text);

        // Counting starts at Actions.Count + 1, not at 1, so with three actions the first try is
        // number 4. A gap below that number is never reused, unlike FirstFreeName.
        var number = model.Actions.Count + 1;
        string name;
        do name = text["Structure_NewAction", number++];
        // Only the plain names are compared, ignoring case, with no identifier conversion, so this
        // check is looser than the one for other item kinds.
        while (model.Actions.Any(action =>
            string.Equals(action.Name, name, StringComparison.OrdinalIgnoreCase)));
        return name;
    }
}
