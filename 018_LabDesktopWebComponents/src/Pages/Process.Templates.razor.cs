/*
 * Handles the template and folder actions of the process tree: renaming a folder, moving label and
 * report templates between folders, creating new templates, and releasing binding tracking when
 * the selection is not a screen. Moves and creations first check whether writes are allowed, then
 * save through the label or report template service. Refused saves are reported to Feed, and a
 * move puts back the template's previous folder. After a save succeeds, the tree opens the moved
 * row or lands on the new item. Folder rename shares the _selected, _renamingFolder and
 * _renamingCategory state with the rest of the component.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// Process is the workspace for operating the plant, reached from both the process and
/// the histories routes.
/// </summary>
public partial class Process : ObservingComponent, IAsyncDisposable
{
    private readonly TreeRevealRequest _treeReveal = new();

    /// <summary>
    /// Glyph strings are computed once, at type initialization, and shared by every Process
    /// instance.
    /// </summary>
    private static readonly string AddGlyph = G(0xE00D);

    private static readonly string DeleteGlyph = G(0xE667);
    private static readonly string MoveGlyph = G(0xE10F);

    private static readonly string CopyGlyph = G(0xE5D3);

    private static readonly string RenameGlyph = G(0xE82D);

    private static readonly string FullscreenGlyph = G(0xE941);

    private static readonly string ExpandGlyph = G(0xE115);

    /// <summary>
    /// Passes the same code point as RenameGlyph.
    /// </summary>
    private static readonly string EditScreenGlyph = G(0xE82D);

    private static readonly string EditScreenDoneGlyph = G(0xE45C);

    private async Task CommitFolderRenameAsync((ProcessNode Folder, string Name) rename)
    {
        var (folder, name) = rename;
        // The category is copied into a local before any await, so later changes to the field
        // cannot affect this rename.
        var category = _renamingCategory;
        // Clearing the rename state first closes the editor on every path, including the early
        // returns and a refused rename.
        _renamingFolder = null;
        if (ManageBlockReason is not null || folder.FolderPath is not { } oldPath)
        {
            return;
        }

        if (!await Workspace.RenameFolderAsync(category, oldPath, name, StationMutations))
        {
            return;
        }

        // Re-selection only happens when the renamed folder was the selected node. The new path is
        // built from the old path's parent plus the new name. The node found at that path then
        // becomes the selection.
        if (!ReferenceEquals(_selected, folder)
            || !ProcessFolderPath.TryCombine(ProcessFolderPath.Parent(oldPath), name, out var newPath)
            || newPath is null)
        {
            return;
        }

        var renamed = Workspace.FindFolderNode(category, newPath);
        if (renamed is not null)
        {
            await SelectAsync(renamed);
        }
    }

    private async Task MoveLabelTemplateAsync(LabelTemplate template, string? folderPath)
    {
        // Label templates need both model management rights and an unlocked engineering state, and
        // a refusal is reported to the feed.
        if (!CanManageModels || EngineeringLocked)
        {
            Feed.Report(LabelTemplateMutationBlockReason, true);
            return;
        }

        // An invalid folder path returns without any feed message.
        if (!ProcessFolderPath.TryNormalize(folderPath, out var normalized))
        {
            return;
        }

        var previous = template.FolderPath;
        // The folder is changed before saving, and only the listed exception types restore it. Any
        // other exception propagates and leaves the new path on the template.
        template.FolderPath = normalized;
        try
        {
            await Labels.SaveTemplateAsync(template, CancellationToken.None);
        }
        catch (Exception ex) when (ex is EngineeringLockedException or StationReadOnlyException or ArgumentException or InvalidOperationException)
        {
            template.FolderPath = previous;
            Feed.Report(RefusalText(ex), true);
            return;
        }

        OpenMovedRow(ProcessNodeKind.Label, template.Id);
    }

    private async Task MoveTemplateAsync(ReportTemplate template, string? folderPath)
    {
        // Because of the short-circuit, RefusesWrite, which receives Feed, is only consulted once
        // the path has been normalized.
        if (!ProcessFolderPath.TryNormalize(folderPath, out var normalized)
            || ConnectionDispatch.RefusesWrite(StationMutations, Feed))
        {
            return;
        }

        var previous = template.FolderPath;
        template.FolderPath = normalized;
        try
        {
            await Templates.SaveTemplateAsync(template, CancellationToken.None);
        }
        catch (Exception ex) when (ex is EngineeringLockedException or StationReadOnlyException or InvalidOperationException)
        {
            template.FolderPath = previous;
            Feed.Report(RefusalText(ex), true);
            return;
        }

        OpenMovedRow(ProcessNodeKind.Report, template.Id);
    }

    private async Task NewLabelTemplateInAsync(string? folderPath)
    {
        if (!CanManageModels || EngineeringLocked)
        {
            Feed.Report(LabelTemplateMutationBlockReason, true);
            return;
        }

        // The name is made unique against the cached template names. An invalid folder path does
        // not abort creation: it falls back to a null FolderPath.
        var template = new LabelTemplate
        {
            Name = UniqueTemplateName(L["LabelTemplate_NewName"], Labels.GetCachedTemplates().Select(existing => existing.Name)),
            Encoding = LabelTemplateEncoding.Utf8,
            FolderPath = ProcessFolderPath.TryNormalize(folderPath, out var normalized) ? normalized : null,
        };

        try
        {
            await Labels.SaveTemplateAsync(template, CancellationToken.None);
        }
        catch (Exception ex) when (ex is EngineeringLockedException or StationReadOnlyException or ArgumentException or InvalidOperationException)
        {
            Feed.Report(RefusalText(ex), true);
            return;
        }

        await LandOnAsync(ProcessNodeKind.Label, template.Id);
    }

    private async Task NewTemplateInAsync(string? folderPath)
    {
        // Report creation checks only the engineering lock, not CanManageModels, and reports
        // MutationBlockReason.
        if (EngineeringLocked)
        {
            Feed.Report(MutationBlockReason, true);
            return;
        }

        var template = new ReportTemplate
        {
            Name = UniqueTemplateName(L["Report_NewName"], Templates.GetCachedTemplates().Select(existing => existing.Name)),
            FolderPath = ProcessFolderPath.TryNormalize(folderPath, out var normalized) ? normalized : null,
        };

        try
        {
            await Templates.SaveTemplateAsync(template, CancellationToken.None);
        }
        catch (Exception ex) when (ex is EngineeringLockedException or StationReadOnlyException or InvalidOperationException)
        {
            Feed.Report(RefusalText(ex), true);
            return;
        }

        await LandOnAsync(ProcessNodeKind.Report, template.Id);
    }

    private async Task TrackSelectionAsync()
    {
        // The property pattern also matches a null selection, so clearing the selection untracks
        // bindings too.
        if (_selected is not { Kind: ProcessNodeKind.Screen })
        {
            Bindings.Untrack();
        }

        // Completes synchronously, so the method finishes its work before the first await returns.
        await Task.CompletedTask;
    }
}
