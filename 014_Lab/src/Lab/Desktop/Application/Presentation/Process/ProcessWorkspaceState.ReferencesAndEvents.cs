/*
 * Handles the knock-on effects of editing process models: removing references to a deleted action
 * or channel, finding other units that write the same source key, reacting to change events and
 * moving or declaring folders. The static purge methods change the given model's collections in
 * place. Instance members read or replace the shared `_models` list only inside a `_treeGate`
 * scope, rebuild the tree while holding it, and call `Raise` after leaving it. Folder operations
 * normalize the path first and turn station lock refusals into a report instead of an exception.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed partial class ProcessWorkspaceState : ObservableState, IDisposable
{
    /// <summary>Removes every procedure step that runs the given action.</summary>
    public static void PurgeActionReferences(ProcessModel model, Guid actionId)
    {
        ArgumentNullException.ThrowIfNull(model);
        foreach (var procedure in model.Procedures)
        {
            // `ToList` takes a snapshot of the matches before any removal, because removing from
            // the collection while the lazy `Where` query is still enumerating it would break the
            // enumeration.
            foreach (var step in procedure.Actions.Where(s => s.ActionId == actionId).ToList())
            {
                procedure.Actions.Remove(step);
            }
        }
    }

    /// <summary>Removes or clears every reference to the given channel across the model's
    /// datalogs, recipes, unit bindings, evaluations and alias sets.</summary>
    public static void PurgeChannelReferences(ProcessModel model, Guid channelId)
    {
        foreach (var datalog in model.Datalogs)
        {
            foreach (var channel in datalog.Channels.Where(c => c.ChannelId == channelId).ToList())
            {
                datalog.Channels.Remove(channel);
            }
        }

        foreach (var recipe in model.Recipes)
        {
            foreach (var setpoint in recipe.Setpoints.Where(s => s.ChannelId == channelId).ToList())
            {
                recipe.Setpoints.Remove(setpoint);
            }

            foreach (var segment in recipe.Segments)
            {
                foreach (var target in segment.Targets.Where(t => t.ChannelId == channelId).ToList())
                {
                    segment.Targets.Remove(target);
                }
            }
        }

        foreach (var unit in model.Units)
        {
            foreach (var binding in unit.Bindings.Where(b => b.ChannelId == channelId).ToList())
            {
                unit.Bindings.Remove(binding);
            }
        }

        foreach (var evaluation in model.Evaluations)
        {
            // Criteria measured on the deleted channel are removed outright, while criteria that
            // only compare against it stay and lose the reference.
            foreach (var criterion in evaluation.Criteria.Where(c => c.ChannelId == channelId).ToList())
            {
                evaluation.Criteria.Remove(criterion);
            }

            // No snapshot is needed here because the loop only sets a property and leaves the
            // collection unchanged; it runs after the removal, so only surviving criteria are
            // cleared.
            foreach (var criterion in evaluation.Criteria.Where(c => c.ReferenceChannelId == channelId))
            {
                criterion.ReferenceChannelId = null;
            }
        }

        foreach (var aliasSet in model.AliasSets)
        {
            foreach (var entry in aliasSet.Entries.Where(e => e.ChannelId == channelId).ToList())
            {
                aliasSet.Entries.Remove(entry);
            }
        }
    }

    /// <summary>Whether the unit belongs to this very model instance in the current tree.</summary>
    internal bool OwnsAggregate(ProcessModel model, Unit unit)
    {
        using (_treeGate.EnterScope())
        {
            // The model is matched by reference, not by Id, so a separate copy with the same Id
            // yields false even if it holds the unit.
            var owner = _models.FirstOrDefault(candidate => ReferenceEquals(candidate, model));
            return owner is not null && owner.Units.Any(candidate => ReferenceEquals(candidate, unit));
        }
    }

    internal string? ComputeSharedWriters(BindingRow row, Unit currentUnit)
    {
        // Only a writable role with a bound source key can conflict, so other rows return null
        // without taking the lock.
        if (!row.Role.IsWritable() || row.Binding?.SourceKey is not { } sourceKey)
        {
            return null;
        }

        using (_treeGate.EnterScope())
        {
            return SharedWriters(_models, currentUnit, sourceKey);
        }
    }

    /// <summary>Lists the other units that write the same source key, qualified by model name
    /// when they live in a different model; <c>null</c> when there are none.</summary>
    public static string? SharedWriters(IReadOnlyList<ProcessModel> models, Unit currentUnit, string sourceKey)
    {
        var writers = new List<string>();
        foreach (var model in models)
        {
            // This decides the label format. For example, if the current unit is in model A, a
            // writer "Pump" in A is listed as "Pump", a writer "Mixer" in model B as "B · Mixer",
            // and the result is "Pump, B · Mixer".
            bool sameModel = model.Units.Contains(currentUnit);
            foreach (var unit in model.Units)
            {
                if (ReferenceEquals(unit, currentUnit))
                {
                    continue;
                }

                // A binding counts only when its channel is found in the same model and that
                // channel's role is writable; bindings whose channel isn't found are ignored.
                if (unit.Bindings.Any(b => b.SourceKey == sourceKey
                    && model.FindChannel(b.ChannelId) is { } channel
                    && channel.Role.IsWritable()))
                {
                    writers.Add(sameModel ? unit.Name : model.Name + " · " + unit.Name);
                }
            }
        }

        return writers.Count > 0 ? string.Join(", ", writers) : null;
    }

    /// <summary>
    /// These three handlers only notify observers; they don't change any state.
    /// </summary>
    private void OnRunStateChanged(object? sender, Guid sessionId) => Raise();

    private void OnProductivityChanged(object? sender, Guid unitId) => Raise();

    private void OnAutomationChanged(object? sender, Guid unitId) => Raise();

    private void OnModelsChanged(object? sender, ProcessModel? saved)
    {
        // The refreshed copy is looked up in the procedure cache before the lock is taken.
        var refreshed = saved is null
            ? null
            : _procedures.GetCachedModels().FirstOrDefault(model => model.Id == saved.Id);
        bool known = false;
        using (_treeGate.EnterScope())
        {
            if (saved is not null)
            {
                int index = _models.FindIndex(model => model.Id == saved.Id);
                if (index >= 0)
                {
                    known = true;
                    // The entry is replaced and the tree rebuilt only when the held instance
                    // differs from the saved one and the cache has a copy.
                    if (!ReferenceEquals(_models[index], saved) && refreshed is not null)
                    {
                        _models[index] = refreshed;
                        RebuildTree();
                    }
                }
            }
        }

        // A model already in the list only triggers a notification; a null or unknown model
        // triggers a full reload, whose task isn't awaited here.
        if (known)
        {
            Raise();
            return;
        }

        LoadAsync();
    }

    /// <summary>Declares a folder for the given category, then refreshes the declared folders
    /// and rebuilds that part of the tree.</summary>
    public async Task<bool> DeclareFolderAsync(ProcessNodeKind category, string? folderPath, IStationMutationBoundary? connection)
    {
        // A rejected path, or one that normalizes to null, returns false with no message.
        if (!ProcessFolderPath.TryNormalize(folderPath, out var normalized) || normalized is null)
        {
            return false;
        }

        try
        {
            // Only lock and read-only refusals are caught; they are reported, using localized text
            // or else the exception message, and return false, while any other exception
            // propagates.
            connection?.ThrowIfMutationBlocked();
            await _declaredFolders.DeclareAsync(AreaOf(category), null, normalized, CancellationToken.None);
        }
        catch (Exception ex) when (ex is EngineeringLockedException or StationReadOnlyException)
        {
            Report(StationLockRefusalText.Of(ex, _vocabulary) ?? ex.Message, true);
            return false;
        }

        // The refresh and the rebuild happen only after a successful declare, and only the tree
        // part for this category is rebuilt under the lock.
        await RefreshDeclaredFoldersAsync();
        using (_treeGate.EnterScope())
        {
            RebuildFor(category);
        }

        Raise();
        return true;
    }

    /// <summary>Moves a model into another folder, restoring its previous folder when the save fails.</summary>
    public async Task<bool> MoveModelAsync(ProcessModel model, string? folderPath, IStationMutationBoundary? connection)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!ProcessFolderPath.TryNormalize(folderPath, out var normalized))
        {
            // Every normalization failure is reported with the folder-too-deep message.
            Report(_text["Structure_FolderTooDeep"], true);
            return false;
        }

        // Null and empty folders compare as equal, so moving a model to its current folder
        // succeeds without saving.
        if (ProcessFolderPath.Comparer.Equals(model.FolderPath ?? string.Empty, normalized ?? string.Empty))
        {
            return true;
        }

        var previousFolderPath = model.FolderPath;
        // The model is changed before the save, so a failed save has to restore the previous
        // folder below.
        model.FolderPath = normalized;
        if (await TrySaveModelAsync(model, connection))
        {
            return true;
        }

        // The previous folder is restored so the in-memory model doesn't keep a folder that wasn't
        // saved.
        model.FolderPath = previousFolderPath;
        return false;
    }
}
