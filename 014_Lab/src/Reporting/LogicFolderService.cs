/*
 * Manages the folders that group the logic items (variables, alarms, actions and triggers) within
 * each section. It creates, renames, moves and deletes folders, and moves items between folders.
 * Each public method wraps a private worker in the configuration mutation gate, and each worker
 * also holds this instance's own semaphore for its whole run. Renames and moves of folders, and
 * folder deletion, produce address rename rules for the Variables and Alarms sections.
 * ApplyWithReferencesAsync rewrites the textual references first, then applies the change, and
 * undoes both if the change fails. Folder and item state is read from the logic runtime, and every
 * folder save or delete notifies the runtime afterwards.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Reporting;

internal sealed class LogicFolderService : ILogicFolderService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogicRuntime logic;
    private readonly IVariableService variables;
    private readonly IAlarmService alarms;
    private readonly IActionService actions;
    private readonly ITriggerService triggers;
    private readonly ReferenceRewriter references;
    private readonly ConfigurationMutationGate configurationMutations;
    private readonly IStringLocalizer<LogicStrings> localizer;
    /// <summary>
    /// Single-permit semaphore. CreateAsync, MutateAsync, DeleteAsync and MoveAsync each wait on it
    /// and release it in finally, so within this instance only one of them runs at a time, even
    /// across their awaited saves.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public LogicFolderService(IServiceScopeFactory scopeFactory, ILogicRuntime logic, IVariableService variables, IAlarmService alarms, IActionService actions, ITriggerService triggers, ReferenceRewriter references, ConfigurationMutationGate configurationMutations, IStringLocalizer<LogicStrings> text)
    {
        this.scopeFactory = scopeFactory;
        this.logic = logic;
        this.variables = variables;
        this.alarms = alarms;
        this.actions = actions;
        this.triggers = triggers;
        this.references = references;
        this.configurationMutations = configurationMutations;
        this.localizer = text;
    }

    /// <summary>
    /// Creation goes through RunSerializedAsync, while the rename, move and delete entry points use
    /// RunAsync.
    /// </summary>
    public Task<LogicFolder> CreateFolderAsync(LogicSection section, string name, Guid? parentId = null, Guid? id = null, CancellationToken cancellationToken = default) => configurationMutations.RunSerializedAsync(() => CreateAsync(section, name, parentId, id, cancellationToken), cancellationToken);

    private async Task<LogicFolder> CreateAsync(LogicSection section, string name, Guid? parentId, Guid? id, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            LogicFolder created = new()
            {
                Section = section,
                Name = ValidationRules.ValidateConfigurationName(name, "Folder"),
                ParentId = parentId
            };

            // Without an explicit id, the folder keeps whatever Id LogicFolder assigns itself.
            if (id is Guid assigned)
            {
                created.Id = assigned;
            }

            // Creating a folder builds no rename rules, so the folder is saved directly without
            // going through ApplyWithReferencesAsync.
            ValidationRules.ValidateLogicFolder(created, logic.Folders, SiblingsFor(section));
            await SaveAsync(created, cancellationToken);
            // SaveAsync has already notified the runtime, so the runtime's own instance is
            // returned when it can be resolved, and the local object is returned otherwise.
            return logic.ResolveFolderById(created.Id) ?? created;
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<int> RenameFolderAsync(Guid id, string newName, CancellationToken cancellationToken = default) => configurationMutations.RunAsync(() => MutateAsync(id, newName, null, false, cancellationToken), cancellationToken);

    /// <summary>
    /// moveChanged is needed because a null newParentId means "move to the section root", so null
    /// alone cannot signal "leave the parent as is". Rename passes false for it.
    /// </summary>
    public Task<int> MoveFolderAsync(Guid id, Guid? newParentId, CancellationToken cancellationToken = default) => configurationMutations.RunAsync(() => MutateAsync(id, null, newParentId, true, cancellationToken), cancellationToken);

    private async Task<int> MutateAsync(Guid id, string? newName, Guid? newParentId, bool moveChanged, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            LogicFolder folder = logic.ResolveFolderById(id) ?? throw new InvalidOperationException((string)localizer["Folder_Gone"]);
            // Edits happen on a detached copy, so the runtime's folder stays untouched until
            // validation passes and the save succeeds.
            LogicFolder changed = folder.CreateDetachedCopy();

            if (newName != null)
            {
                changed.Name = ValidationRules.ValidateConfigurationName(newName, "Folder");
            }

            if (moveChanged)
            {
                changed.ParentId = newParentId;
            }

            // Nothing is saved and 0 is returned when the name and parent are unchanged. The
            // comparison is ordinal, so renaming "pumps" to "Pumps" still counts as a change.
            if (string.Equals(changed.Name, folder.Name, StringComparison.Ordinal) && changed.ParentId == folder.ParentId)
            {
                return 0;
            }

            ValidationRules.ValidateLogicFolder(changed, logic.Folders, SiblingsFor(folder.Section));
            // The rules are computed from the runtime tree before the save, so the old path still
            // reflects the folder's current location.
            IReadOnlyList<TagRenameRule> rules = FolderChangeRules(folder, changed.Name, changed.ParentId);
            // A second copy of the unchanged folder serves as the compensation, which saves the
            // old name and parent back if the change fails.
            LogicFolder original = folder.CreateDetachedCopy();
            return await ApplyWithReferencesAsync(rules, token => SaveAsync(changed, token), token => SaveAsync(original, token), cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<int> DeleteFolderAsync(Guid id, CancellationToken cancellationToken = default) => configurationMutations.RunAsync(() => DeleteAsync(id, cancellationToken), cancellationToken);

    private async Task<int> DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            LogicFolder folder = logic.ResolveFolderById(id) ?? throw new InvalidOperationException((string)localizer["Folder_Gone"]);
            LogicSection section = folder.Section;
            Guid? parent = folder.ParentId;
            // The direct child folders and the items of the deleted folder are re-parented to its
            // parent, not deleted.
            IReadOnlyList<LogicFolder> childFolders = LogicFolderPath.ChildrenOf(logic.Folders, section, folder.Id);
            (Guid Id, string Name, Guid? FolderId)[] items = SiblingsFor(section).Where(item => item.FolderId == folder.Id).ToArray();
            // The folder's children and items move up to its parent, so their names must stay unique there.
            EnsureNoConflict(section, parent, folder.Id, [.. childFolders.Select(child => (child.Id, child.Name)), .. items.Select(item => (item.Id, item.Name))]);
            // For example, deleting Plant.Pumps under Plant maps Variables.Plant.Pumps to
            // Variables.Plant.
            IReadOnlyList<TagRenameRule> rules = FolderDeletionRules(folder, parent);
            Guid[] itemIds = items.Select(item => item.Id).ToArray();
            // Two separate copy sets are taken: movedChildren get the new parent below, while
            // originalChildren keep the old ParentId for compensation.
            LogicFolder[] movedChildren = childFolders.Select(child => child.CreateDetachedCopy()).ToArray();
            LogicFolder[] originalChildren = childFolders.Select(child => child.CreateDetachedCopy()).ToArray();

            foreach (LogicFolder child in movedChildren)
            {
                child.ParentId = parent;
            }

            return await ApplyWithReferencesAsync(
                rules,
                async token =>
                {
                    // The folder record is deleted first, then its items are moved up, then its
                    // child folders are saved under the new parent. The compensation restores the
                    // folder before its children and items point back at it.
                    await DeleteFolderRecordAsync(folder.Id, token);

                    foreach (Guid itemId in itemIds)
                    {
                        await MoveItemToFolderAsync(section, itemId, parent, token);
                    }

                    foreach (LogicFolder child in movedChildren)
                    {
                        await SaveAsync(child, token);
                    }
                },
                async token =>
                {
                    // The folder variable still holds the runtime object resolved before deletion,
                    // so a fresh copy of it recreates the record with the same Id.
                    await SaveAsync(folder.CreateDetachedCopy(), token);

                    foreach (LogicFolder child in originalChildren)
                    {
                        await SaveAsync(child, token);
                    }

                    foreach (Guid itemId in itemIds)
                    {
                        await MoveItemToFolderAsync(section, itemId, folder.Id, token);
                    }
                },
                cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<int> MoveItemAsync(LogicSection section, Guid id, Guid? folderId, CancellationToken cancellationToken = default) => configurationMutations.RunAsync(() => MoveAsync(section, id, folderId, cancellationToken), cancellationToken);

    private async Task<int> MoveAsync(LogicSection section, Guid id, Guid? folderId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            (Guid Id, string Name, Guid? FolderId) moving = SiblingsFor(section).FirstOrDefault(item => item.Id == id);

            // FirstOrDefault on a value tuple yields (Guid.Empty, null, null) when no item
            // matches, and this check detects that default.
            if (moving.Id == Guid.Empty && moving.Name == null && moving.FolderId is null)
            {
                throw new InvalidOperationException((string)localizer["Item_Gone"]);
            }

            // An item already in the target folder returns 0 with nothing saved. A null folderId
            // means the section root.
            if (moving.FolderId == folderId)
            {
                return 0;
            }

            // A destination folder must exist and belong to the same section. A null destination
            // skips this check.
            if (folderId is Guid folderWithinSection && (logic.ResolveFolderById(folderWithinSection) ?? throw new InvalidOperationException((string)localizer["Folder_DestinationGone"])).Section != section)
            {
                throw new InvalidOperationException((string)localizer["Folder_SectionMismatch"]);
            }

            ValidationRules.EnsureUniqueLogicName(moving.Id, moving.Name, section, folderId, logic.Folders, SiblingsFor(section), section.ToString());
            Guid? originalFolderId = moving.FolderId;
            IReadOnlyList<TagRenameRule> rules = ItemMoveRules(section, moving.Name, originalFolderId, folderId);
            // The compensation moves the item back to the folder captured before the change.
            return await ApplyWithReferencesAsync(rules, token => MoveItemToFolderAsync(section, id, folderId, token), token => MoveItemToFolderAsync(section, id, originalFolderId, token), cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Holds the runtime's configuration mutation lease for the whole operation. References are
    /// rewritten first, then the change runs. If the change fails after the rewrite, the
    /// compensation runs, and the plan's rollback is always attempted. When any restore step fails,
    /// an AggregateException carries the original error first, followed by each restore failure.
    /// Otherwise the original exception is rethrown unchanged. On success, the plan's Count is
    /// returned.
    /// </summary>
    private async Task<int> ApplyWithReferencesAsync(IReadOnlyList<TagRenameRule> rules, Func<CancellationToken, Task> change, Func<CancellationToken, Task> compensation, CancellationToken cancellationToken)
    {
        await using IAsyncDisposable lease = await logic.AcquireConfigurationMutationLeaseAsync(cancellationToken);
        AddressReferencePlan plan = await references.PlanRewriteAsync(rules, cancellationToken, null, true);
        bool referencesApplied = false;

        try
        {
            await plan.Apply(cancellationToken);
            referencesApplied = true;
            await change(cancellationToken);
        }
        catch (Exception error)
        {
            List<Exception> restoration = new();
            // If plan.Apply itself threw, the change never started, so only the rollback is
            // needed.
            if (referencesApplied)
            {
                await TryAsync(compensation, "the moved Logic items", restoration);
            }

            await TryAsync(plan.Rollback, "textual references", restoration);

            if (restoration.Count > 0)
            {
                throw new AggregateException((string)localizer["Folder_ChangeNotCompensated"], new[] { error }.Concat(restoration));
            }

            throw;
        }

        return plan.Count;
    }

    /// <summary>
    /// Only Variables and Alarms map to a tag address root. Every other section gets empty rule
    /// lists, so its changes rewrite no references.
    /// </summary>
    private static LogicRoot? RootOf(LogicSection section) => section switch
    {
        LogicSection.Variables => LogicRoot.Variables,
        LogicSection.Alarms => LogicRoot.Alarms,
        _ => null
    };

    /// <summary>
    /// Example: renaming folder Pumps under Plant to Motors gives Plant.Pumps before and
    /// Plant.Motors after, which produces the rule Variables.Plant.Pumps to Variables.Plant.Motors.
    /// A move to the root leaves only the new name segment after the root.
    /// </summary>
    private IReadOnlyList<TagRenameRule> FolderChangeRules(LogicFolder folder, string name, Guid? parentId)
    {
        if (RootOf(folder.Section) is not LogicRoot root)
        {
            return [];
        }

        IReadOnlyList<LogicFolder> folders = logic.Folders;
        string before = string.Join('.', LogicFolderPath.Segments(folders, folder.Id));
        IReadOnlyList<string> parentSegments = LogicFolderPath.Segments(folders, parentId);
        string[] afterSegments = [.. parentSegments, TagAddressing.Segment(name)];
        string after = string.Join('.', afterSegments);

        // When the paths are identical, no rule is produced and the reference plan has nothing to
        // rewrite.
        if (!string.Equals(before, after, StringComparison.Ordinal))
        {
            return [new TagRenameRule($"{root}.{before}", $"{root}.{after}")];
        }

        return [];
    }

    private IReadOnlyList<TagRenameRule> FolderDeletionRules(LogicFolder folder, Guid? parentId)
    {
        if (RootOf(folder.Section) is not LogicRoot root)
        {
            return [];
        }

        IReadOnlyList<LogicFolder> folders = logic.Folders;
        string before = string.Join('.', LogicFolderPath.Segments(folders, folder.Id));
        IReadOnlyList<string> parentSegments = LogicFolderPath.Segments(folders, parentId);
        // When the parent is the section root, the folder's path collapses to the root alone, such
        // as "Variables".
        string after = parentSegments.Count == 0 ? root.ToString() : $"{root}.{string.Join('.', parentSegments)}";
        return [new TagRenameRule($"{root}.{before}", after)];
    }

    /// <summary>
    /// Builds the rule for moving one item. For example, Speed moving from Plant to the root maps
    /// Variables.Plant.Speed to Variables.Speed.
    /// </summary>
    private IReadOnlyList<TagRenameRule> ItemMoveRules(LogicSection section, string name, Guid? fromFolderId, Guid? toFolderId)
    {
        if (RootOf(section) is not LogicRoot root)
        {
            return [];
        }

        IReadOnlyList<LogicFolder> folders = logic.Folders;
        string segment = TagAddressing.Segment(name);
        string before = Address(root, LogicFolderPath.Segments(folders, fromFolderId), segment);
        string after = Address(root, LogicFolderPath.Segments(folders, toFolderId), segment);

        if (!string.Equals(before, after, StringComparison.Ordinal))
        {
            return [new TagRenameRule(before, after)];
        }

        return [];
    }

    /// <summary>
    /// Joins the root, the folder segments and the item segment with dots. The folder part is left
    /// out when there are no segments, giving, for example, "Alarms.High".
    /// </summary>
    private static string Address(LogicRoot root, IReadOnlyList<string> folderSegments, string segment)
    {
        if (folderSegments.Count != 0)
        {
            return $"{root}.{string.Join('.', folderSegments)}.{segment}";
        }

        return $"{root}.{segment}";
    }

    /// <summary>
    /// Re-reads the item from the runtime on every call, so the compensation acts on current state.
    /// Any section other than Variables, Alarms or Actions is treated as Triggers. Alarms are saved
    /// through SaveReferenceRewriteAsync, while the other sections use their regular save methods.
    /// </summary>
    private Task MoveItemToFolderAsync(LogicSection section, Guid id, Guid? folderId, CancellationToken cancellationToken)
    {
        switch (section)
        {
            case LogicSection.Variables:
                VariableDefinition variable = (logic.Variables.FirstOrDefault(candidate => candidate.Id == id) ?? throw new InvalidOperationException((string)localizer["Item_Gone"])).CreateDetachedCopy();
                variable.FolderId = folderId;
                return variables.SaveVariableAsync(variable, cancellationToken);
            case LogicSection.Alarms:
                AlarmDefinition alarm = (logic.Alarms.FirstOrDefault(candidate => candidate.Id == id) ?? throw new InvalidOperationException((string)localizer["Item_Gone"])).CreateDetachedCopy();
                alarm.FolderId = folderId;
                return alarms.SaveReferenceRewriteAsync(alarm, cancellationToken);
            case LogicSection.Actions:
                ActionDefinition action = (logic.Actions.FirstOrDefault(candidate => candidate.Id == id) ?? throw new InvalidOperationException((string)localizer["Item_Gone"])).CreateDetachedCopy();
                action.FolderId = folderId;
                return actions.SaveActionAsync(action, cancellationToken);
            default:
                TriggerDefinition trigger = (logic.Triggers.FirstOrDefault(candidate => candidate.Id == id) ?? throw new InvalidOperationException((string)localizer["Item_Gone"])).CreateDetachedCopy();
                trigger.FolderId = folderId;
                return triggers.SaveTriggerAsync(trigger, cancellationToken);
        }
    }

    /// <summary>
    /// Each save resolves the repository from its own async scope, which is disposed after the
    /// save. The runtime is notified only after the repository save completes, so later
    /// ResolveFolderById calls see the change.
    /// </summary>
    private async Task SaveAsync(LogicFolder folder, CancellationToken cancellationToken)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        ILogicFolderRepository repository = scope.ServiceProvider.GetRequiredService<ILogicFolderRepository>();
        await folder.SaveAsync(repository, cancellationToken);
        logic.NotifyFolderSaved(folder);
    }

    /// <summary>
    /// Mirrors SaveAsync for deletion, removing the record through a scoped repository and then
    /// telling the runtime.
    /// </summary>
    private async Task DeleteFolderRecordAsync(Guid id, CancellationToken cancellationToken)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        ILogicFolderRepository repository = scope.ServiceProvider.GetRequiredService<ILogicFolderRepository>();
        await LogicFolder.DeleteAsync(id, repository, cancellationToken);
        logic.NotifyFolderDeleted(id);
    }

    /// <summary>
    /// Builds a snapshot of (Id, Name, FolderId) for every item in the section. The default arm
    /// reads Triggers, matching MoveItemToFolderAsync.
    /// </summary>
    private IReadOnlyList<(Guid Id, string Name, Guid? FolderId)> SiblingsFor(LogicSection section) => section switch
    {
        LogicSection.Variables => [.. logic.Variables.Select(candidate => (candidate.Id, candidate.Name, candidate.FolderId))],
        LogicSection.Alarms => [.. logic.Alarms.Select(candidate => (candidate.Id, candidate.Name, candidate.FolderId))],
        LogicSection.Actions => [.. logic.Actions.Select(candidate => (candidate.Id, candidate.Name, candidate.FolderId))],
        _ => [.. logic.Triggers.Select(candidate => (candidate.Id, candidate.Name, candidate.FolderId))]
    };

    /// <summary>
    /// Collects the names of the folders and items already in the parent, excluding the folder
    /// being deleted, keyed by address segment and compared case-insensitively. Each moved name is
    /// then checked against these and added in turn. For example, an item Speed in the parent and a
    /// child folder speed in the deleted folder are refused when their segments match ignoring
    /// case.
    /// </summary>
    private void EnsureNoConflict(LogicSection section, Guid? parent, Guid ignore, IReadOnlyList<(Guid Id, string Name)> moved)
    {
        Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);

        foreach (LogicFolder sibling in LogicFolderPath.ChildrenOf(logic.Folders, section, parent).Where(candidate => candidate.Id != ignore))
        {
            names[TagAddressing.Segment(sibling.Name)] = sibling.Name;
        }

        foreach ((Guid Id, string Name, Guid? FolderId) sibling in SiblingsFor(section).Where(candidate => candidate.FolderId == parent))
        {
            names[TagAddressing.Segment(sibling.Name)] = sibling.Name;
        }

        // Check all moved names together because they may collide with each other.
        foreach ((Guid Id, string Name) replica in moved)
        {
            string segment = TagAddressing.Segment(replica.Name);

            if (names.TryGetValue(segment, out string? existing))
            {
                throw new ConfigurationNameException(ConfigurationNameRefusal.For(ConfigurationNameRefusalReason.SegmentTaken, "Folder", replica.Name, existing, segment));
            }

            names[segment] = replica.Name;
        }
    }

    /// <summary>
    /// Runs the restore step with CancellationToken.None, so a cancelled caller token cannot
    /// abandon the restoration. Failures are recorded rather than thrown, so both the compensation
    /// and the rollback are always attempted.
    /// </summary>
    private static async Task TryAsync(Func<CancellationToken, Task> action, string name, ICollection<Exception> restoration)
    {
        try
        {
            await action(CancellationToken.None);
        }
        catch (Exception error)
        {
            restoration.Add(new InvalidOperationException("Could not restore " + name + ".", error));
        }
    }
}
