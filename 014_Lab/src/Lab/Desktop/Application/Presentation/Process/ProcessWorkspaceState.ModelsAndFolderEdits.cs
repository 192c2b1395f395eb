using System.Linq;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Services.Validation;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The Process workspace state &#8212; the models, the selection, the draft being worked on, the report filter, and
/// the folder tree those models are filed under.
///
/// <para>INV-D8: every model operation awaits the procedure service; none blocks the UI thread.</para></summary>
public sealed partial class ProcessWorkspaceState : ObservableState, IDisposable
{
    /// <summary>Creates a model inside a folder.
    ///
    /// <para>When the station refuses the write, the refusal is reported, the model is taken back out and null is
    /// returned.</para></summary>
    public async Task<ProcessNode?> CreateModelAsync(string? folderPath, IStationMutationBoundary? connection)
    {
        // The model is declared outside the lock so both the refusal handlers and the final lookup
        // can reach the same instance.
        ProcessModel? model;
        lock (_treeGate)
        {
            model = new ProcessModel
            {
                Name = FirstFreeName(i => _text["Default_ModelName", i], _models.Select(existing => existing.Name), TagAddressing.Segment),
                FolderPath = ProcessFolderPath.TryNormalize(folderPath, out var normalized) ? normalized : null
            };
            // Added before the save so the name chosen by FirstFreeName is claimed while the gate
            // is held; a second create racing this one sees it and picks another name.
            _models.Add(model);
        }

        try
        {
            // A blocked connection throws here, before any write, so it lands in the same refusal
            // handler as a refusal from the save itself.
            connection?.ThrowIfMutationBlocked();
            await _procedures.SaveModelAsync(model);
        }
        catch (Exception exception) when (exception is EngineeringLockedException or StationReadOnlyException)
        {
            // Refused before anything was written &#8212; the model exists in no persisted part of the station, so it is taken
            // back out. The tree is written under `_treeGate`, as every other edit of it is.
            lock (_treeGate)
            {
                _models.Remove(model);
                RebuildTree();
            }
            // The localized refusal wording is preferred; the raw exception message is only the
            // fallback when no wording is returned.
            Report(StationLockRefusalText.Of(exception, _vocabulary) ?? exception.Message);
            Raise();
            return null;
        }
        catch
        {
            // A failure this ceremony does not understand is not recovered from &#8212; the model is taken back out of everything
            // that named it before the failure is raised again.
            lock (_treeGate)
            {
                _models.Remove(model);
                RebuildTree();
            }
            // The rethrow keeps the original stack; the tree has already been rebuilt without the
            // model.
            throw;
        }

        ProcessNode? node;
        lock (_treeGate)
        {
            // The model may have been dropped from the list while the save was awaited, for
            // instance by a rebuild elsewhere, so it is put back once, never twice.
            if (!_models.Any(existing => existing.Id == model.Id))
            {
                _models.Add(model);
            }
            RebuildTree();
            // The node can be null if the rebuilt tree does not draw the model, and that null is
            // what the caller receives.
            node = FindModelNode(model.Id);
        }

        Raise();
        return node;
    }

    /// <summary>Removes a folder, said as a path, by re-filing what it holds under no new name. Refused when the path is
    /// malformed.</summary>
    public async Task<bool> RemoveFolderAsync(ProcessNodeKind category, string folderPath, IStationMutationBoundary? connection)
    {
        // TryNormalize can succeed with a null result, and a null path here would mean re-filing
        // to the root, so it is treated as malformed too.
        if (!ProcessFolderPath.TryNormalize(folderPath, out var normalized) || normalized is null)
        {
            return false;
        }

        // A null destination is what makes this a removal: the folder's contents are re-filed with
        // no folder name.
        return await ReFileAsync(category, normalized, null, connection);
    }

    /// <summary>Names a folder afresh. Refused when the path is malformed, the name contains a separator, or another folder at
    /// the same level already has the name &#8212; naming is never a merge.</summary>
    public async Task<bool> RenameFolderAsync(ProcessNodeKind category, string folderPath, string newName, IStationMutationBoundary? connection)
    {
        if (!ProcessFolderPath.TryNormalize(folderPath, out var normalized) || normalized is null)
        {
            return false;
        }
        // The new name is combined under the old parent, so a rename never moves a folder to
        // another level.
        if (!ProcessFolderPath.TryCombine(ProcessFolderPath.Parent(normalized), newName, out var renamed) || renamed is null)
        {
            Report(_text["Folders_NameRefused", '/']);
            return false;
        }
        // An ordinal match means nothing changes; success is returned without touching the
        // station.
        if (string.Equals(normalized, renamed, StringComparison.Ordinal))
        {
            return true;
        }
        // Only a clash with a different folder refuses: a rename that changes only how the same folder's name is written
        // still goes through.
        if (!ProcessFolderPath.IsSame(normalized, renamed) && DrawnPaths(category).Any(path => ProcessFolderPath.IsSame(path, renamed)))
        {
            Report(_text["Folders_NameTaken", newName.Trim()]);
            return false;
        }

        return await ReFileAsync(category, normalized, renamed, connection);
    }

    /// <summary>The model's row in the tree as it stands, or null when the tree draws no such model.</summary>
    public ProcessNode? FindModelNode(Guid modelId) =>
        FindModelRow(FindRoot(ProcessNodeKind.ModelsRoot)?.Children ?? [], modelId);

    /// <summary>Searches the model rows depth first, descending only through folder rows.</summary>
    static ProcessNode? FindModelRow(IReadOnlyList<ProcessNode> rows, Guid modelId)
    {
        foreach (var row in rows)
        {
            if (row.Kind is ProcessNodeKind.Model && row.OwningModel?.Id == modelId) return row;
            if (row.Kind is ProcessNodeKind.Folder && FindModelRow(row.Children, modelId) is { } deeper) return deeper;
        }
        return null;
    }
}
