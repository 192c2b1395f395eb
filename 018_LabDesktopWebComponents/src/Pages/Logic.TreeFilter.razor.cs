/*
 * Keeps the Logic page's tree in step with selection, filtering and the browser. OpenFocused turns
 * the Focus parameter into a selection: it expands the matching section, selects the item and
 * raises a tree-reveal request. OnAfterRenderAsync serves that request over JS interop after a
 * render, together with any queued asset scroll or focus request. ApplyFilter builds a separate
 * copy of the tree from the address space, the runtime action and trigger lists and the assets
 * branch, and TreeRoots shows that copy while a filter is set. Reads of the live roots and their
 * children run inside State.TreeGate's scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Logic
{
    /// <summary>
    /// Looks the parsed id up in variables, alarms, actions and triggers, in that order, and the
    /// first list that holds it wins.
    /// </summary>
    private void OpenFocused()
    {
        if (EditorFocus.Parse(Focus) is not { } focus)
        {
            // A Focus that does not parse leaves the tree and the selection untouched.
            return;
        }

        if (State.Runtime.Variables.FirstOrDefault(candidate => candidate.Id == focus) is { } variable)
        {
            ExpandAddressRoot(LogicRoot.Variables);
            SelectVariable(variable);
        }
        else if (State.Runtime.Alarms.FirstOrDefault(candidate => candidate.Id == focus) is { } alarm)
        {
            ExpandAddressRoot(LogicRoot.Alarms);
            SelectAlarm(alarm);
        }
        else if (State.Runtime.Actions.FirstOrDefault(candidate => candidate.Id == focus) is { } action)
        {
            ExpandSection(State.IsActionsRoot);
            SelectAction(action);
        }
        else if (State.Runtime.Triggers.FirstOrDefault(candidate => candidate.Id == focus) is { } trigger)
        {
            ExpandSection(State.IsTriggersRoot);
            SelectTrigger(trigger);
        }
        else
        {
            // The id is in none of the lists, so the method returns without raising a reveal for a
            // selection that did not change.
            return;
        }

        // Raising only marks the request as pending; OnAfterRenderAsync serves it after a later
        // render.
        _treeReveal.Raise();
    }

    /// <summary>
    /// Finds the top-level row whose address is the root itself, with zero segments. EnsureChildren
    /// runs before expanding so the opened row has children to draw.
    /// </summary>
    private void ExpandAddressRoot(LogicRoot root)
    {
        using (State.TreeGate.EnterScope())
        {
            var node = State.TreeRoots.FirstOrDefault(node => node.Address is { Root: var treeRoot, Segments.Count: 0 } && treeRoot == root);
            if (node is not null)
            {
                node.EnsureChildren();
                node.IsExpanded = true;
            }
        }
    }

    /// <summary>
    /// Action and trigger sections have no address root, so they are found by a predicate such as
    /// State.IsActionsRoot.
    /// </summary>
    private void ExpandSection(Func<LogicNode, bool> isSection)
    {
        using (State.TreeGate.EnterScope())
        {
            var node = State.TreeRoots.FirstOrDefault(isSection);
            if (node is not null)
            {
                node.IsExpanded = true;
            }
        }
    }

    /// <summary>
    /// On the first render this starts the tick and asks for one more render. Then each queued
    /// scroll, focus or reveal request is sent once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            StartTick();
            await InvokeAsync(StateHasChanged);
        }

        if (_assetScrollAction is { } scrollAction)
        {
            // The field is cleared before the await, so a render that happens during the interop
            // call does not send the same scroll again.
            _assetScrollAction = null;
            await _interop.WiringAsync(
                "fentatiaAssets.catalogScroll",
                "the library's card column comes back at the top instead of where it was left",
                () => JS.InvokeVoidAsync("fentatiaAssets.catalogScroll", scrollAction).AsTask());
        }

        if (_assetFocusTargetId is { } focusTarget)
        {
            // The queued values are copied and the fields reset before the await. A request queued
            // meanwhile waits for the next render instead of being lost.
            var focusFallback = _assetFocusFallbackId;
            var reveal = _assetFocusReveal;
            _assetFocusTargetId = null;
            _assetFocusFallbackId = null;
            _assetFocusReveal = false;
            await _interop.WiringAsync(
                "fentatiaAssets.focusById",
                "keyboard focus stays where it was instead of landing on the item just opened",
                () => JS.InvokeVoidAsync("fentatiaAssets.focusById", focusTarget, focusFallback, reveal).AsTask());
        }

        // Pending is cleared through _treeReveal and not here; SelectNode also clears it.
        if (_treeReveal.Pending)
        {
            await _interop.WiringAsync(
                "fentatiaMasterDetail.revealSelectedTreeRow",
                "the tree stays where it was drawn, with the selected row out of sight",
                () => _treeReveal.ServeAsync(JS));
        }
    }

    /// <summary>
    /// Holds one pending request, so a second call before the next render replaces the first and
    /// only the latest target gets focus.
    /// </summary>
    private void QueueAssetFocus(string targetId, string? fallbackId = null, bool reveal = false)
    {
        _assetFocusTargetId = targetId;
        _assetFocusFallbackId = fallbackId;
        _assetFocusReveal = reveal;
    }

    /// <summary>
    /// Only the latest action is kept; an earlier one still waiting is overwritten.
    /// </summary>
    private void QueueAssetScroll(string action) => _assetScrollAction = action;

    private void Report(string message, bool isError = false) => Feed.Report(message, isError);

    private void Report(Exception exception, bool isError = false) => Feed.Report(RefusalText(exception), isError);

    /// <summary>
    /// Tries the station-lock text first and uses the configuration-name text only when that is
    /// null; if neither recognises the exception, the result is null.
    /// </summary>
    internal string? RefusalText(Exception exception) =>
        StationLockRefusalText.Of(exception, Vocabulary) ?? ConfigurationNameRefusalText.Of(exception, Vocabulary);


    // --- Tree --------------------------------------------------------------

    /// <summary>
    /// The workspace every tree row and the editor it opens bind to.
    /// </summary>
    public LogicWorkspaceState Workspace => State;

    public Lab.Desktop.Application.Presentation.Logic.LogicSelectionContext CurrentContext => _currentContext;

    public VariableDefinition? SelectedVariable => _selectedVariable;

    public ActionDefinition? SelectedAction => _selectedAction;

    public TriggerDefinition? SelectedTrigger => _selectedTrigger;

    public AlarmDefinition? SelectedAlarm => _selectedAlarm;

    public AssetRow? SelectedAsset => _selectedAsset;

    public IReadOnlyList<PointRow> FolderChildren => _folderChildren;

    /// <summary>
    /// Falls back to FolderGlyph when no node is selected or its glyph is null or empty.
    /// </summary>
    public string FolderHeadingGlyph => _selectedNode?.Glyph is { Length: > 0 } glyph ? glyph : FolderGlyph;

    public string FolderHeading => _selectedNode?.Name ?? string.Empty;

    /// <summary>
    /// The address text behind the selected branch. Null where it is empty or the
    /// folder heading already says it.
    /// </summary>
    public string? FolderAddressText
    {
        get
        {
            // Example: with heading "Pumps", expression "Pumps" gives null, while "Plant.Pumps" is
            // returned.
            if (_selectedNode?.ExpressionText is not { Length: > 0 } expression ||
                string.Equals(expression, FolderHeading, StringComparison.Ordinal))
            {
                return null;
            }

            return expression;
        }
    }

    /// <summary>
    /// What a namespace branch holds, named once under the branch heading.
    /// </summary>
    public string FolderSub => _selectedNode switch
    {
        null => string.Empty,
        { } node when State.IsActionsRoot(node) => L["FolderSub_Actions"].Value,
        { } node when State.IsTriggersRoot(node) => L["FolderSub_Triggers"].Value,
        { Address: { Root: LogicRoot.Variables, Segments.Count: 0 } } => L["FolderSub_Variables"].Value,
        { Address: { Root: LogicRoot.Alarms, Segments.Count: 0 } } => L["FolderSub_Alarms"].Value,
        _ => L["FolderSub_Branch"].Value,
    };

    /// <summary>The glyph on a point's card and heading.</summary>
    public string PointGlyph => _selectedNode?.Glyph is { Length: > 0 } glyph ? glyph : NodeGlyphs.UntypedValue;

    public string PointName => _selectedNode?.Name ?? string.Empty;

    public string PointAddress => _pointAddress;

    public string PointValue => _pointValue;

    public PointPicture? PointShown => _pointPicture;

    public string PointQuality => _pointQuality;

    public string PointTimestamp => _pointTimestamp;

    public bool ShowFolderPanel => _showFolderPanel;

    public bool ShowPointDetails => _showPointDetails;

    public bool ShowAssetsOverview => _showAssetsOverview;

    public bool ShowImagesPanel => _showImagesPanel;

    public bool ShowEmptyState => _showEmptyState;

    /// <summary>
    /// Returns the filtered copy while a filter is active; ApplyFilter sets it to null for a blank
    /// filter, which brings the live roots back.
    /// </summary>
    public IReadOnlyList<LogicNode> TreeRoots => _filteredRoots ?? State.TreeRoots;

    private static bool HasRealChildren(LogicNode node) => node.Children.Count > 0;

    private static int? RowCount(LogicNode node) => node.Count;

    private static AlarmPriority? RowAlarm(LogicNode node) => node.WorstAlarm;

    /// <summary>
    /// Compares by reference. Filtered rows are new LogicNode instances, so a node selected in one
    /// tree does not show as selected in the other.
    /// </summary>
    private bool IsNodeSelected(LogicNode node) => ReferenceEquals(node, _selectedNode);

    /// <summary>
    /// Expanding loads children on demand and marks alarm activity for that node under the gate;
    /// collapsing only clears the flag.
    /// </summary>
    private void OnNodeExpanded(LogicNode node, bool expanded)
    {
        node.IsExpanded = expanded;
        if (expanded)
        {
            using (State.TreeGate.EnterScope())
            {
                node.EnsureChildren();
                State.MarkAlarmActivity([node]);
            }
        }
    }

    /// <summary>
    /// Built once on first use. It reads TreeRoots through a delegate, so it follows whichever
    /// tree, filtered or live, is current.
    /// </summary>
    private ITreeExpansion Expansion =>
        _expansion ??= new TreeExpansion<LogicNode>(() => TreeRoots, node => node.Children, HasRealChildren, OnNodeExpanded, StateHasChanged);

    private void SelectNode(LogicNode node)
    {
        // Drops a reveal that was raised but not yet served, so picking a row is not followed by a
        // scroll to an earlier target.
        _treeReveal.Clear();
        ClearMark();
        _selectedNode = node;
        UpdateSelection();
    }

    private void OnFilterChanged(string value)
    {
        _filterText = value;
        ApplyFilter();
    }

    /// <summary>
    /// Slices the tree by the filter, branch by branch. A name that matches keeps
    /// its whole branch; otherwise only the matching descendants show. Rebuilt on
    /// each keystroke.
    /// </summary>
    private void ApplyFilter()
    {
        if (string.IsNullOrWhiteSpace(_filterText))
        {
            _filteredRoots = null;
            return;
        }

        // The term is trimmed, so "  pump " searches for "pump".
        var term = _filterText.Trim();
        var roots = new List<LogicNode>();
        // Browse(null) yields the top-level address branches. The Assets root is skipped here
        // because AddFilteredAssets takes assets from the live tree instead.
        foreach (var node in AddressSpace.Browse(null))
        {
            if (node.Address?.Root is LogicRoot.Assets)
            {
                continue;
            }

            if (BuildFilteredAddress(node, term) is { } filtered)
            {
                roots.Add(filtered);
            }
        }

        // Actions and triggers are not browsed from the address space; fresh member nodes are
        // built from the runtime lists on every rebuild.
        AddFilteredSection(roots, "Actions", NodeGlyphs.Action, term,
            State.Runtime.Actions.Select(a => new LogicNode(a.Name, LogicNodeKind.Member, a, null)).ToList());
        AddFilteredSection(roots, "Triggers", NodeGlyphs.Trigger, term,
            State.Runtime.Triggers.Select(t => new LogicNode(t.Name, LogicNodeKind.Member, t)).ToList());
        AddFilteredAssets(roots, term);

        // The roots are fresh nodes, so counts and alarm marks are applied to them again after
        // ordering.
        _filteredRoots = LogicTreeGroups.Order(roots);
        RefreshFilteredIndicators();
    }

    private void AddFilteredSection(List<LogicNode> roots, string name, string glyph, string term, IReadOnlyList<LogicNode> all)
    {
        // Example: the term "trig" matches the name "Triggers", so every trigger is listed; the
        // term "pump" lists only triggers whose names contain it, and the section is dropped when
        // there are none.
        var nameMatches = Match(name, term);
        var matched = nameMatches
            ? all
            : [.. all.Where(node => Match(node.Name, term))];
        if (!nameMatches && matched.Count == 0)
        {
            return;
        }

        var node = new LogicNode(name, LogicNodeKind.Folder, (ActionDefinition?)null, glyph);
        node.SetChildren(matched);
        // A section kept only because its name matches has no children and so stays collapsed.
        node.IsExpanded = matched.Count > 0;
        roots.Add(node);
    }

    private void AddFilteredAssets(List<LogicNode> roots, string term)
    {
        LogicNode? assets;
        List<LogicNode> matched;
        // The live assets branch and its children are read under the gate; the rest of the method
        // works on the copied list.
        using (State.TreeGate.EnterScope())
        {
            assets = State.TreeRoots.FirstOrDefault(State.IsAssetsOverview);
            matched = assets is null ? [] : [.. assets.Children.Where(child => Match(child.Name, term))];
        }

        if (assets is null)
        {
            return;
        }

        // When no child matches, the live assets node itself is added, with all its children, but
        // only if its name matches.
        if (matched.Count == 0)
        {
            if (Match(assets.Name, term))
            {
                roots.Add(assets);
            }

            return;
        }

        // Matching children go into a new folder node, so the live assets node keeps its own
        // children.
        var trimmed = new LogicNode(assets.Name, LogicNodeKind.Folder, (ActionDefinition?)null, assets.Glyph);
        trimmed.SetChildren(matched);
        trimmed.IsExpanded = true;
        roots.Add(trimmed);
    }

    /// <summary>
    /// Works recursively: a leaf is kept only if its name matches, and a folder is kept if its name
    /// matches or any descendant survives. Example: with the term "temp", folder "Boiler" holding
    /// "TempIn" is kept, expanded, with only TempIn.
    /// </summary>
    private LogicNode? BuildFilteredAddress(LogicBrowseNode node, string term)
    {
        var nameMatches = Match(node.Name, term);
        if (node.Kind != LogicNodeKind.Folder)
        {
            return nameMatches ? new LogicNode(node, AddressSpace, includeMembers: false) : null;
        }

        var children = new List<LogicNode>();
        foreach (var child in AddressSpace.Browse(node.Address))
        {
            // Member children are skipped while filtering, as in the full tree.
            if (child.Kind == LogicNodeKind.Member)
            {
                continue;
            }

            if (BuildFilteredAddress(child, term) is { } filtered)
            {
                children.Add(filtered);
            }
        }

        // Neither the folder nor anything below it matches, so the whole branch is left out.
        if (!nameMatches && children.Count == 0)
        {
            return null;
        }

        var trimmed = new LogicNode(node, AddressSpace, includeMembers: false);
        if (children.Count > 0)
        {
            trimmed.SetChildren(children);
            trimmed.IsExpanded = true;
            return trimmed;
        }

        // A folder that matched by name but has no matching descendants shows its full contents,
        // and it is expanded only if it has any.
        trimmed.EnsureChildren();
        trimmed.IsExpanded = trimmed.Children.Count > 0;
        return trimmed;
    }

    private static bool Match(string text, string term) => TextSearch.Contains(text, term);

    /// <summary>
    /// Refreshes the alarm marks and the counts on the filtered top-level rows.
    /// </summary>
    private void RefreshFilteredIndicators()
    {
        if (_filteredRoots is null)
        {
            return;
        }

        State.MarkAlarmActivity(_filteredRoots);
        foreach (var node in _filteredRoots)
        {
            // Only top-level rows get a count: address roots with zero segments are matched by
            // root, and sections by name. The counts are full totals, not match counts; if two of
            // ten actions survive the filter, the Actions row still shows 10.
            node.Count = node.Address is { Segments.Count: 0 } address
                ? address.Root switch
                {
                    LogicRoot.Variables => State.Runtime.Variables.Count,
                    LogicRoot.Alarms => State.Runtime.Alarms.Count,
                    _ => null,
                }
                : node.Name switch
                {
                    "Actions" => State.Runtime.Actions.Count,
                    "Triggers" => State.Runtime.Triggers.Count,
                    "Assets" => State.AssetCount,
                    _ => null,
                };
        }
    }

    private void OpenNewMenu(ElementReference anchor)
    {
        // The menu opens only with configure permission and no situation reason blocking it.
        if (!HasLogicConfigure || LogicConfigureSituationReason is not null)
        {
            return;
        }

        _treeMenu.ShowFor(anchor, BuildNewMenu());
    }

    /// <summary>
    /// The tree header's + — the creation menu: the four definitions at the top
    /// level, and New folder as a submenu of its destinations.
    /// </summary>
    private RenderFragment BuildNewMenu() => builder =>
    {
        AddNewItem(builder, VariableGlyph, L["Menu_NewVariable"], NewVariable);
        AddNewItem(builder, ActionGlyph, L["Menu_NewAction"], NewAction);
        AddNewItem(builder, TriggerGlyph, L["Menu_NewTrigger"], NewTrigger);
        AddNewItem(builder, AlarmGlyph, L["Menu_NewAlarm"], NewAlarm);
        MenuContent.Separator(builder);
        // Offers one folder destination per section, in the order variables, alarms, actions,
        // triggers, and passes the situation reason as the submenu's disabled state and text.
        MenuContent.Submenu(builder, FolderGlyph, L["Menu_NewFolder"], sub =>
        {
            AddNewFolderDestination(sub, LogicSection.Variables);
            AddNewFolderDestination(sub, LogicSection.Alarms);
            AddNewFolderDestination(sub, LogicSection.Actions);
            AddNewFolderDestination(sub, LogicSection.Triggers);
        }, LogicConfigureSituationReason is not null, LogicConfigureSituationReason);
    };
}
