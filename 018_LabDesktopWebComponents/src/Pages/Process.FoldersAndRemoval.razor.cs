using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Process : ObservingComponent, IAsyncDisposable
{
    /// <summary>The context menu of one folder node: create a leaf or a subfolder in it, rename it or remove it.
    /// Every entry is disabled while managing is blocked; null when the node is filed under no category.</summary>
    private RenderFragment? BuildFolderMenu(ProcessNode node)
    {
        // Nodes filed under no category get no folder menu at all.
        if (FilingOf(node) is not (var category, var path))
        {
            return null;
        }

        var (glyph, label) = CreateVerbOf(category, L);
        var create = CreateCommandOf(category);
        var into = path;
        // Subfolders are allowed only above depth 2. A folder at depth 2 or deeper gets a disabled
        // New Folder entry.
        var nests = ProcessFolderPath.Depth(into) < 2;
        return builder =>
        {
            AddItem(builder, glyph, label, false, () => create(into), disabled: ManageBlockReason is not null, tooltip: ManageBlockReason);
            // When both apply, the manage block reason takes precedence over the depth refusal in
            // the tooltip.
            AddItem(builder, NodeGlyphs.Folder, L["Menu_NewFolder"], false, () => NewFolderAsync(category, into), disabled: ManageBlockReason is not null || !nests, tooltip: ManageBlockReason ?? (nests ? null : L["Refusal_FolderDepth"].Value));
            MenuContent.Separator(builder);
            AddItem(builder, RenameGlyph, L["Verb_RenameFolder"], false, () => StartFolderRename(node), disabled: ManageBlockReason is not null, tooltip: ManageBlockReason);
            AddItem(builder, DeleteGlyph, L["Verb_RemoveFolder"], true, () => RemoveFolderAsync(node), disabled: ManageBlockReason is not null, tooltip: ManageBlockReason);
        };
    }

    /// <summary>The category the selected folder node is filed under, or null when no folder is selected.</summary>
    private ProcessNodeKind? SelectedFolderCategory =>
        _selected is { Kind: ProcessNodeKind.ConfigurationFolder } folder && FilingOf(folder) is var (category, _) ? category : null;

    /// <summary>The create verb's label for <see cref="SelectedFolderCategory"/>.</summary>
    private string SelectedFolderCreateLabel =>
        L[SelectedFolderCategory switch { ProcessNodeKind.Report => "Verb_Report", ProcessNodeKind.LabelTemplate => "Verb_Label", _ => "Verb_Model" }];

    /// <summary>The subtitle for <see cref="SelectedFolderCategory"/>.</summary>
    private string SelectedFolderSub =>
        L[SelectedFolderCategory switch { ProcessNodeKind.Report => "Folder_ReportsSub", ProcessNodeKind.LabelTemplate => "Folder_LabelsSub", _ => "Folder_ModelsSub" }];

    /// <summary>Whether another folder may be nested beneath the selected folder.</summary>
    private bool CanNestInSelectedFolder =>
        _selected is { Kind: ProcessNodeKind.ConfigurationFolder } folder &&
        ProcessFolderPath.Depth(folder.FolderPath!) < 2;

    /// <summary>Why no folder may be nested beneath the selected folder, or null.</summary>
    private string? FolderNestBlockReason => CanNestInSelectedFolder ? null : L["Refusal_FolderDepth"].Value;

    /// <summary>Creates a new leaf of the selected folder's category inside that folder.</summary>
    private Task NewInSelectedFolderAsync() =>
        SelectedFolderCategory is { } category && _selected is { } folder ? CreateCommandOf(category)(folder.FolderPath!) : Task.CompletedTask;

    /// <summary>Creates a subfolder beneath the selected folder, when nesting is allowed.</summary>
    private Task NewFolderInSelectedFolderAsync() =>
        SelectedFolderCategory is { } category && _selected is { } folder && CanNestInSelectedFolder ? NewFolderAsync(category, folder.FolderPath!) : Task.CompletedTask;

    /// <summary>Removes one leaf held by a folder through the delete verb of its own kind.</summary>
    private Task RemoveFolderChildAsync(ProcessNode node) => node.Kind switch
    {
        ProcessNodeKind.ConfigurationModel => DeleteModelNodeAsync(node),
        ProcessNodeKind.ReportTemplate => DeleteTemplateAsync(node.Report!),
        ProcessNodeKind.Label => DeleteLabelTemplateAsync(node.Label!),
        _ => Task.CompletedTask,
    };

    /// <summary>The glyph and label of the create verb for one category.</summary>
    private static (string Glyph, string Label) CreateVerbOf(ProcessNodeKind category, IStringLocalizer text) => category switch
    {
        ProcessNodeKind.Report => (NodeGlyphs.Report, text["Menu_NewReport"].Value),
        ProcessNodeKind.LabelTemplate => (NodeGlyphs.LabelTemplate, text["Menu_NewLabel"].Value),
        _ => (NodeGlyphs.Model, text["Menu_NewModel"].Value),
    };

    /// <summary>The command that creates a new leaf of one category inside a given folder.</summary>
    private Func<string, Task> CreateCommandOf(ProcessNodeKind category) => category switch
    {
        ProcessNodeKind.Report => NewTemplateInAsync,
        ProcessNodeKind.LabelTemplate => NewLabelTemplateInAsync,
        _ => NewModelInAsync,
    };

    /// <summary>Declares a new folder under <paramref name="parent"/>, lets <paramref name="move"/> place anything
    /// into it, then expands the tree to it and starts renaming it. Does nothing while managing is blocked.</summary>
    private async Task NewFolderAsync(ProcessNodeKind category, string? parent = null, Func<string, Task>? move = null)
    {
        // Stops silently when managing is blocked, when no unique path is available, or when the
        // workspace refuses the declaration. In those cases nothing is moved and no rename starts.
        if (ManageBlockReason is not null || Workspace.UniqueFolderPath(category, parent) is not { } path ||
            !await Workspace.DeclareFolderAsync(category, path, StationMutations))
        {
            return;
        }

        // The move runs after the folder exists and before the tree is searched, so moved items
        // are already inside the folder when it is expanded.
        if (move is not null)
        {
            await move(path);
        }

        // Renaming starts only if the new folder shows up in the tree.
        if (Workspace.FindFolderNode(category, path) is { } folder)
        {
            ExpandTo(Workspace.Roots, folder);
            _renamingCategory = category;
            _renamingFolder = folder;
        }
    }

    /// <summary>Starts renaming a folder node in place, unless managing is blocked.</summary>
    private Task StartFolderRename(ProcessNode node)
    {
        // Ignored if the node is not filed or managing is blocked; no rename state is set.
        if (FilingOf(node) is ({ } category, _) && ManageBlockReason is null)
        {
            _renamingCategory = category;
            _renamingFolder = node;
        }

        return Task.CompletedTask;
    }

    /// <summary>Ends a folder rename without saving.</summary>
    private void CancelFolderRename() => _renamingFolder = null;

    /// <summary>
    /// Removes a folder and everything it holds after confirmation, then lands on its nearest remaining parent.
    /// </summary>
    private async Task RemoveFolderAsync(ProcessNode node)
    {
        if (FilingOf(node) is not ({ } category, _) || node.FolderPath is not { } path || ManageBlockReason is not null)
        {
            return;
        }

        var held = Workspace.CountInFolder(category, path);
        // An empty folder (held == 0) gets the generic message. One item uses the singular key and
        // two or more use the plural key, with the count passed to the localized text.
        var (title, message) = (L["Verb_RemoveFolder"], held == 0
            ? L["Confirm_RemoveFolder", node.Name]
            : L[RemoveFolderKey(category, held), node.Name, held]);
        if (!await _confirm.ConfirmAsync(title, message))
        {
            return;
        }

        // The parent chain is captured before removal, because the folder node is gone from the
        // tree afterwards and its parents could no longer be found.
        var parents = this.ParentsOf(node);
        // Lands on a parent only when the workspace reports that the folder was removed.
        if (await Workspace.RemoveFolderAsync(category, path, StationMutations))
        {
            await LandOnParentAsync(parents);
        }
    }

    /// <summary>
    /// The confirmation message key for removing a non-empty folder of one category, singular or plural.
    /// </summary>
    internal static string RemoveFolderKey(ProcessNodeKind category, int held) => category switch
    {
        ProcessNodeKind.Report => held == 1 ? "Confirm_RemoveReportsFolderOne" : "Confirm_RemoveReportsFolderMany",
        ProcessNodeKind.LabelTemplate => held == 1 ? "Confirm_RemoveLabelsFolderOne" : "Confirm_RemoveLabelsFolderMany",
        _ => held == 1 ? "Confirm_RemoveModelsFolderOne" : "Confirm_RemoveModelsFolderMany",
    };

    private void AddItem(RenderTreeBuilder builder, string glyph, string label, bool danger, Func<Task> onClick, bool disabled = false, string? tooltip = null) =>
        MenuContent.Item(builder, this, glyph, label, onClick, danger, disabled, tooltip);

    private async Task CopySelectedModelAsync()
    {
        if (_selected is not { Kind: ProcessNodeKind.ConfigurationModel } node)
        {
            return;
        }

        // Copying reports the block reason as an error in the feed, while the folder menu shows
        // the same reason as a disabled entry.
        if (ManageBlockReason is { } blocked)
        {
            Feed.Report(blocked, true);
            return;
        }

        // A null result means no copy was made, so the selection and the feed stay untouched.
        if (await Workspace.CopyModelAsync(node.Model, StationMutations) is { } copy)
        {
            await LandOnAsync(copy);
            Feed.Report(L["Feed_ModelCopied", node.Model.Name, copy.Name], false);
        }
    }

    private Task DeleteModelAsync() => _selected is { Kind: ProcessNodeKind.ConfigurationModel } node ? DeleteModelNodeAsync(node) : Task.CompletedTask;

    private async Task DeleteModelNodeAsync(ProcessNode node)
    {
        if (!await _confirm.ConfirmAsync(L["Verb_DeleteModel"], ConfirmDialog.DeleteMessage(node.Model.Name, L["Confirm_DeleteModelBody"], SharedText)))
        {
            return;
        }

        // The parents are captured before deletion, while the node is still in the tree.
        var parents = this.ParentsOf(node);
        await Workspace.DeleteModelAsync(node.Model, StationMutations);
        // Lands on a parent only if the model is really gone. If the deletion did not take effect,
        // the selection stays where it is.
        if (Workspace.FindModelNode(node.Model.Id) is null)
        {
            await LandOnParentAsync(parents);
        }
    }

    /// <summary>The browser's fullscreen key; toggles full screen while a unit operating surface is selected.</summary>
    [JSInvokable]
    public void OnFullscreenKey()
    {
        // Does nothing unless a unit operating surface is selected.
        if (!IsUnitOperatingSurface(_selected?.Kind))
        {
            return;
        }

        ToggleFullScreen();
        // Called from the browser outside the renderer's context, so the re-render is marshalled
        // through InvokeAsync and not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void OnEscapeKey()
    {
        // An open folder rename takes the Escape press first. Only when no rename is open does
        // Escape leave the frameless stage.
        if (_renamingFolder is not null)
        {
            CancelFolderRename();
            _ = InvokeAsync(StateHasChanged);
            return;
        }

        if (Stage.IsFrameless)
        {
            Stage.Exit();
            _ = InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The browser left its own full screen; the stage follows, except on the host.
    /// </summary>
    [JSInvokable]
    public void OnBrowserFullscreenExited()
    {
        // Only follows the browser while the stage is in full screen. On the host the stage keeps
        // its own full screen.
        if (!Stage.IsFullScreen || Origin.IsHost)
        {
            return;
        }

        Stage.SetFullScreen(false);
        _ = InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        // Whether to leave browser full screen is decided before the frameless stage is exited, so
        // it reflects the stage as it was when the page was disposed. It never applies on the
        // host.
        var leaveBrowser = _stage is { IsFullScreen: true } && Origin is { IsHost: false };
        if (_stage is { IsFrameless: true })
        {
            _stage.Exit();
        }

        if (leaveBrowser)
        {
            await Safe("fentatiaDashboardShell.exitFullscreen", "the browser stays in full screen until Esc", () => JS.InvokeVoidAsync("fentatiaDashboardShell.exitFullscreen").AsTask());
        }

        // The keydown listener is detached before the reference is disposed, so the browser stops
        // calling OnEscapeKey and OnFullscreenKey through it. Clearing the field makes a second
        // DisposeAsync skip this block.
        if (_selfRef is not null)
        {
            await Safe("fentatiaDashboardShell.detachKeys", "its keydown listener stays behind", () => JS.InvokeVoidAsync("fentatiaDashboardShell.detachKeys").AsTask());
            _selfRef.Dispose();
            _selfRef = null;
        }

        // Runs the synchronous teardown last: it unsubscribes from page events and deactivates the
        // bindings.
        Dispose();
    }

    /// <summary>One browser call during disposal that must not throw; a failed call is logged, a lost circuit is ignored.</summary>
    private static async Task Safe(string call, string consequence, Func<Task> action)
    {
        // Only a JSException, where the browser answered with an error, is logged with its
        // consequence. A lost circuit, a canceled call or an invalid-state call is swallowed
        // silently, so disposal always finishes.
        try
        {
            await action();
        }
        catch (JSException exception)
        {
            AppLog.For(LogSource.Web, "Web process").Warning(exception, "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
        }
        catch (Exception exception) when (exception is JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
        }
    }
    public override void Dispose()
    {
        // Every handler attached by the page is removed here so the shared workspace, gate and
        // locks keep no reference to a disposed page.
        Nav.LocationChanged -= OnLocationChanged;
        ((ObservableState)Workspace).Changed -= ReResolveSelection;
        Gate.Changed -= DropUnreachableSelection;
        EngineeringLock.Changed -= EndModelScreenEditWhenLocked;
        StationMutations.Changed -= EndModelScreenEditWhenLocked;
        // Bindings are deactivated only if they were activated, so a page disposed before
        // activation skips this.
        if (_activated)
        {
            Bindings.OnDeactivated();
        }

        base.Dispose();
    }
    /// <summary>Removes a definition node after confirmation through the workspace, then lands on its nearest remaining parent.</summary>
    private async Task RemoveNodeAsync(ProcessNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (RemovalBlockReason(node) is { } blocked)
        {
            Feed.Report(blocked, true);
            return;
        }

        if (DeletionCopy(node, L, SharedText) is not (var title, var message) || !await _confirm.ConfirmAsync(title, message))
        {
            return;
        }

        var model = node.Model;
        // The parents are captured before the removal changes the tree.
        var parents = this.ParentsOf(node);
        // Each arm needs both the kind and its payload. The same pairs make DeletionCopy return
        // non-null, so a node that reaches this point normally yields a removal.
        Task? removal = node.Kind switch
        {
            ProcessNodeKind.Parameters when node.Procedure is { } procedure => Workspace.RemoveProcedureAsync(model, procedure, StationMutations),
            ProcessNodeKind.DatalogFields when node.Datalog is { } datalog => Workspace.RemoveDatalogAsync(model, datalog, StationMutations),
            ProcessNodeKind.ActionDef when node.Action is { } action => Workspace.RemoveActionAsync(model, action, StationMutations),
            ProcessNodeKind.RecipeMode when node.Recipe is { } recipe => Workspace.RemoveRecipeAsync(model, recipe, StationMutations),
            ProcessNodeKind.EvaluationMode when node.Evaluation is { } evaluation => Workspace.RemoveEvaluationAsync(model, evaluation, StationMutations),
            ProcessNodeKind.OccurrenceMode when node.Occurrence is { } occurrence => Workspace.RemoveOccurrenceAsync(model, occurrence, StationMutations),
            ProcessNodeKind.AliasSets when node.AliasSet is { } set => Workspace.RemoveAliasSetAsync(model, set, StationMutations),
            ProcessNodeKind.ConfigurationView when node.View is { } view => Workspace.RemoveViewAsync(model, view, StationMutations),
            _ => null,
        };
        // This is reached only for kinds with no removal verb; nothing is removed and the page
        // does not land anywhere.
        if (removal is null)
        {
            return;
        }

        await removal;
        await AfterRemovedAsync(node, parents);
    }

    /// <summary>
    /// Only panel views have a precondition; every other kind can be removed without a block
    /// reason.
    /// </summary>
    private string? RemovalBlockReason(ProcessNode node) => node.Kind == ProcessNodeKind.ConfigurationView && node.View is not null
        ? Workspace.ViewRemovalBlockReason(node.Model)
        : null;

    private static (string Title, string Message)? DeletionCopy(ProcessNode node, IStringLocalizer text, IStringLocalizer<SharedStrings> shared) => node.Kind switch
    {
        ProcessNodeKind.Parameters when node.Procedure is not null => Copy(node, text, shared, "Confirm_DeleteProcedureTitle", "Confirm_DeleteProcedureBody"),
        ProcessNodeKind.DatalogFields when node.Datalog is not null => Copy(node, text, shared, "Confirm_DeleteDatalogTitle", "Confirm_DeleteDatalogBody"),
        ProcessNodeKind.ActionDef when node.Action is not null => Copy(node, text, shared, "Confirm_DeleteActionTitle", "Confirm_DeleteActionBody"),
        ProcessNodeKind.RecipeMode when node.Recipe is not null => Copy(node, text, shared, "Confirm_DeleteRecipeTitle", "Confirm_DeleteRecipeBody"),
        ProcessNodeKind.EvaluationMode when node.Evaluation is not null => Copy(node, text, shared, "Confirm_DeleteEvaluationTitle", "Confirm_DeleteEvaluationBody"),
        ProcessNodeKind.OccurrenceMode when node.Occurrence is not null => Copy(node, text, shared, "Confirm_DeleteOccurrenceTitle", "Confirm_DeleteOccurrenceBody"),
        ProcessNodeKind.AliasSets when node.AliasSet is not null => Copy(node, text, shared, "Confirm_DeleteAliasSetTitle", "Confirm_DeleteAliasSetBody"),
        ProcessNodeKind.ConfigurationView when node.View is not null => Copy(node, text, shared, "Confirm_DeletePanelTitle", "Confirm_DeletePanelBody"),
        _ => null,
    };

    private static (string Title, string Message) Copy(ProcessNode node, IStringLocalizer text, IStringLocalizer<SharedStrings> shared, string titleKey, string bodyKey) => (
        text[titleKey],
        ConfirmDialog.DeleteMessage(node.Name, text[bodyKey], shared));

    /// <summary>After a removal, lands on the nearest remaining parent unless the node is still in the tree.</summary>
    private async Task AfterRemovedAsync(ProcessNode node, IReadOnlyList<(ProcessNodeKind Kind, Guid? Slot, string? FolderPath)> parents)
    {
        // If the node is still in the tree, the removal did not take effect, so the selection is
        // kept.
        if (FindNode(Workspace.Roots, node) is not null)
        {
            return;
        }

        await LandOnParentAsync(parents);
    }

    /// <inheritdoc cref="ProcessWorkspace.PreviewModelRenameAsync"/>
    public Task<ConfigurationRenamePreview> PreviewModelRenameAsync(ProcessModel model, string newName, CancellationToken cancellationToken) =>
        PreviewProcessRenameAsync(ConfigurationRenameKind.ProcessModel, model.Id, newName, cancellationToken);

    /// <summary>Commits a model rename and applies the normalized name to the model.</summary>
    public Task CommitModelRenameAsync(ProcessModel model, string newName) => CommitProcessRenameAsync(
        ConfigurationRenameKind.ProcessModel,
        model.Id,
        newName,
        "Model",
        normalized => model.Name = normalized);

    /// <inheritdoc cref="ProcessWorkspace.PreviewUnitRenameAsync"/>
    public Task<ConfigurationRenamePreview> PreviewUnitRenameAsync(Unit unit, string newName, CancellationToken cancellationToken) =>
        PreviewProcessRenameAsync(ConfigurationRenameKind.ProcessUnit, unit.Id, newName, cancellationToken);

    /// <summary>Commits a unit rename and applies the normalized name to the unit.</summary>
    public Task CommitUnitRenameAsync(Unit unit, string newName) => CommitProcessRenameAsync(
        ConfigurationRenameKind.ProcessUnit,
        unit.Id,
        newName,
        "Unit",
        normalized => unit.Name = normalized);

    /// <inheritdoc cref="ProcessWorkspace.PreviewChannelRenameAsync"/>
    public Task<ConfigurationRenamePreview> PreviewChannelRenameAsync(ProcessChannel channel, string newName, CancellationToken cancellationToken) =>
        PreviewProcessRenameAsync(ConfigurationRenameKind.ProcessChannel, channel.Id, newName, cancellationToken);

    /// <summary>Commits a channel rename and applies the normalized name to the channel.</summary>
    public Task CommitChannelRenameAsync(ProcessChannel channel, string newName) => CommitProcessRenameAsync(
        ConfigurationRenameKind.ProcessChannel,
        channel.Id,
        newName,
        "Channel",
        normalized => channel.Name = normalized);
}
