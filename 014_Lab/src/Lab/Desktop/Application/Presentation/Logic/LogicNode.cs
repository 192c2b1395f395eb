using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.UserAssets;

namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
/// One entry of the unified navigator: a section heading, a folder inside a section or a variable.
/// </summary>
public sealed class LogicNode
{
    /// <summary>
    /// The child shown under a node whose children have not been read yet.
    /// </summary>
    private static readonly LogicNode Placeholder = new();

    /// <summary>
    /// The address space the node's children are browsed from.
    /// </summary>
    private readonly ILogicAddressSpace? _addressSpace;

    /// <summary>
    /// Whether a card's member points appear as children.
    /// </summary>
    private readonly bool _includeMembers;

    /// <summary>
    /// Whether the children have been read yet, so they are not read twice.
    /// </summary>
    private bool _childrenLoaded;

    /// <summary>
    /// The value type of the node. Only the glyph needs it.
    /// </summary>
    private readonly ApplicationDataType? _valueType;

    /// <summary>
    /// Set on the section roots and on asset folders. Every other node reads its glyph off what it holds.
    /// </summary>
    private readonly string? _sectionGlyph;

    /// <summary>
    /// Whether a server-tree node is a device rather than a plain folder. Only the glyph needs it.
    /// </summary>
    private readonly bool _isDevice;

    /// <summary>
    /// The children as last read, or a single shared placeholder until the first read; every change
    /// swaps in a new list rather than editing this one.
    /// </summary>
    private IReadOnlyList<LogicNode> _children = [];

    /// <summary>
    /// A placeholder child, shown until the real children are read.
    /// </summary>
    private LogicNode()
    {
        Name = "…";
        Kind = LogicNodeKind.Folder;
        ExpressionText = string.Empty;
    }

    /// <summary>
    /// A node with no system tree behind it: a section root, a group or a saved action.
    /// </summary>
    public LogicNode(string name, LogicNodeKind kind, ActionDefinition? action = null,
        string? sectionGlyph = null)
    {
        Name = name;
        Kind = kind;
        ExpressionText = string.Empty;
        Action = action;
        _sectionGlyph = sectionGlyph;
    }

    /// <summary>
    /// A folder of the asset tree, with no system tree behind it.
    /// </summary>
    public LogicNode(string name, LogicFolder folder)
    {
        Name = name;
        Kind = LogicNodeKind.Folder;
        ExpressionText = string.Empty;
        Folder = folder;
        _sectionGlyph = NodeGlyphs.Folder;
    }

    /// <summary>
    /// A saved expression trigger, a leaf with no system tree behind it.
    /// </summary>
    public LogicNode(string name, LogicNodeKind kind, TriggerDefinition trigger)
    {
        Name = name;
        Kind = kind;
        ExpressionText = string.Empty;
        Trigger = trigger;
    }

    /// <summary>
    /// A saved user asset, a leaf with no system tree behind it.
    /// </summary>
    public LogicNode(string name, LogicNodeKind kind, UserAsset asset)
    {
        Name = name;
        Kind = kind;
        ExpressionText = string.Empty;
        Asset = asset;
    }

    /// <summary>
    /// A node browsed from a system tree; members are kept as children only when includeMembers is
    /// set, and that choice passes down to every child read later.
    /// </summary>
    public LogicNode(
        LogicBrowseNode node,
        ILogicAddressSpace? addressSpace,
        bool includeMembers)
    {
        _addressSpace = addressSpace;
        _includeMembers = includeMembers;

        Name = node.Name;
        Kind = node.Kind;
        Address = node.Address;
        ExpressionText = node.ExpressionText;
        _valueType = node.ValueType;
        _isDevice = node.IsDevice;

        // A variable with children shows a disclosure only when members are included, because its
        // only children are members that would otherwise be skipped.
        if (node.HasChildren && (includeMembers || node.Kind is not LogicNodeKind.Point))
        {
            // Leaves never collapse and are never read. Only a node with children shows a
            // disclosure before its real children are known, read when it opens.
            _children = [Placeholder];
        }

        // A variable under the saved-variables root is backed by its saved card.
        if (node.Kind is LogicNodeKind.Point
            && node.Address?.Root is LogicRoot.Variables)
        {
            // The address space must be present here, since Resolve is called without a null
            // check; a target that is not a variable card leaves Variable null.
            Variable = addressSpace!.Resolve(node.Address)?.Target as VariableDefinition;
            // Returning early keeps a saved variable from also being looked up as an alarm.
            return;
        }

        if (node.Kind is LogicNodeKind.Point
            && node.Address?.Root is LogicRoot.Alarms)
        {
            // An alarm card is looked up the same way; a node that resolves to anything else keeps
            // Alarm null and falls back to its address glyph.
            Alarm = addressSpace!.Resolve(node.Address)?.Target as AlarmDefinition;
        }
    }

    public string Name { get; set; }

    public LogicNodeKind Kind { get; }

    /// <summary>
    /// The location this node shows, or <see langword="null"/> for a node that has none of its own.
    /// </summary>
    public LogicAddress? Address { get; private set; }

    public string ExpressionText { get; private set; }

    /// <summary>
    /// Points a variable leaf at a renamed variable and the address it now sits at.
    /// </summary>
    public void UpdateVariableIdentity(LogicAddress address, string name)
    {
        // The expression text is rebuilt from the new address so the text and the address always
        // agree.
        Address = address;
        Name = name;
        ExpressionText = address.ToExpressionText();
    }

    public VariableDefinition? Variable { get; }

    public ActionDefinition? Action { get; }

    public TriggerDefinition? Trigger { get; }

    public AlarmDefinition? Alarm { get; }

    public UserAsset? Asset { get; }

    /// <summary>
    /// Set on every folder of the saved asset tree.
    /// </summary>
    public LogicFolder? Folder { get; set; }

    public IReadOnlyList<LogicNode> Children => _children;

    /// <summary>
    /// How many points the folder holds.
    /// </summary>
    public int? Count { get; set; }

    public AlarmPriority? WorstAlarm { get; set; }

    public bool IsExpanded { get; set; }

    /// <summary>
    /// Replaces the children, because they have just been read.
    /// </summary>
    public void SetChildren(IEnumerable<LogicNode> children)
    {
        // Marking the children read stops EnsureChildren from overwriting a list set from outside,
        // unless it is asked to reload.
        _children = [.. children];
        _childrenLoaded = true;
    }

    /// <summary>
    /// Adds a child after the existing ones.
    /// </summary>
    public void AddChild(LogicNode child)
    {
        // Adding does not mark the children as read, so a later EnsureChildren may still replace
        // them.
        _children = [.. _children, child];
    }

    /// <summary>
    /// Empties the children, so <see cref="AddChild"/> can rebuild a folder from scratch.
    /// </summary>
    public void ClearChildren()
    {
        _children = [];
    }

    /// <summary>
    /// The node's icon. The role's icon on a root, the icon the value type names on a point, empty on
    /// everything else.
    /// </summary>
    public string Glyph
    {
        get
        {
            // A card's own glyph wins over the section and address glyphs, in this order; a node
            // holding several cards shows the first one checked.
            if (Variable is not null)
            {
                return Variable.Kind is VariableKind.Memory
                    ? NodeGlyphs.MemoryVariable
                    : NodeGlyphs.ExpressionVariable;
            }

            if (Alarm is not null)
            {
                return Alarm.IsActive ? NodeGlyphs.AlarmActive : NodeGlyphs.Alarm;
            }

            if (Action is not null)
            {
                return NodeGlyphs.Action;
            }

            if (Trigger is not null)
            {
                return NodeGlyphs.Trigger;
            }

            if (Asset is not null)
            {
                return NodeGlyphs.Images;
            }

            if (_sectionGlyph is not null)
            {
                return _sectionGlyph;
            }

            var address = Address;

            // A node with no address shows a folder glyph if it is a folder and no glyph
            // otherwise, which HasGlyph then reports as false.
            return address is null
                ? (Kind is LogicNodeKind.Folder ? NodeGlyphs.Folder : string.Empty)
                : GlyphForAddress(address);
        }
    }

    /// <summary>
    /// Whether the node shows an icon at all.
    /// </summary>
    public bool HasGlyph => Glyph.Length > 0;

    /// <summary>
    /// The medium of a node under a system tree, read off its kind, its root and how deep it sits.
    /// </summary>
    private string GlyphForAddress(LogicAddress address)
    {
        // Depth is the segment count: zero is the root itself, one a first-level entry, and so on,
        // so Processes/model/unit/folder has three segments and takes its glyph from the third.
        switch (address.Root)
        {
            case LogicRoot.System when address.Segments.Count is 0:
                return NodeGlyphs.SystemRoot;

            case LogicRoot.System when address.Segments.Count is 1:
                return LogicGlyphs.ForSystemPoint(address.Segments[0]);

            case LogicRoot.Server when address.Segments.Count is 0:
                return NodeGlyphs.ServerRoot;

            case LogicRoot.Server when address.Segments.Count is 1:
                return LogicGlyphs.ForServerPoint(address.Segments[0]);

            case LogicRoot.Connector when address.Segments.Count is 0:
                return NodeGlyphs.Connector;

            case LogicRoot.Connector when address.Segments.Count is 1:
                return NodeGlyphs.Driver;

            // Two or more segments below Connectors covers devices, their folders and their points
            // at any depth.
            case LogicRoot.Connector when address.Segments.Count >= 2:
            {
                return _isDevice
                    ? NodeGlyphs.Device
                    : Kind is LogicNodeKind.Point
                        ? LogicGlyphs.ForValueType(_valueType)
                        : NodeGlyphs.Folder;
            }

            case LogicRoot.Variables when address.Segments.Count is 0:
                return NodeGlyphs.Variables;

            case LogicRoot.Alarms when address.Segments.Count is 0:
                return NodeGlyphs.Alarm;

            case LogicRoot.Process when address.Segments.Count is 0:
                return NodeGlyphs.Process;

            case LogicRoot.Assets when address.Segments.Count is 0:
                return NodeGlyphs.Assets;

            case LogicRoot.Assets when address.Segments.Count is 1:
                return LogicGlyphs.ForAssetFolder(address.Segments[0]);

            case LogicRoot.Process when address.Segments.Count is 1:
                return NodeGlyphs.Model;

            case LogicRoot.Process when address.Segments.Count is 2:
                return NodeGlyphs.Unit;

            case LogicRoot.Process when address.Segments.Count is 3:
                return LogicGlyphs.ForProcessFolder(address.Segments[2]);

            // From four segments down, only folders get a process glyph; points fall through to
            // the final return and show none.
            case LogicRoot.Process when address.Segments.Count >= 4 && Kind is LogicNodeKind.Folder:
                return LogicGlyphs.ForProcessDeepFolder(address.Segments);
        }

        // Any root and depth not matched above shows a folder glyph on a folder and no glyph on
        // anything else.
        return Kind is LogicNodeKind.Folder ? NodeGlyphs.Folder : string.Empty;
    }

    /// <summary>
    /// Populates the children the first time the node opens. <paramref name="reload"/> re-reads them
    /// at the current settings.
    /// </summary>
    public void EnsureChildren(bool reload = false)
    {
        // Nodes with no address space or address never read children, so their placeholder or set
        // children stay as they are.
        if (_addressSpace is null || Address is null || (!reload && _childrenLoaded))
        {
            return;
        }

        // The flag is set before browsing, so a Browse that throws leaves the node marked read and
        // holding its old children until a reload.
        _childrenLoaded = true;

        var children = new List<LogicNode>();

        foreach (var node in _addressSpace.Browse(Address))
        {
            // Member points are dropped here as well as in the constructor, so a hidden member
            // never appears after opening.
            if (!_includeMembers && node.Kind is LogicNodeKind.Member)
            {
                continue;
            }

            children.Add(new LogicNode(node, _addressSpace, _includeMembers));
        }

        _children = children;
    }

    /// <summary>
    /// Re-reads the children, but reuses the existing <see cref="LogicNode"/> for every entry whose
    /// address and kind are unchanged. This preserves <c>IsExpanded</c> and the children-loaded state
    /// of those subfolders, so a re-read no longer collapses whatever the operator had opened.
    /// </summary>
    public void RefreshChildren()
    {
        if (_addressSpace is null || Address is null)
        {
            return;
        }

        // Returning early keeps the placeholder, so the children are still read on first opening
        // rather than now.
        if (!_childrenLoaded)
        {
            // Never read: nothing to preserve. EnsureChildren reads the children when the node opens.
            return;
        }

        // Snapshot the existing children indexed by their address.
        var existing = new Dictionary<LogicAddress, LogicNode>();

        foreach (var child in _children)
        {
            var childAddress = child.Address;

            if (childAddress is not null)
            {
                // A later child with the same address replaces an earlier one, so only the last of
                // any duplicates can be reused.
                existing[childAddress] = child;
            }
        }

        var rebuilt = new List<LogicNode>();

        foreach (var fresh in _addressSpace.Browse(Address))
        {
            if (!_includeMembers && fresh.Kind is LogicNodeKind.Member)
            {
                continue;
            }

            LogicNode child;

            // Requiring the same kind makes an address that changed from folder to variable, or
            // back, get a new node with its own glyph and disclosure rule.
            if (fresh.Address is not null && existing.TryGetValue(fresh.Address, out var kept) && kept.Kind == fresh.Kind)
            {
                // Same stable entry as before: keep the node (and its expansion / loaded state) and
                // recurse so its children can themselves reuse what they still know.
                kept.RefreshChildren();
                // A kept node keeps its old Name, card and glyph inputs; only its children are
                // re-read.
                child = kept;
            }
            else
            {
                // New entries start collapsed, with a placeholder if they have children.
                child = new LogicNode(fresh, _addressSpace, _includeMembers);
            }

            rebuilt.Add(child);
        }

        _children = rebuilt;
    }
}
