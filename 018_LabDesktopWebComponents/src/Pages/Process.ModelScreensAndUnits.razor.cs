using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Process : ObservingComponent, IAsyncDisposable
{
    // -- Configuration-owned renames --

    /// <summary>Previews a metadata field's rename.</summary>
    public Task<ConfigurationRenamePreview> PreviewMetadataRenameAsync(MetadataField field, string newName, CancellationToken cancellationToken)
        => PreviewProcessRenameAsync(ConfigurationRenameKind.ProcessMetadata, field.Id, newName, cancellationToken);

    /// <summary>Rename a metadata field.</summary>
    public Task CommitMetadataRenameAsync(MetadataField field, string newName)
        => CommitProcessRenameAsync(ConfigurationRenameKind.ProcessMetadata, field.Id, newName, "MetadataField",
            normalized => field.Name = normalized);

    /// <summary>An evaluation's rename.</summary>
    public Task<ConfigurationRenamePreview> PreviewEvaluationRenameAsync(EvaluationDefinition evaluation, string newName, CancellationToken cancellationToken)
        => PreviewProcessRenameAsync(ConfigurationRenameKind.ProcessEvaluation, evaluation.Id, newName, cancellationToken);

    /// <summary>Rename an evaluation.</summary>
    public Task CommitEvaluationRenameAsync(EvaluationDefinition evaluation, string newName)
        => CommitProcessRenameAsync(ConfigurationRenameKind.ProcessEvaluation, evaluation.Id, newName, "Evaluation",
            normalized => evaluation.Name = normalized);

    /// <summary>Previews a criterion's rename.</summary>
    public Task<ConfigurationRenamePreview> PreviewCriterionRenameAsync(EvaluationCriterion criterion, string newName, CancellationToken cancellationToken)
        => PreviewProcessRenameAsync(ConfigurationRenameKind.ProcessCriterion, criterion.Id, newName, cancellationToken);

    /// <summary>Rename a criterion; an empty name clears it.</summary>
    public Task CommitCriterionRenameAsync(EvaluationCriterion criterion, string newName)
        => CommitProcessRenameAsync(ConfigurationRenameKind.ProcessCriterion, criterion.Id, newName, "Criterion",
            normalized => criterion.Name = normalized.Length > 0 ? normalized : null);

    private Task<ConfigurationRenamePreview> PreviewProcessRenameAsync(ConfigurationRenameKind kind, Guid id, string newName, CancellationToken cancellationToken)
    {
        // Previews need the same model-management right as commits, but no write-lock check,
        // because a preview changes nothing.
        EnsureProcessRenamePermission();
        return ConfigurationRenames.PreviewAsync(kind, id, newName, cancellationToken);
    }

    /// <summary>Checks the permission and the write lock before renaming; <paramref name="applyLocalName"/>
    /// updates the document the page edits, then the rename is reported to the workspace.</summary>
    private async Task CommitProcessRenameAsync(ConfigurationRenameKind kind, Guid id, string newName, string subject, Action<string> applyLocalName)
    {
        EnsureProcessRenamePermission();
        // The write lock is checked after the permission and before any change, so a refused write
        // leaves both the workspace and the local document untouched.
        ConnectionDispatch.ThrowIfWriteRefused(StationMutations);
        // The trimmed name is sent to the workspace and written locally, so both sides hold the
        // same value; "  A  " becomes "A".
        var normalized = newName.Trim();
        var referenceCount = await ConfigurationRenames.RenameAsync(kind, id, normalized);
        // The local name is set only after the workspace rename returns; a failed rename throws
        // first and leaves the edited document unchanged.
        applyLocalName(normalized);
        // The reference count returned by the rename is reported together with the subject text
        // passed in.
        Workspace.ReportRename(subject, referenceCount);
    }

    private void EnsureProcessRenamePermission()
    {
        // The denial message comes from the localizer, so the exception text is shown to the user
        // as written.
        if (!CanManageModels) throw new InvalidOperationException(L[ManageDeniedKey].Value);
    }

    // -- Model screen (whole-screen editing) --

    /// <summary>Whether the selection's model screen is the one the window is currently editing.</summary>
    private bool EditingModelScreen => _editingScreen is { } screen && CanEditModelScreen
        && _selected?.Screen?.Id == screen.Id;

    /// <summary>Whether the selected model screen can be edited: it needs tree-definition rights and no
    /// engineering lock.</summary>
    private bool CanEditModelScreen => _selected is { Kind: ProcessNodeKind.ModelScreen, Screen: not null }
        && Gate.Can(LocalPermission.ProcessManage) && !EngineeringLocked;

    /// <summary>The editor buttons'/menus' disabled reason.</summary>
    private string EditModelScreenBlockReason => EngineeringSituationReason;

    /// <summary>Adds a new screen to <paramref name="model"/> and lands on its node.</summary>
    private async Task NewModelScreenAsync(ProcessModel model)
    {
        var node = await Workspace.NewModelScreenAsync(model, StationMutations);
        // A null node means no screen was added, and the selection then stays where it was.
        if (node is not null) await LandOnAsync(node);
    }

    /// <summary>Adds a screen to the selected model screens folder's model; does nothing for any other
    /// selection.</summary>
    private Task NewModelScreenInSelectedAsync()
        => _selected?.Kind == ProcessNodeKind.ModelScreenFolder ? NewModelScreenAsync(_selected.Model) : Task.CompletedTask;

    /// <summary>Opens the selection's screen in the editor when it may be edited.</summary>
    private void EditSelectedModelScreen()
    {
        // This check re-tests kind, rights and the engineering lock, since the command can fire
        // after the state has changed.
        if (!CanEditModelScreen) return;
        if (_selected?.Screen is { } screen) _editingScreen = screen;
    }

    private void EndModelScreenEdit()
    {
        _editingScreen = null;
    }

    /// <summary>Leaves the screen edit once the engineering lock is engaged.</summary>
    private void EndModelScreenEditWhenLocked(object? sender, EventArgs e)
    {
        // This runs as an event handler; without an open edit it does nothing, and it does not
        // reopen the edit once the lock is released.
        if (_editingScreen is not null && EngineeringLocked) EndModelScreenEdit();
    }

    private async Task RemoveModelScreenAsync(ProcessNode node)
    {
        var screen = node.Screen;
        if (screen is null) return;
        if (!await _confirm.ConfirmAsync(L["Confirm_DeleteDashboardTitle"],
            ConfirmDialog.DeleteMessage(screen.Name, L["Confirm_DeleteDashboardBody"], SharedText))) return;
        // Capture the removed screen's tree parents for the landing below.
        var parents = this.ParentsOf(node);
        await Workspace.RemoveModelScreenAsync(screen, StationMutations);
        // Land only when the screen is actually gone; a kept screen leaves the selection in place.
        if (Workspace.FindModelScreenNode(screen.Id) is null) await AfterModelScreenRemovedAsync(node.Model, screen, parents);
    }

    /// <summary>Ends an in-flight edit of <paramref name="screen"/> and lands on its parents — the model's
    /// screens folder when no parents are given.</summary>
    private async Task AfterModelScreenRemovedAsync(ProcessModel model, DashboardDefinition screen,
        IReadOnlyList<(ProcessNodeKind Kind, Guid? Id, string Name)>? parents = null)
    {
        // An edit of the removed screen is ended first, so the editor never stays open on a screen
        // that no longer exists.
        if (_editingScreen?.Id == screen.Id) EndModelScreenEdit();
        // Removal from inside the editor passes no parents; an empty list is treated the same way,
        // so the landing always has a target.
        if (parents is null or { Count: 0 })
        {
            // The tree gate scope is held while the roots are walked, so the chain is built from
            // one consistent view of the tree.
            using var _ = Workspace.TreeGate.EnterScope();
            parents = ChainTo(Workspace.Roots, PageOfModel(ProcessNodeKind.ModelScreenFolder, model));
        }
        await LandOnParentAsync(parents);
    }

    /// <summary>Runs the removal landing when the screen being edited was deleted from within the editor.</summary>
    private Task ModelScreenDeletedInEditorAsync()
        => _editingScreen is { } screen && _selected is { Kind: ProcessNodeKind.ModelScreen } node
            ? AfterModelScreenRemovedAsync(node.Model, screen)
            : Task.CompletedTask;

    /// <summary>The current selection's identity (see <see cref="ProcessSelectionKey"/>).</summary>
    private string DetailSelectionKey => ProcessSelectionKey.Of(_selected);

    /// <summary>The picked unit when it belongs to <paramref name="model"/>; null when nothing is picked or
    /// the pick is not one of the model's units.</summary>
    internal Unit PickedUnit(ProcessModel model) => PickedUnitOf(model, _pickedUnitId);

    internal static Unit PickedUnitOf(ProcessModel model, Guid? picked)
    {
        ArgumentNullException.ThrowIfNull(model);
        // No pick, or a pick whose id is not among this model's units, yields null, so a pick made
        // under another model never shows up here.
        return picked is { } id ? model.Units.FirstOrDefault(unit => unit.Id == id) : null;
    }

    /// <summary>Raises <paramref name="unit"/> as the across-tree unit pick. No-op for the unit already picked.</summary>
    internal void PickUnit(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // Picking the already picked unit returns early and skips a re-render.
        if (_pickedUnitId == unit.Id) return;
        _pickedUnitId = unit.Id;
        StateHasChanged();
    }

    /// <summary>Clears the across-tree unit pick.</summary>
    internal void ClearPickedUnit()
    {
        // Nothing is re-rendered when no unit is picked.
        if (_pickedUnitId is null) return;
        _pickedUnitId = null;
        StateHasChanged();
    }

    /// <summary>Selects the model's unit node, expanding the tree onto it and revealing it.</summary>
    internal async Task OpenUnitsAsync(ProcessModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var roots = VisibleRoots;
        // Only visible roots are searched; a model without a visible unit node leaves the
        // selection and tree unchanged.
        var unitNode = FindNode(roots, node => node.Kind == ProcessNodeKind.Unit && node.OwningModel?.Id == model.Id);
        if (unitNode is null) return;
        // The tree is expanded before selecting, so the node is rendered when the reveal is raised
        // afterwards.
        ExpandTo(roots, unitNode);
        await SelectAsync(unitNode);
        _treeReveal.Raise();
    }

    /// <summary>Adds a unit to <paramref name="model"/>, goes to the units page and picks the added unit.</summary>
    internal async Task AddUnitAsync(ProcessModel model)
    {
        var added = await Workspace.AddUnitAsync(model, StationMutations);
        // The page change comes before the pick, so the pick is not reset by the navigation.
        await GoToRowPageAsync(PageOfModel(ProcessNodeKind.Unit, model));
        // Pick the added unit so the page shows it.
        _pickedUnitId = added.Id;
        // The created-row id is set alongside the pick, marking the added unit as new on the units
        // page.
        _createdRowId = added.Id;
        StateHasChanged();
    }
}
