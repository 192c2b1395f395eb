namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
/// A stable identity for a navigator node, so a page can ask whether the node the operator has open has
/// changed.
/// </summary>
/// <remarks>
/// Two nodes are the same selection when they are the same card, folder or location. A node with none of
/// these is identified by its kind and name.
/// </remarks>
public static class LogicSelectionKey
{
    /// <summary>
    /// The prefixes keep ids of different card kinds from matching each other; the order matters
    /// when a node carries more than one card, since the first found decides the key.
    /// </summary>
    public static string? Of(LogicNode? node)
    {
        if (node is null)
        {
            return null;
        }

        if (node.Variable is not null)
        {
            return "variable:" + node.Variable.Id;
        }

        if (node.Alarm is not null)
        {
            return "alarm:" + node.Alarm.Id;
        }

        if (node.Action is not null)
        {
            return "action:" + node.Action.Id;
        }

        if (node.Trigger is not null)
        {
            return "trigger:" + node.Trigger.Id;
        }

        if (node.Asset is not null)
        {
            return "asset:" + node.Asset.Id;
        }

        if (node.Folder is not null)
        {
            return "folder:" + node.Folder.Id;
        }

        // Two unaddressed nodes with the same kind and name, such as two groups of the same name,
        // share a key and count as the same selection.
        return node.Address is not null
            ? $"address:{node.Address.ToExpressionText()}"
            : $"{node.Kind}:{node.Name}";
    }
}
