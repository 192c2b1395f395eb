using Lab.Desktop.Application.Presentation.Testing;
using Lab.Desktop.Application.Presentation.Workspace;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Projects.Assets;
using Lab.Desktop.Domain.Features.Testing.Results;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
///     Identifies a process tree node across rebuilds of its flat rows. The
///     authored kind alone never does, for the many parts beneath one model:
///     the owning model and the part's own identity are both folded in, and a
///     couple of containers carry neither.
/// </summary>
public static class ProcessSelectionKey
{
    /// <summary>Identifies the node, across rebuilds, by the part it wraps.</summary>
    public static string? Of(ProcessNode? node)
    {
        // Null parts join as empty fields, keeping field count and order fixed; reordering fields
        // changes every key and loses the selection on rebuild.
        return node is null ? null : string.Join('|',
            node.Kind,
            node.OwningModel?.Id, node.FolderCategory, ProcessFolderPath.Key(node.FolderPath),
            node.Unit?.Id,
            node.View?.Id,
            node.Procedure?.Id,
            node.Datalog?.Id,
            node.Action?.Id, node.Screen?.Id,
            node.Recipe?.Id, node.Evaluation?.Id, node.Occurrence?.Id,
            node.AliasSet?.Id, node.Report?.Id, node.Label?.Id);
    }
}
