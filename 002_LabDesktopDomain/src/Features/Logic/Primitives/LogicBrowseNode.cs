namespace Lab.Desktop.Domain.Features.Logic.Primitives;

using Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// One entry of a source's read-only namespace — device manager's top-node source's same-shaped
/// nodes, so the workbench's palette browsing works AS IS on both sides.
/// </summary>
/// <param name="Name">The entry's display name (one path segment).</param>
/// <param name="Kind">What the entry is.</param>
/// <param name="Address">The address an expression references this entry by.</param>
/// <param name="ExpressionText">The dotted path as insertable expression text.</param>
/// <param name="HasChildren">The entry can be expanded (a Browse may reveal more).</param>
/// <param name="ValueType">
/// The addressed cell's value kind, known to a source that streams cells (device manager): the
/// palette's insert button stays DISABLED on a value kind the destination cannot evaluate
/// (metadata fields). <c>null</c> where the kind is not addressable — an array, a group.
/// </param>
/// <param name="IsDevice">The entry is a device.</param>
public sealed record LogicBrowseNode(
    string Name,
    LogicNodeKind Kind,
    LogicAddress Address,
    string ExpressionText,
    bool HasChildren,
    ApplicationDataType? ValueType = null,
    bool IsDevice = false);
