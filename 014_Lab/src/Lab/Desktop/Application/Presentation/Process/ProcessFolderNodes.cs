using Lab.Desktop.Domain.Features.Process.Primitives;


namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Os nós de pasta do navegador de processo (caminho-como-pasta): um caminho separado
/// por barra vira até dois níveis de pastas aninhadas em qualquer categoria.</summary>
internal static class ProcessFolderNodes
{
    /// <summary>Monta a sub-árvore de pastas de uma categoria: cada nó de dado cai na pasta de seu
    /// caminho — ou na raiz da categoria, quando o caminho é vazio. As pastas declaradas entram
    /// mesmo vazias; as pastas vêm ordenadas por nome, antes dos nós soltos na raiz.</summary>
    internal static IReadOnlyList<ProcessNode> Arrange<T>(
        ProcessNodeKind category,
        IEnumerable<T> rows,
        Func<T, string> folderOf,
        Func<T, ProcessNode> nodeOf,
        IEnumerable<string> declared = null)
    {
        // Folder lookup uses ProcessFolderPath.Comparer so that paths equal under it share one
        // folder.
        var builders = new Dictionary<string, Builder>(ProcessFolderPath.Comparer);
        var roots = new List<Builder>();
        // Declared paths are created first, so they appear even when no row lands in them.
        foreach (var path in declared ?? [])
        {
            Intern(path);
        }

        var loose = new List<ProcessNode>();
        foreach (var row in rows)
        {
            var node = nodeOf(row);
            // Intern returns null for a path with no segments, and such a row stays loose at the
            // category root.
            var folder = Intern(folderOf(row));
            if (folder is null)
            {
                loose.Add(node);
            }
            else
            {
                folder.Rows.Add(node);
            }
        }

        // Folders are placed before loose rows, matching the navigator order.
        return [.. Materialize(category, roots), .. loose];

        Builder Intern(string path)
        {
            Builder folder = null;
            string traversed = null;

            // Only the first two segments are kept, so deeper paths collapse into their
            // second-level folder; "a/b/c" files under "a/b".
            foreach (var segment in ProcessFolderPath.Segments(path).Take(2))
            {
                // The key is the full path so far, so equal names under different parents remain
                // distinct folders.
                var full = traversed is null ? segment : traversed + '/' + segment;
                if (!builders.TryGetValue(full, out var child))
                {
                    child = new Builder(full, segment);
                    builders[full] = child;
                    (folder?.Children ?? roots).Add(child);
                }

                folder = child;
                traversed = full;
            }

            return folder;
        }
    }

    private static IEnumerable<ProcessNode> Materialize(ProcessNodeKind category, List<Builder> builders)
    {
        // Subfolders are sorted by name at every level, and within each folder they precede that
        // folder's own rows, which keep their input order.
        return builders.OrderBy(builder => builder.Name, ProcessFolderPath.Comparer).Select(builder =>
        {
            var node = new ProcessNode(builder.Name, ProcessNodeKind.Folder)
            {
                FolderPath = builder.Path,
                FolderCategory = category,
            };
            node.Children.AddRange(Materialize(category, builder.Children));
            node.Children.AddRange(builder.Rows);
            return node;
        });
    }

    /// <summary>
    /// A mutable accumulator per folder, turned into a ProcessNode only once all rows are placed.
    /// </summary>
    private sealed class Builder(string path, string name)
    {
        public string Path { get; } = path;

        public string Name { get; } = name;

        public List<Builder> Children { get; } = [];

        public List<ProcessNode> Rows { get; } = [];
    }
}
