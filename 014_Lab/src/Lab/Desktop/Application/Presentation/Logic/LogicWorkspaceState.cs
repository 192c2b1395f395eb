using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Reporting;

namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>The Logic workspace: tag tree, assets, tag runtime.
/// Notifies after snapshots are built, never from inside the background services.</summary>
public sealed class LogicWorkspaceState : ObservableState, IDisposable
{
	private readonly IVariableService _service;
	private readonly IActionService _actionService;
	private readonly ITriggerService _triggerService;
	private readonly IAlarmService _alarmService;
	private readonly ILogicFolderService _folderService;
	private readonly ILogicReferenceService? _references;
	private readonly ILogicRuntime _runtime;
	private readonly ILogicAddressSpace _addressSpace;
	private readonly IUserAssetService _assets;
	private LogicNode? _actionsRoot;
	private LogicNode? _triggersRoot;
	private LogicNode? _assetsRoot;
	private LogicNode? _imagesFolder;
	private LogicNode? _iconsFolder;
	private LogicNode? _colorsFolder;
	private LogicNode? _symbolsFolder;
	private LogicNode? _connectionTypesFolder;
	private long _assetRevision;
	private long _assetChangeVersion;
	private long _assetAppliedChangeVersion;
	private readonly SemaphoreSlim _assetRefreshGate = new(1, 1);
	private IReadOnlyList<UserAsset> _userColorAssets = [];
	private IReadOnlyList<UserAsset> _userIconAssets = [];
	private IReadOnlyList<UserAsset> _userSymbolAssets = [];
	private bool _disposed;
	private int _indicatorRefreshRunning;

	/// <summary>Guards the tree against a commit landing beside a later read: each
	/// change is applied whole under this lock, and every reader takes a snapshot
	/// under it too.</summary>
	private readonly Lock _treeGate = new();

	public IReadOnlyList<LogicNode> TreeRoots { get; private set; } = [];

	public IReadOnlyList<AssetRow> Assets { get; private set; } = [];

	public IReadOnlyList<ColorRow> ColorItems { get; private set; } = [];

	public IReadOnlyList<SymbolCatalogItem> SymbolItems { get; private set; } = [];

	/// <summary>The tree rebuild kicked off by a committed change, for tests to await.</summary>
	internal Task RegistryChangeApplied { get; private set; } = Task.CompletedTask;

	public LogicWorkspaceState(
		IVariableService service,
		IActionService actionService,
		ITriggerService triggerService,
		IAlarmService alarmService,
		ILogicFolderService folderService,
		ILogicRuntime runtime,
		ILogicAddressSpace addressSpace,
		IUserAssetService assets,
		ILogicReferenceService? references = null)
	{
		_service = service;
		_actionService = actionService;
		_triggerService = triggerService;
		_alarmService = alarmService;
		_folderService = folderService;
		_runtime = runtime;
		_addressSpace = addressSpace;
		_assets = assets;
		_references = references;
		_runtime.AlarmTransitioned += OnAlarmTransitioned;
		_runtime.Changed += OnRegistryChanged;
		_assets.Changed += OnAssetsChanged;
	}

	public Task<IReadOnlyList<LogicUsage>> FindVariableUsagesAsync(Guid variableId, CancellationToken cancellationToken = default)
		=> References.FindVariableUsagesAsync(variableId, cancellationToken);

	public Task<IReadOnlyList<LogicUsage>> FindAlarmUsagesAsync(Guid alarmId, CancellationToken cancellationToken = default)
		=> References.FindAlarmUsagesAsync(alarmId, cancellationToken);

	public Task<IReadOnlyList<LogicUsage>> FindActionUsagesAsync(Guid actionId, CancellationToken cancellationToken = default)
		=> References.FindActionUsagesAsync(actionId, cancellationToken);

	private ILogicReferenceService References
		=> _references ?? throw new InvalidOperationException("No Logic reference reader is composed.");

	#region Tree and the asset library

	/// <summary>The guard every tree change takes. Keep the critical section to the
	/// in-memory work; anything that awaits releases it first.</summary>
	public Lock TreeGate => _treeGate;

	/// <summary>Whether the library holds any image — drives the Assets overview.</summary>
	public bool HasAssets => Assets.Count > 0;

	/// <summary>Changes with every rebuild of the asset rows, so the view can release
	/// decoded icons the workspace no longer holds.</summary>
	public long AssetRevision => Interlocked.Read(ref _assetRevision);

	/// <summary>Images in the user library — the <c>Assets.Images</c> tag count.</summary>
	public int ImageCount => Assets.Count;

	/// <summary>User icons plus the shared catalog — the <c>Assets.Icons</c> tag count.</summary>
	public int IconCount { get; private set; }

	/// <summary>User colors plus the shared catalog — the <c>Assets.Colors</c> tag count.</summary>
	public int ColorCount => ColorItems.Count;

	/// <summary>User symbols plus the system catalog — the <c>Assets.Symbols</c> tag count.</summary>
	public int SymbolCount => SymbolItems.Count;

	/// <summary>Connection classes in the fixed catalog — the <c>Assets.ConnectionTypes</c> tag count.</summary>
	public int ConnectionTypeCount => ConnectionTypeCatalog.All.Count;

	/// <summary>Everything the library counts as an asset — the <c>Assets</c> folder's number beside its tag.</summary>
	public int AssetCount => ImageCount + IconCount + ColorCount + SymbolCount + ConnectionTypeCount;

	/// <summary>The same version map the OPC UA server projects onto its nodes, so the
	/// View page validates writes and resolves crosslinks from authored versions.</summary>
	public ILogicAddressSpace AddressSpace => _addressSpace;

	public ILogicRuntime Runtime => _runtime;

	/// <summary>The file behind an asset, for paths the picker no longer carries.</summary>
	public string ResolveAssetPath(Guid id) => _assets.ResolvePath(id);

	public async Task LoadAsync()
	{
		// The lock is released before awaiting the asset load, since a lock cannot be held across
		// an await.
		lock (_treeGate)
		{
			RebuildTree();
		}

		await RefreshAssetsAsync();

		lock (_treeGate)
		{
			// Indicators run after the asset load, because the asset counts depend on it.
			RefreshTreeIndicators();
		}

		Raise();
	}


	private void RebuildTree()
	{
		static LogicNode synthetic(string name, string glyph)
			=> new(name, LogicNodeKind.Folder, (ActionDefinition?)null, glyph);

		var roots = new List<LogicNode>();

		foreach (var nav in _addressSpace.Browse(null))
		{
			// The address space's own Assets root gives way to the synthetic overview below.
			if (nav.Address is { Root: LogicRoot.Assets }) continue;
			roots.Add(new LogicNode(nav, _addressSpace, includeMembers: false));
		}

		// Synthetic roots for the definition sections, filled from the registry.
		_actionsRoot = synthetic(LogicSectionWords.Of(LogicSection.Actions), NodeGlyphs.Action);
		roots.Add(_actionsRoot);
		RebuildActionsBranch();
		_triggersRoot = synthetic(LogicSectionWords.Of(LogicSection.Triggers), NodeGlyphs.Trigger);
		roots.Add(_triggersRoot);
		RebuildTriggersBranch();

		// Assets overview - always present, empty until something is saved. The
		// library and the built-in catalogs sit in its folders.
		_assetsRoot = synthetic("Assets", NodeGlyphs.Assets);
		_imagesFolder = synthetic("Images", NodeGlyphs.Images);
		_iconsFolder = synthetic("Icons", NodeGlyphs.Icons);
		_colorsFolder = synthetic("Colors", NodeGlyphs.Colors);
		_symbolsFolder = synthetic("Symbols", NodeGlyphs.Symbols);
		_connectionTypesFolder = synthetic("Connection types", NodeGlyphs.ConnectionTypes);
		_assetsRoot.SetChildren([_imagesFolder, _iconsFolder, _colorsFolder, _symbolsFolder, _connectionTypesFolder]);
		roots.Add(_assetsRoot);

		TreeRoots = LogicTreeGroups.Order([.. roots]);
	}


	/// <summary>Re-reads the Variables root's children from the address space.</summary>
	private void RefreshVariablesBranch()
	{
		var node = VariablesRoot;
		node?.RefreshChildren();
	}

	private void RefreshAlarmsBranch() => AlarmsRoot?.RefreshChildren();

	private LogicNode? VariablesRoot => TreeRoots.FirstOrDefault(n => n.Address?.Root == LogicRoot.Variables);

	private LogicNode? AlarmsRoot => TreeRoots.FirstOrDefault(n => n.Address?.Root == LogicRoot.Alarms);

	/// <summary>Unfolds the tree down to <paramref name="variable"/>'s row and returns it,
	/// or null when the page has no row for it. Used by the creation landing, which
	/// opens the tab after the tree has been rebuilt.</summary>
	public LogicNode? RevealVariable(VariableDefinition variable)
	{
		lock (_treeGate)
		{
			return Reveal(VariablesRoot, node => node.Variable?.Id == variable.Id);
		}
	}

	public LogicNode? RevealAlarm(AlarmDefinition alarm)
	{
		lock (_treeGate)
		{
			return Reveal(AlarmsRoot, node => node.Alarm?.Id == alarm.Id);
		}
	}

	public LogicNode? RevealAction(ActionDefinition action)
	{
		lock (_treeGate)
		{
			return Reveal(_actionsRoot, node => node.Action?.Id == action.Id);
		}
	}

	public LogicNode? RevealTrigger(TriggerDefinition trigger)
	{
		lock (_treeGate)
		{
			return Reveal(_triggersRoot, node => node.Trigger?.Id == trigger.Id);
		}
	}

	/// <summary>The landing for a variable's creation event — a query against current
	/// state (the variable still has the page, and its row is revealed), so the tab
	/// does not depend on the composition being alive to receive the event.</summary>
	public Shell.CreationLanding<LogicNode>? LandingOf(VariableDefinition variable)
	{
		ArgumentNullException.ThrowIfNull(variable);
		return Landing(() => VariablesRoot, node => node.Variable?.Id == variable.Id);
	}

	/// <inheritdoc cref="LandingOf(VariableDefinition)"/>
	public Shell.CreationLanding<LogicNode>? LandingOf(AlarmDefinition alarm)
	{
		ArgumentNullException.ThrowIfNull(alarm);
		return Landing(() => AlarmsRoot, node => node.Alarm?.Id == alarm.Id);
	}

	/// <inheritdoc cref="LandingOf(VariableDefinition)"/>
	public Shell.CreationLanding<LogicNode>? LandingOf(ActionDefinition action)
	{
		ArgumentNullException.ThrowIfNull(action);
		return Landing(() => _actionsRoot, node => node.Action?.Id == action.Id);
	}

	/// <inheritdoc cref="LandingOf(VariableDefinition)"/>
	public Shell.CreationLanding<LogicNode>? LandingOf(TriggerDefinition trigger)
	{
		ArgumentNullException.ThrowIfNull(trigger);
		return Landing(() => _triggersRoot, node => node.Trigger?.Id == trigger.Id);
	}

	private Shell.CreationLanding<LogicNode>? Landing(
		Func<LogicNode?> section,
		Func<LogicNode, bool> match)
	{
		lock (_treeGate)
		{
			var root = section();
			if (root is null || Reveal(root, match) is null)
			{
				return null;
			}

			return Shell.CreationLandings.Of([root], node => node.Children, match);
		}
	}

	/// <summary>The landing after a folder deletion: the parent folder's row, or the
	/// section's root when there is no parent row to reveal.</summary>
	public Shell.DeletionLanding<LogicNode>? ParentLandingOf(LogicSection section, Guid? parentFolderId)
	{
		lock (_treeGate)
		{
			var root = SectionRoot(section);
			if (root is null)
			{
				return null;
			}

			Shell.DeletionLanding<LogicNode>? landing = null;
			if (parentFolderId is { } folderId)
			{
				var parent = Reveal(root, node => FolderFor(node)?.Id == folderId);
				if (parent is not null)
				{
					landing = Shell.DeletionLandings.Of([root], node => node.Children, node => FolderFor(node)?.Id == folderId);
				}
			}

			// With no parent folder, or a parent row that cannot be found, the landing falls back
			// to the section root.
			landing ??= new Shell.DeletionLanding<LogicNode>(root, [root]);

			// Read the parent once, even a primed page — the deleted folder's own row
			// is not among its children.
			landing.Page.EnsureChildren();
			foreach (var open in landing.Open)
			{
				open.IsExpanded = true;
			}

			return landing;
		}
	}

	private LogicNode? SectionRoot(LogicSection section) => section switch
	{
		LogicSection.Variables => VariablesRoot,
		LogicSection.Alarms => AlarmsRoot,
		LogicSection.Actions => _actionsRoot,
		_ => _triggersRoot,
	};

	private static LogicNode? Reveal(LogicNode? branch, Func<LogicNode, bool> match)
	{
		if (branch is null)
		{
			return null;
		}
		// Loads lazy children so a collapsed folder can still be searched.
		branch.EnsureChildren();
		foreach (var child in branch.Children)
		{
			if (match(child))
			{
				// Every ancestor on the path to the match is expanded as the recursion returns.
				branch.IsExpanded = true;
				return child;
			}

			if (child.Kind == LogicNodeKind.Folder
				&& Reveal(child, match) is { } nested)
			{
				branch.IsExpanded = true;
				return nested;
			}
		}

		return null;
	}


	/// <summary>The Actions branch is synthetic, like the bucket roots — its
	/// children come from the registry, not a provider, so the tree rebuilds
	/// them in place when the set changes.</summary>
	private void RebuildActionsBranch()
		=> RebuildSyntheticBranch(_actionsRoot, () => BuildSectionChildren(
			LogicSection.Actions,
			null,
			_runtime.Actions,
			action => action.FolderId,
			action => new LogicNode(action.Name, LogicNodeKind.Member, action, null)));

	private void RebuildTriggersBranch()
		=> RebuildSyntheticBranch(_triggersRoot, () => BuildSectionChildren(
			LogicSection.Triggers,
			null,
			_runtime.Triggers,
			trigger => trigger.FolderId,
			trigger => new LogicNode(trigger.Name, LogicNodeKind.Member, trigger)));


	private static void RebuildSyntheticBranch(LogicNode? branch, Func<List<LogicNode>> build)
	{
		if (branch is null)
		{
			return;
		}

		var open = new HashSet<Guid>();
		CollectOpenFolders(branch, open);

		// Built children are re-expanded before they are attached, so open folders survive the
		// rebuild by folder id.
		var children = build();
		if (open.Count > 0)
		{
			ReopenFolders(children, open);
		}

		branch.SetChildren(children);
	}

	private static void CollectOpenFolders(LogicNode node, HashSet<Guid> open)
	{
		foreach (var child in node.Children)
		{
			if (child.Folder is { } folder)
			{
				if (child.IsExpanded)
				{
					open.Add(folder.Id);
				}

				CollectOpenFolders(child, open);
			}
		}
	}

	private static void ReopenFolders(IReadOnlyList<LogicNode> children, HashSet<Guid> open)
	{
		foreach (var child in children)
		{
			if (child.Folder is { } folder)
			{
				// Folders not open before are set collapsed explicitly.
				child.IsExpanded = open.Contains(folder.Id);
				ReopenFolders(child.Children, open);
			}
		}
	}

	/// <summary>Folders first, each with its own children, then the items filed at
	/// this level.</summary>
	private List<LogicNode> BuildSectionChildren<TItem>(
		LogicSection section,
		Guid? parentId,
		IReadOnlyList<TItem> items,
		Func<TItem, Guid?> folderOf,
		Func<TItem, LogicNode> nodeOf)
	{
		var children = new List<LogicNode>();
		foreach (var folder in LogicFolderPath.ChildrenOf(_runtime.Folders, section, parentId))
		{
			var node = new LogicNode(folder.Name, folder);
			node.SetChildren(BuildSectionChildren(section, folder.Id, items, folderOf, nodeOf));
			children.Add(node);
		}

		foreach (var item in items)
		{
			if (folderOf(item) == parentId)
			{
				children.Add(nodeOf(item));
			}
		}

		return children;
	}

	/// <summary>A committed change re-syncs the touched nodes, so the tree follows a
	/// save made anywhere (another page, an OPC UA client).</summary>
	private void OnRegistryChanged(object? sender, EventArgs e)
	{
		if (_disposed)
		{
			return;
		}

		// Off the committing thread: the rebuild walks the address space and assets
		// can block when one is unreachable, and the committing thread is the
		// background compile's worker.
		RegistryChangeApplied = Task.Run(ApplyRegistryChange);
	}

	private void ApplyRegistryChange()
	{
		try
		{
			bool changed;
			lock (_treeGate)
			{
				// Both steps always run because of "|=", and indicators are refreshed only when a
				// step reports a change.
				changed = ApplySyntheticSections();
				changed |= ApplyAddressedSections();
				if (changed)
				{
					RefreshTreeIndicators();
				}
			}

			if (changed)
			{
				Raise();
			}
		}
		catch (Exception ex)
		{
			AppLog.For(Domain.Components.Communication.Primitives.LogSource.Logic, "Logic page")
				.Error(ex, "A definition change committed elsewhere could not be applied to the open tree.");
		}
	}

	/// <summary>Actions and Triggers are folder trees of their own, so a commit that
	/// changes either section's shape rebuilds that section's branch, which preserves
	/// which folders are open; otherwise only the names are synced in place.</summary>
	private bool ApplySyntheticSections()
	{
		if (_actionsRoot is null || _triggersRoot is null)
		{
			return false;
		}

		var changed = false;
		if (BranchMatchesRegistry(LogicSection.Actions, _actionsRoot, node => node.Action?.Id))
		{
			foreach (var action in _runtime.Actions)
			{
				changed |= SyncActionNode(action);
			}
		}
		else
		{
			RebuildActionsBranch();
			changed = true;
		}

		if (BranchMatchesRegistry(LogicSection.Triggers, _triggersRoot, node => node.Trigger?.Id))
		{
			foreach (var trigger in _runtime.Triggers)
			{
				changed |= SyncTriggerNode(trigger);
			}
		}
		else
		{
			RebuildTriggersBranch();
			changed = true;
		}

		return changed;
	}

	/// <summary>Does an open branch still hold exactly what the registry holds? A pruning
	/// sync has to know this first: a tree captured a moment ago may not reach the items a
	/// committer wrote after the capture, and pruning it against the registry then deletes
	/// rows the registry still has.</summary>
	private bool BranchMatchesRegistry(LogicSection section, LogicNode branch, Func<LogicNode, Guid?> itemIdOf)
	{
		var folders = new Dictionary<Guid, (Guid? ParentId, string Name)>();
		foreach (var folder in _runtime.Folders)
		{
			if (folder.Section == section)
			{
				folders[folder.Id] = (folder.ParentId, folder.Name);
			}
		}

		var items = new Dictionary<Guid, Guid?>();
		bool Matches(LogicNode node, Guid? parentId)
		{
			foreach (var child in node.Children)
			{
				if (child.Folder is { } folder)
				{
					// Removing the folder, rather than looking it up, makes a duplicated row fail
					// the second time it is seen. A folder must also keep its parent and exact
					// name.
					if (folders.Remove(folder.Id, out var stored)
						&& stored.ParentId == parentId
						&& string.Equals(stored.Name, child.Name, StringComparison.Ordinal)
						&& Matches(child, folder.Id))
					{
						continue;
					}

					return false;
				}

				// Items are removed in the same way. A row with no id of this section, or one
				// filed under another parent, is a mismatch.
				if (itemIdOf(child) is { } id && items.Remove(id, out var storedParent) && storedParent == parentId)
				{
					continue;
				}

				return false;
			}

			return true;
		}

		// Items are loaded after the local function is declared but before it runs; Matches reads
		// the filled dictionary.
		foreach (var item in SectionItems(section))
		{
			items[item.Id] = item.Folder;
		}

		// A match needs every tree row consumed against the registry and nothing left over. A
		// registry folder or item with no row fails through the leftover counts.
		return Matches(branch, null) && folders.Count == 0 && items.Count == 0;
	}

	/// <summary>Variables and Alarms mirror their folder trees in their addressed roots; the
	/// open branches follow renames in place and re-read a level whose shape differs.</summary>
	private bool ApplyAddressedSections()
		=> SyncAddressedBranch(LogicSection.Variables, LogicRoot.Variables, VariablesRoot, node => node.Variable?.Id)
		| SyncAddressedBranch(LogicSection.Alarms, LogicRoot.Alarms, AlarmsRoot, node => node.Alarm?.Id);

	/// <summary>Aligns the open branch to the section's folder tree. The first mismatch at a
	/// level makes that level stop early and re-read its children from the address space.</summary>
	private bool SyncAddressedBranch(
		LogicSection section,
		LogicRoot root,
		LogicNode? branch,
		Func<LogicNode, Guid?> itemIdOf)
	{
		if (branch is null)
		{
			return false;
		}

		var filed = SectionItems(section).ToLookup(item => item.Folder);
		return SyncAddressedLevel(section, root, filed, branch, null, itemIdOf);
	}

	private bool SyncAddressedLevel(
		LogicSection section,
		LogicRoot root,
		ILookup<Guid?, (Guid Id, string Name, Guid? Folder)> filed,
		LogicNode node,
		Guid? folderId,
		Func<LogicNode, Guid?> itemIdOf)
	{
		var folders = LogicFolderPath.ChildrenOf(_runtime.Folders, section, folderId);
		var storedFolders = filed[folderId].ToDictionary(item => item.Id, item => item.Name);
		// An unread level holds no children, or a single placeholder without an address. It is
		// re-read only when the registry's "has something" disagrees with the placeholder's
		// presence.
		if (IsUnread(node))
		{
			// Example: a folder with stored children that already shows its placeholder compares
			// true == true, so nothing changes.
			if ((folders.Count > 0 || storedFolders.Count > 0) == node.Children.Count > 0)
			{
				return false;
			}

			node.EnsureChildren(true);
			return true;
		}

		// Folder rows in an addressed branch are matched by name. The id comes from the registry,
		// not from the row.
		var storedChildren = new Dictionary<string, Guid>(StringComparer.Ordinal);
		foreach (var folder in folders)
		{
			storedChildren[folder.Name] = folder.Id;
		}

		var staleFolders = new List<(LogicNode Node, Guid Id)>();
		var sawAddressGap = false;
		foreach (var child in node.Children)
		{
			if (child.Kind == LogicNodeKind.Folder)
			{
				// A folder row the registry no longer has at this level, by exact name, forces a
				// re-read of the whole level.
				if (!storedChildren.Remove(child.Name, out var id))
				{
					return Reread(node);
				}

				staleFolders.Add((child, id));
				continue;
			}

			// An item row is consumed by id, so a duplicate or foreign row triggers a re-read as
			// well.
			if (itemIdOf(child) is not { } itemId || !storedFolders.Remove(itemId, out var stored))
			{
				return Reread(node);
			}

			// A renamed item is patched in place; its address is rebuilt from the stored name and
			// folder path.
			if (!string.Equals(child.Name, stored, StringComparison.Ordinal))
			{
				child.UpdateVariableIdentity(SectionAddress(root, folderId, stored), stored);
				sawAddressGap = true;
			}
		}

		// Anything left unconsumed means the registry holds rows the tree lacks.
		if (storedChildren.Count > 0 || storedFolders.Count > 0)
		{
			return Reread(node);
		}

		var changed = sawAddressGap;
		// Child folders are descended only after this level fully matched. A re-read above already
		// replaced them.
		foreach (var (child, id) in staleFolders)
		{
			changed |= SyncAddressedLevel(section, root, filed, child, id, itemIdOf);
		}

		return changed;
	}

	private static bool Reread(LogicNode node)
	{
		node.RefreshChildren();
		return true;
	}

	private static bool IsUnread(LogicNode node)
		=> node.Children.Count == 0 || (node.Children.Count == 1 && node.Children[0].Address is null);

	public bool IsAssetsOverview(LogicNode node) => ReferenceEquals(node, _assetsRoot);

	public bool IsImagesFolder(LogicNode node) => ReferenceEquals(node, _imagesFolder);

	public bool IsColorsFolder(LogicNode node) => ReferenceEquals(node, _colorsFolder);

	public bool IsIconsFolder(LogicNode node) => ReferenceEquals(node, _iconsFolder);

	public bool IsSymbolsFolder(LogicNode node) => ReferenceEquals(node, _symbolsFolder);

	public bool IsConnectionTypesFolder(LogicNode node) => ReferenceEquals(node, _connectionTypesFolder);

	public bool IsActionsRoot(LogicNode node) => ReferenceEquals(node, _actionsRoot);

	public bool IsTriggersRoot(LogicNode node) => ReferenceEquals(node, _triggersRoot);

	/// <summary>Refreshes the counts on the tree's synthetic roots from current state —
	/// the children come from the registry and library, not from providers that can
	/// signal the tree when they change.</summary>
	public void RefreshTreeIndicators()
	{
		foreach (var root in TreeRoots)
		{
			root.Count = CountFor(root);
		}

		MarkAlarmActivity(TreeRoots);

		if (_assetsRoot is not null)
		{
			_assetsRoot.Count = AssetCount;
		}

		if (_imagesFolder is not null)
		{
			_imagesFolder.Count = ImageCount;
		}

		if (_iconsFolder is not null)
		{
			_iconsFolder.Count = IconCount;
		}

		if (_colorsFolder is not null)
		{
			_colorsFolder.Count = ColorCount;
		}

		if (_symbolsFolder is not null)
		{
			_symbolsFolder.Count = SymbolCount;
		}

		if (_connectionTypesFolder is not null)
		{
			_connectionTypesFolder.Count = ConnectionTypeCount;
		}
	}

	/// <summary>The number beside a root: the registry's count for an addressed section root
	/// or a definition root, the library's for Assets, none for the others.</summary>
	private int? CountFor(LogicNode root)
	{
		// Only addressed roots with no segments, the section roots themselves, get a registry
		// count this way.
		if (root.Address is { Segments.Count: 0 } address)
		{
			return address.Root switch
			{
				LogicRoot.Variables => _runtime.Variables.Count,
				LogicRoot.Alarms => _runtime.Alarms.Count,
				_ => null,
			};
		}

		// Synthetic roots have no address, so they are told apart by display name.
		return root.Name switch
		{
			"Actions" => _runtime.Actions.Count,
			"Triggers" => _runtime.Triggers.Count,
			"Assets" => AssetCount,
			_ => null,
		};
	}

	/// <summary>Markers under the Alarms root, at every level down to the alarm and folder rows
	/// themselves, from the registry. The sweep is one walk of the registry plus one walk of
	/// the tree, not one registry query per row.</summary>
	public void MarkAlarmActivity(IReadOnlyList<LogicNode> roots)
	{
		Dictionary<string, AlarmActivity.Summary>? rollup = null;
		foreach (var root in roots)
		{
			if (root.Address is { Root: LogicRoot.Alarms })
			{
				// The rollup is built lazily, only once and only when an Alarms root is present.
				rollup ??= BuildAlarmRollup();
				MarkAlarmBranch(root, rollup);
			}
		}
	}

	private Dictionary<string, AlarmActivity.Summary> BuildAlarmRollup()
	{
		var rollup = new Dictionary<string, AlarmActivity.Summary>(StringComparer.Ordinal);
		var folders = _runtime.Folders;
		foreach (var alarm in _runtime.Alarms)
		{
			var summary = AlarmActivity.Of(alarm);
			// Alarms with no activity add nothing, so a path with only quiet alarms has no key and
			// its marker clears.
			if (!summary.HasActivity)
			{
				continue;
			}

			var path = string.Empty;
			Accumulate(rollup, path, summary);
			foreach (var segment in LogicFolderPath.Segments(folders, alarm.FolderId))
			{
				// Each alarm adds to the section-root key "" and to every enclosing folder path.
				// Example: folders A then B give the keys "", "A" and "A.B".
				path = path.Length == 0 ? segment : path + "." + segment;
				Accumulate(rollup, path, summary);
			}
		}

		return rollup;
	}

	private static void Accumulate(
		Dictionary<string, AlarmActivity.Summary> rollup,
		string path,
		AlarmActivity.Summary summary)
		=> rollup[path] = rollup.TryGetValue(path, out var existing)
			? AlarmActivity.Merge(existing, summary)
			: summary;

	private static void MarkAlarmBranch(LogicNode node, Dictionary<string, AlarmActivity.Summary> rollup)
	{
		if (node.Alarm is { } alarm)
		{
			// Alarm rows take their own state, not a rollup, and have no children to walk.
			node.WorstAlarm = AlarmActivity.Of(alarm).Worst;
			return;
		}

		if (node.Address is not { Root: LogicRoot.Alarms })
		{
			return;
		}

		// Joined with "." to match the rollup keys. The root has no segments, so it reads the ""
		// key.
		var path = string.Join('.', node.Address.Segments);
		node.WorstAlarm = rollup.TryGetValue(path, out var summary) ? summary.Worst : null;

		foreach (var child in node.Children)
		{
			MarkAlarmBranch(child, rollup);
		}
	}

	/// <summary>Reloads the asset browser rows (metadata only, no image bytes) and
	/// the color, icon and symbol catalogs.</summary>
	public async Task RefreshAssetsAsync()
	{
		var library = await _assets.GetAllAsync();
		var images = library.Where(a => a.Kind == UserAssetKind.Image).ToList();

		lock (_treeGate)
		{
			PopulateAssetRows(images);

			_userColorAssets = [.. library.Where(a => a.Kind == UserAssetKind.Color)];
			_userIconAssets = [.. library.Where(a => a.Kind == UserAssetKind.Icon)];
			_userSymbolAssets = [.. library.Where(a => a.Kind == UserAssetKind.Symbol)];
			RebuildColorItems();
			RebuildSymbolItems();
			// The count uses an empty filter, so it covers every row the unfiltered list shows.
			IconCount = BuildIconRowsCore(_userIconAssets, string.Empty).Count;
			// Image rows are rebuilt from the library, so stale cached children are dropped.
			_imagesFolder?.ClearChildren();

			Interlocked.Increment(ref _assetRevision);
		}
	}

	private void PopulateAssetRows(IReadOnlyList<UserAsset> assets)
	{
		Assets = [.. assets.Select(a => new AssetRow(a.Id, a.Name, _assets.ResolvePath(a.Id), a.IsSystem))];
	}

	/// <summary>User colors first (they shadow same-named catalog entries), then the
	/// built-in palette entries not already taken.</summary>
	private void RebuildColorItems()
	{
		var items = new List<ColorRow>();
		var taken = new HashSet<string>(StringComparer.Ordinal);

		foreach (var asset in _userColorAssets)
		{
			// The first claim on a token wins, so user colors shadow catalog entries of the same
			// token.
			var segment = TagAddressing.Segment(asset.Name);
			if (taken.Add(segment))
			{
				items.Add(new ColorRow(asset.Id, asset.Name, asset.Value ?? string.Empty, false, $"Assets.Colors.{segment}"));
			}
		}

		foreach (var color in Application.Services.Logic.ColorCatalog.All)
		{
			var segment = TagAddressing.Segment(color.Name);
			if (taken.Add(segment))
			{
				items.Add(new ColorRow(Guid.Empty, color.Name, color.Hex, true, $"Assets.Colors.{segment}"));
			}
		}

		ColorItems = items;
	}

	/// <summary>User icons first, then catalog icons not shadowing an existing token.
	/// Reads captured library state, so a worker may call it off the UI thread.</summary>
	public List<IconRow> BuildIconRows(string filter)
	{
		UserAsset[] userIcons;
		lock (_treeGate)
		{
			userIcons = _userIconAssets.ToArray();
		}

		return BuildIconRowsCore(userIcons, filter);
	}

	private static List<IconRow> BuildIconRowsCore(IReadOnlyList<UserAsset> userIcons, string filter)
	{
		var items = new List<IconRow>(FluentIconCatalog.All.Count + userIcons.Count);
		var term = (filter ?? string.Empty).Trim();
		var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// User icons go newest first, so among same-token names the newest wins. Id breaks ties
		// between equal timestamps.
		foreach (var asset in userIcons.OrderByDescending(item => item.CreatedAt).ThenBy(item => item.Id))
		{
			var segment = TagAddressing.Segment(asset.Name);
			if (taken.Add(segment) && IconMatches(asset.Name, [], term))
			{
				items.Add(new IconRow(asset.Id, asset.Name, asset.Value ?? string.Empty, false, $"Assets.Icons.{segment}", []));
			}
		}

		// Catalog entries are deduplicated by token only among themselves.
		var systemTaken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var glyph in FluentIconCatalog.All)
		{
			if (!IconMatches(glyph.Name, glyph.Tags, term))
			{
				continue;
			}

			var segment = TagAddressing.Segment(glyph.Name);
			if (systemTaken.Add(segment))
			{
				items.Add(new IconRow(Guid.Empty, glyph.Name, glyph.Glyph, true, $"Assets.Icons.{segment}", glyph.Tags));
			}
		}

		// Sorted case-insensitively, then ordinally, then user before system, then by id, giving a
		// stable order.
		return [.. items.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Name, StringComparer.Ordinal).ThenBy(item => item.IsSystem).ThenBy(item => item.Id)];
	}

	private static bool IconMatches(string name, IReadOnlyList<string> tags, string term)
		=> term.Length == 0
		   || TextSearch.Contains(name, term)
		   || tags.Any(t => TextSearch.Contains(t, term));

	private void RebuildSymbolItems()
	{
		var system = SystemSymbolCatalog.All.Select(SystemSymbolCatalog.ToCatalogItem);
		var user = _userSymbolAssets.OrderBy(asset => asset.Name, StringComparer.OrdinalIgnoreCase).Select(asset =>
			SymbolComponentViewModel.ToCatalogItem(asset.Id, asset.Name, SymbolAssetDefinition.Parse(asset.Value)));
		var combined = new List<SymbolCatalogItem>();
		combined.AddRange(system);
		combined.AddRange(user);
		SymbolItems = combined;
	}

	/// <summary>Resolves a saved symbol reference against the current catalog, or null
	/// when it names an asset that is gone (the picker keeps the existing value).</summary>
	public SymbolAssetDefinition? GetSymbolDefinition(string? reference)
	{
		if (SystemSymbolCatalog.Resolve(reference) is { } system)
		{
			return system.Asset;
		}

		if (SymbolReference.TryParseUser(reference, out var id)
			&& _userSymbolAssets.FirstOrDefault(asset => asset.Id == id) is { } asset)
		{
			return SymbolAssetDefinition.Parse(asset.Value);
		}

		return null;
	}

	/// <summary>Imports an image file, shows it in the tree, and returns its row.</summary>
	public async Task<AssetRow> ImportImageAsync(string path, string? displayName = null)
	{
		var asset = await _assets.ImportImageAsync(path, displayName);
		await AwaitAssetProjectionAsync();
		return new AssetRow(asset.Id, asset.Name, _assets.ResolvePath(asset.Id), asset.IsSystem);
	}

	/// <summary>Patches an image's display name in the current rows, without
	/// reloading, so they agree before the page snapshots.</summary>
	public void ApplyRenamedImage(Guid id, string newName)
	{
		lock (_treeGate)
		{
			Assets = [.. Assets.Select(asset => asset.Id == id ? asset with { Name = newName } : asset)];
		}

		Raise();
	}

	public void ApplyRenamedIcon(Guid id, string newName)
	{
		lock (_treeGate)
		{
			_userIconAssets = WithRenamed(_userIconAssets, id, newName);
			// Icon rows are built on demand by BuildIconRows, so only the stored list and the
			// revision change.
			Interlocked.Increment(ref _assetRevision);
		}

		Raise();
	}

	public void ApplyRenamedColor(Guid id, string newName)
	{
		lock (_treeGate)
		{
			_userColorAssets = WithRenamed(_userColorAssets, id, newName);
			RebuildColorItems();
			Interlocked.Increment(ref _assetRevision);
		}

		Raise();
	}

	/// <summary>A detached copy with its name replaced — the mutators edit copies, so the
	/// workspace's stored rows must be replaced, not mutated in place.</summary>
	private static IReadOnlyList<UserAsset> WithRenamed(IReadOnlyList<UserAsset> library, Guid id, string newName)
		=> [.. library.Select(asset =>
		{
			if (asset.Id != id)
			{
				return asset;
			}

			// The rename edits a detached copy, so instances already handed out keep their name.
			var copy = asset.CreateDetachedCopy();
			copy.Name = newName;
			return copy;
		})];

	/// <summary>Deletes an asset; references to it are treated as missing afterwards.
	/// System Symbols are shipped catalog content and cannot be deleted.</summary>
	public async Task DeleteAssetAsync(AssetRow row)
	{
		if (row.IsSystem)
		{
			return;
		}

		await _assets.DeleteAsync(row.Id);
		await AwaitAssetProjectionAsync();
	}

	/// <summary>Adds an entry, or replaces one by name (case-insensitive) so the
	/// catalog never holds duplicates. Returns the saved row, or null when the
	/// name or hex is blank.</summary>
	public async Task<ColorRow?> SaveColorAsync(string name, string hex, Guid? id = null)
	{
		if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(hex))
		{
			return null;
		}

		var asset = await _assets.UpsertValueAssetAsync(UserAssetKind.Color, name.Trim(), hex.Trim(), id);
		await AwaitAssetProjectionAsync();
		var segment = TagAddressing.Segment(asset.Name);
		return new ColorRow(asset.Id, asset.Name, asset.Value ?? string.Empty, false, $"Assets.Colors.{segment}");
	}

	/// <summary>Adds or replaces a color, discarding the saved row.</summary>
	public async Task<bool> AddColorAsync(string name, string hex)
		=> await SaveColorAsync(name, hex) is not null;

	public async Task DeleteColorAsync(ColorRow row)
	{
		if (row.IsSystem)
		{
			return;
		}

		await _assets.DeleteAsync(row.Id);
		await AwaitAssetProjectionAsync();
	}

	/// <summary>Clear outcome of importing an icon. <paramref name="sanitized"/> is
	/// what would be stored — identical to the input for most icons. A refusal comes
	/// back as a localized message.</summary>
	public bool TrySanitizeIconDraft(string svg, Microsoft.Extensions.Localization.IStringLocalizer text, out string sanitized, out string? error)
	{
		ArgumentNullException.ThrowIfNull(text);
		try
		{
			sanitized = SvgSanitizer.SanitizeOrThrow(svg);
			error = null;
			return true;
		}
		catch (Application.Services.UserAssets.SvgRefusalException refusal)
		{
			sanitized = string.Empty;
			error = SvgRefusalNames.For(refusal, text);
			return false;
		}
	}

	public async Task<IconRow?> SaveIconAsync(string name, string svg, Guid? id = null)
	{
		if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(svg))
		{
			return null;
		}

		var asset = await _assets.UpsertValueAssetAsync(UserAssetKind.Icon, name.Trim(), svg.Trim(), id);
		await AwaitAssetProjectionAsync();
		var segment = TagAddressing.Segment(asset.Name);
		return new IconRow(asset.Id, asset.Name, asset.Value ?? string.Empty, false, $"Assets.Icons.{segment}", []);
	}

	public async Task<bool> AddIconAsync(string name, string svg)
		=> await SaveIconAsync(name, svg) is not null;

	public async Task DeleteIconAsync(IconRow row)
	{
		if (row.IsSystem)
		{
			return;
		}

		await _assets.DeleteAsync(row.Id);
		await AwaitAssetProjectionAsync();
	}

	public async Task<SymbolCatalogItem?> SaveSymbolItemAsync(string name, SymbolAssetDefinition definition, Guid? id = null)
	{
		if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(definition.Svg))
		{
			return null;
		}
		// Round-tripping through serialize and parse validates the same shape that gets stored.
		var value = SymbolAssetDefinition.Serialize(definition);
		var normalized = SymbolAssetDefinition.Parse(value);
		// Runs before the upsert, so an invalid suggestion throws and nothing is saved.
		ValidateSymbolSuggestions(normalized, id);
		var asset = await _assets.UpsertValueAssetAsync(UserAssetKind.Symbol, name.Trim(), value, id);
		await AwaitAssetProjectionAsync();
		return SymbolComponentViewModel.ToCatalogItem(asset.Id, asset.Name, SymbolAssetDefinition.Parse(asset.Value));
	}

	private void ValidateSymbolSuggestions(SymbolAssetDefinition definition, Guid? sourceId)
	{
		var sourceTerminals = definition.Terminals.ToDictionary(t => t.AnchorId, StringComparer.Ordinal);
		var sourceConfigurations = definition.TypeConfigurations.ToDictionary(configuration => configuration.Id, StringComparer.Ordinal);
		var sourceReference = sourceId is { } id ? SymbolReference.ForUser(id) : null;
		foreach (var suggestion in definition.Suggestions)
		{
			// A suggestion aimed at the symbol being edited resolves to this draft, not to the
			// stored, older version.
			var target = string.Equals(suggestion.TargetSymbol, sourceReference, StringComparison.Ordinal)
				? definition
				: GetSymbolDefinition(suggestion.TargetSymbol);
			var targetTerminal = target?.Terminals.FirstOrDefault(terminal => string.Equals(terminal.AnchorId, suggestion.TargetAnchorId, StringComparison.Ordinal));
			if (!sourceTerminals.TryGetValue(suggestion.SourceAnchorId, out var sourceTerminal)
				|| targetTerminal is null
				|| !SuggestionTypesMatch(
					sourceTerminal,
					sourceConfigurations,
					targetTerminal,
					target!.TypeConfigurations.ToDictionary(configuration => configuration.Id, StringComparer.Ordinal),
					suggestion.ConnectionType))
			{
				throw new ArgumentException($"Symbol suggestion from '{suggestion.SourceAnchorId}' must target an existing terminal that accepts the resolved connection type.", nameof(definition));
			}
		}
	}

	private static bool SuggestionTypesMatch(
		SymbolTerminalDefinition source,
		IReadOnlyDictionary<string, SymbolTypeConfigurationDefinition> sourceConfigurations,
		SymbolTerminalDefinition target,
		IReadOnlyDictionary<string, SymbolTypeConfigurationDefinition> targetConfigurations,
		string? connectionType)
	{
		if (string.IsNullOrWhiteSpace(connectionType))
		{
			// With no connection type, both terminals need the same direct type. A terminal typed
			// only through a configuration fails here.
			return source.Type is not null
				&& target.Type is not null
				&& string.Equals(source.Type, target.Type, StringComparison.Ordinal);
		}

		// A named type must exist in the catalog and be accepted by both ends.
		return ConnectionTypeCatalog.Find(connectionType) is not null
			&& TerminalAccepts(source, sourceConfigurations, connectionType)
			&& TerminalAccepts(target, targetConfigurations, connectionType);
	}

	private static bool TerminalAccepts(
		SymbolTerminalDefinition terminal,
		IReadOnlyDictionary<string, SymbolTypeConfigurationDefinition> configurations,
		string connectionType)
		=> terminal.Type is { } direct
			? string.Equals(direct, connectionType, StringComparison.Ordinal)
			: terminal.TypeConfiguration is { } configurationId
			  && configurations.TryGetValue(configurationId, out var configuration)
			  && configuration.AllowedTypes.Contains(connectionType, StringComparer.Ordinal);

	public async Task<bool> SaveSymbolAsync(string name, SymbolAssetDefinition definition, Guid? id = null)
		=> await SaveSymbolItemAsync(name, definition, id) is not null;

	/// <summary>Creates an editable user copy of a system Symbol, without changing
	/// the system component's tag or library identity.</summary>
	public async Task<SymbolCatalogItem?> DuplicateSystemSymbolAsync(string? reference)
	{
		if (SystemSymbolCatalog.Resolve(reference) is not { } source)
		{
			return null;
		}

		var baseName = source.Name + " copy";
		var existing = _userSymbolAssets.Select(asset => asset.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var name = baseName;
		var suffix = 2;
		// Example: "Tank copy", then "Tank copy 2", "Tank copy 3". Checked case-insensitively
		// against user symbols only.
		while (existing.Contains(name))
		{
			name = $"{baseName} {suffix}";
			suffix++;
		}

		// Geometry, terminals and suggestions are carried over from the catalog entry onto its
		// asset definition.
		var definition = source.Asset with
		{
			ViewBox = source.ViewBox,
			FitMode = source.FitMode,
			SuggestedWidth = source.SuggestedWidth,
			SuggestedHeight = source.SuggestedHeight,
			TypeConfigurations = source.TypeConfigurations,
			Terminals = source.Terminals,
			Suggestions = source.Suggestions,
		};
		var asset = await _assets.UpsertValueAssetAsync(
			UserAssetKind.Symbol,
			name,
			SymbolAssetDefinition.Serialize(definition));
		await AwaitAssetProjectionAsync();
		return SymbolComponentViewModel.ToCatalogItem(asset.Id, asset.Name, SymbolAssetDefinition.Parse(asset.Value));
	}

	public async Task DeleteSymbolAsync(Guid id)
	{
		await _assets.DeleteAsync(id);
		await AwaitAssetProjectionAsync();
	}

	private void OnAssetsChanged(object? sender, EventArgs e)
	{
		var version = Interlocked.Increment(ref _assetChangeVersion);
		// Fire-and-forget. Ordering comes from the version and the gate, not from awaiting here.
		_ = RefreshAssetsAfterChangeAsync(version);
	}

	private Task AwaitAssetProjectionAsync()
		=> RefreshAssetsAfterChangeAsync(Interlocked.Read(ref _assetChangeVersion));

	/// <summary>
	/// Refreshes are serialized by the gate and skipped when an earlier pass already covered
	/// requiredVersion. Example: changes 5 and 6 both queue; the first pass reads the target as 6,
	/// so the second finds applied 6 &gt;= 6 and returns without reloading.
	/// </summary>
	private async Task RefreshAssetsAfterChangeAsync(long requiredVersion)
	{
		await _assetRefreshGate.WaitAsync();
		try
		{
			// Applied and change versions only grow, so ">=" also covers a caller that asked for
			// an older version.
			if (Interlocked.Read(ref _assetAppliedChangeVersion) >= requiredVersion)
			{
				return;
			}

			// Capture the store state being refreshed. A newer mutation advances the
			// target and the next queued refresh will apply it in order.
			var targetVersion = Interlocked.Read(ref _assetChangeVersion);
			await RefreshAssetsAsync();
			lock (_treeGate)
			{
				RefreshTreeIndicators();
			}

			// Records the version read before the reload, not requiredVersion, so every change
			// signalled up to that point counts as applied.
			Interlocked.Exchange(ref _assetAppliedChangeVersion, targetVersion);
			Raise();
		}
		finally
		{
			_assetRefreshGate.Release();
		}
	}

	#endregion

	#region Creation

	public async Task<VariableDefinition?> NewVariableAsync(Guid? folderId = null)
	{
		var draft = new VariableDefinition { Name = NextName("Variable", LogicSection.Variables, folderId), FolderId = folderId };
		await _service.SaveVariableAsync(draft);
		lock (_treeGate)
		{
			RefreshVariablesBranch();
			RefreshTreeIndicators();
		}

		Raise();
		// Re-read by key after the save, so the caller gets the registry's instance or null.
		return _runtime.ResolveVariableByKey(draft.Key);
	}

	public async Task<ActionDefinition?> NewActionAsync(Guid? folderId = null)
	{
		var draft = new ActionDefinition { Name = NextName("Action", LogicSection.Actions, folderId), FolderId = folderId };
		await _actionService.SaveActionAsync(draft);
		lock (_treeGate)
		{
			RebuildActionsBranch();
			RefreshTreeIndicators();
		}

		Raise();
		return _runtime.ResolveActionById(draft.Id);
	}

	public async Task<TriggerDefinition?> NewTriggerAsync(Guid? folderId = null)
	{
		var draft = new TriggerDefinition { Name = NextName("Trigger", LogicSection.Triggers, folderId), FolderId = folderId };
		await _triggerService.SaveTriggerAsync(draft);
		lock (_treeGate)
		{
			RebuildTriggersBranch();
			RefreshTreeIndicators();
		}

		Raise();
		return _runtime.ResolveTriggerById(draft.Id);
	}

	public async Task<AlarmDefinition?> NewAlarmAsync(Guid? folderId = null)
	{
		var draft = new AlarmDefinition { Name = NextName("Alarm", LogicSection.Alarms, folderId), FolderId = folderId };
		await _alarmService.SaveAlarmAsync(draft);
		lock (_treeGate)
		{
			RefreshAlarmsBranch();
			RefreshTreeIndicators();
		}

		Raise();
		return _runtime.ResolveAlarmById(draft.Id);
	}

	public string? AddressCollision(LogicSection section, Guid id, string name, Guid? folderId, Microsoft.Extensions.Localization.IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(text);
		var collision = ValidationRules.FindLogicNameConflict(id, name, section, folderId, _runtime.Folders, SectionItems(section));
		if (collision is not { } c)
		{
			return null;
		}

		var path = LogicFolderPath.Segments(_runtime.Folders, folderId);
		var absolute = path.Count == 0
			? $"{section}.{c.Segment}"
			: $"{section}.{string.Join('.', path)}.{c.Segment}";
		return text[c.IsFolder ? "Name_CollisionFolder" : "Name_Collision", c.Name, absolute];
	}

	/// <summary>A copy's name at the section's root, skipping any taken slot (Copy 2, 3…).</summary>
	public string CopyNameFor(string sourceName, LogicSection section)
	{
		// Copies are always filed at the section root, so only root siblings are checked.
		var taken = SiblingNames(section, null);
		// A tag address is the segment, so a copy that only case-distinguishes from a
		// sibling would share its address — skip such a slot the way the name skips.
		var segments = taken.Select(TagAddressing.Segment).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var candidate = sourceName;
		var next = 2;
		while (taken.Contains(candidate) || segments.Contains(TagAddressing.Segment(candidate)))
		{
			// Example: "Pump" becomes "Pump (2)", then "Pump (3)".
			candidate = $"{sourceName} ({next})";
			next++;
		}

		return candidate;
	}

	public async Task<VariableDefinition?> CopyVariableAsync(VariableDefinition source)
	{
		// The copy is filed at the root to match the name CopyNameFor checked there.
		var draft = new VariableDefinition(source) { Name = CopyNameFor(source.Name, LogicSection.Variables), FolderId = null };
		await _service.SaveVariableAsync(draft);
		lock (_treeGate)
		{
			RefreshVariablesBranch();
			RefreshTreeIndicators();
		}

		Raise();
		return _runtime.ResolveVariableByKey(draft.Key);
	}

	public async Task<ActionDefinition?> CopyActionAsync(ActionDefinition source)
	{
		var draft = new ActionDefinition(source) { Name = CopyNameFor(source.Name, LogicSection.Actions), FolderId = null };
		await _actionService.SaveActionAsync(draft);
		lock (_treeGate)
		{
			RebuildActionsBranch();
			RefreshTreeIndicators();
		}

		Raise();
		return _runtime.ResolveActionById(draft.Id);
	}

	public async Task<TriggerDefinition?> CopyTriggerAsync(TriggerDefinition source)
	{
		var draft = new TriggerDefinition(source) { Name = CopyNameFor(source.Name, LogicSection.Triggers), FolderId = null };
		await _triggerService.SaveTriggerAsync(draft);
		lock (_treeGate)
		{
			RebuildTriggersBranch();
			RefreshTreeIndicators();
		}

		Raise();
		return _runtime.ResolveTriggerById(draft.Id);
	}

	public async Task<AlarmDefinition?> CopyAlarmAsync(AlarmDefinition source)
	{
		var draft = new AlarmDefinition(source) { Name = CopyNameFor(source.Name, LogicSection.Alarms), FolderId = null };
		await _alarmService.SaveAlarmAsync(draft);
		lock (_treeGate)
		{
			RefreshAlarmsBranch();
			RefreshTreeIndicators();
		}

		Raise();
		return _runtime.ResolveAlarmById(draft.Id);
	}

	#endregion

	/// <summary>Saves from the editor pages: a failed save throws out to the page, so the
	/// editor keeps its unsaved work, and the tree's row follows the saved name.</summary>
	public async Task SaveVariableAsync(VariableDefinition draft)
	{
		await _service.SaveVariableAsync(draft);
		lock (_treeGate)
		{
			SyncVariableNode(draft);
		}

		Raise();
	}

	public async Task SaveActionAsync(ActionDefinition draft)
	{
		await _actionService.SaveActionAsync(draft);
		lock (_treeGate)
		{
			SyncActionNode(draft);
		}

		Raise();
	}

	public async Task SaveTriggerAsync(TriggerDefinition draft)
	{
		await _triggerService.SaveTriggerAsync(draft);
		lock (_treeGate)
		{
			SyncTriggerNode(draft);
		}

		Raise();
	}

	public async Task SaveAlarmAsync(AlarmDefinition draft)
	{
		await _alarmService.SaveAlarmAsync(draft);
		lock (_treeGate)
		{
			SyncAlarmNode(draft);
		}

		Raise();
	}

	/// <summary>Renames the tree node for a variable whose name was changed elsewhere.</summary>
	public void ApplyRenamedVariable(VariableDefinition variable)
	{
		lock (_treeGate)
		{
			SyncVariableNode(variable);
		}

		Raise();
	}

	public void ApplyRenamedAlarm(AlarmDefinition alarm)
	{
		lock (_treeGate)
		{
			SyncAlarmNode(alarm);
		}

		Raise();
	}

	public async Task DeleteVariableAsync(Guid id)
	{
		await _service.DeleteVariableAsync(id);
		lock (_treeGate)
		{
			RefreshVariablesBranch();
			RefreshTreeIndicators();
		}

		Raise();
	}

	public async Task DeleteActionAsync(Guid id)
	{
		await _actionService.DeleteActionAsync(id);
		lock (_treeGate)
		{
			RebuildActionsBranch();
			RefreshTreeIndicators();
		}

		Raise();
	}

	public async Task DeleteTriggerAsync(Guid id)
	{
		await _triggerService.DeleteTriggerAsync(id);
		lock (_treeGate)
		{
			RebuildTriggersBranch();
			RefreshTreeIndicators();
		}

		Raise();
	}

	public async Task DeleteAlarmAsync(Guid id)
	{
		await _alarmService.DeleteAlarmAsync(id);
		lock (_treeGate)
		{
			RefreshAlarmsBranch();
			RefreshTreeIndicators();
		}

		Raise();
	}

	private void SyncVariableNode(VariableDefinition variable)
	{
		var node = FindNode(TreeRoots.FirstOrDefault(n => n.Address?.Root == LogicRoot.Variables), n => n.Variable?.Id == variable.Id);
		if (node is not null && !string.Equals(node.Name, variable.Name, StringComparison.Ordinal))
		{
			node.UpdateVariableIdentity(SectionAddress(LogicRoot.Variables, variable.FolderId, variable.Name), variable.Name);
		}
	}

	private void SyncAlarmNode(AlarmDefinition alarm)
	{
		var node = FindNode(TreeRoots.FirstOrDefault(n => n.Address?.Root == LogicRoot.Alarms), n => n.Alarm?.Id == alarm.Id);
		if (node is not null && !string.Equals(node.Name, alarm.Name, StringComparison.Ordinal))
		{
			node.UpdateVariableIdentity(SectionAddress(LogicRoot.Alarms, alarm.FolderId, alarm.Name), alarm.Name);
		}
	}

	private bool SyncActionNode(ActionDefinition action)
	{
		var node = FindNode(_actionsRoot, n => n.Action?.Id == action.Id);
		if (node is null || string.Equals(node.Name, action.Name, StringComparison.Ordinal))
		{
			return false;
		}

		node.Name = action.Name;
		return true;
	}

	private bool SyncTriggerNode(TriggerDefinition trigger)
	{
		var node = FindNode(_triggersRoot, n => n.Trigger?.Id == trigger.Id);
		if (node is null || string.Equals(node.Name, trigger.Name, StringComparison.Ordinal))
		{
			return false;
		}

		node.Name = trigger.Name;
		return true;
	}

	private LogicAddress SectionAddress(LogicRoot root, Guid? folderId, string name)
	{
		var path = LogicFolderPath.Segments(_runtime.Folders, folderId);
		var segments = new string[1 + path.Count];
		var index = 0;
		foreach (var segment in path)
		{
			segments[index] = segment;
			index++;
		}

		// The last segment is the item's tag segment, not its raw name.
		segments[index] = TagAddressing.Segment(name);
		return new LogicAddress(root, segments);
	}

	private static LogicNode? FindNode(LogicNode? branch, Func<LogicNode, bool> match)
	{
		if (branch is null)
		{
			return null;
		}

		foreach (var child in branch.Children)
		{
			if (match(child))
			{
				return child;
			}

			var found = FindNode(child, match);
			if (found is not null)
			{
				return found;
			}
		}

		return null;
	}

	private string NextName(string stem, LogicSection section, Guid? folderId)
	{
		var names = SiblingNames(section, folderId);
		var n = 1;
		// Example: with Variable1 and Variable2 taken, the result is Variable3. The check ignores
		// case.
		while (names.Contains($"{stem}{n}"))
		{
			n++;
		}

		return $"{stem}{n}";
	}

	/// <summary>Names of the live rows sharing a folder level — only the store's own rows,
	/// never the tree's current shape, so a paused tree cannot hand out a name the store
	/// already holds.</summary>
	private HashSet<string> SiblingNames(LogicSection section, Guid? folderId)
	{
		var names = LogicFolderPath.ChildrenOf(_runtime.Folders, section, folderId)
			.Select(folder => folder.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var item in SectionItems(section).Where(i => i.Folder == folderId))
		{
			names.Add(item.Name);
		}

		return names;
	}

	/// <summary>Adds an empty folder at a section root or below any folder, and redraws
	/// the section so it opens into the right place.</summary>
	public async Task<LogicFolder> NewFolderAsync(LogicSection section, Guid? parentId = null)
	{
		var folder = await _folderService.CreateFolderAsync(section, NextName("Folder", section, parentId), parentId);
		RefreshSection(section);
		Raise();
		return folder;
	}

	/// <summary>Renames the folder; every filed item's address follows its name.</summary>
	public async Task<int> RenameFolderAsync(LogicFolder folder, string newName)
	{
		var moved = await _folderService.RenameFolderAsync(folder.Id, newName);
		RefreshSection(folder.Section);
		Raise();
		return moved;
	}

	/// <summary>Moves a folder into another folder or onto the section's root, carrying every
	/// item filed below it.</summary>
	public async Task<int> MoveFolderAsync(LogicFolder folder, Guid? parentId)
	{
		var moved = await _folderService.MoveFolderAsync(folder.Id, parentId);
		RefreshSection(folder.Section);
		Raise();
		return moved;
	}

	/// <summary>Deleting a folder takes what is filed below it with it. A failure propagates
	/// with the page untouched, so a missed save does not seem applied.</summary>
	public async Task<int> DeleteFolderAsync(LogicFolder folder)
	{
		var removed = await _folderService.DeleteFolderAsync(folder.Id);
		RefreshSection(folder.Section);
		Raise();
		return removed;
	}

	/// <summary>Files an item in a folder, or returns it to the section's root when
	/// the folder is null.</summary>
	public async Task<int> MoveItemAsync(LogicSection section, Guid id, Guid? folderId)
	{
		var moved = await _folderService.MoveItemAsync(section, id, folderId);
		RefreshSection(section);
		Raise();
		return moved;
	}

	/// <summary>Filed items plus nested folders directly below a folder.</summary>
	public int CountInFolder(LogicFolder folder)
	{
		var nested = LogicFolderPath.ChildrenOf(_runtime.Folders, folder.Section, folder.Id).Count;
		return SectionItems(folder.Section).Count(i => i.Folder == folder.Id) + nested;
	}

	/// <summary>The folder's full path, root first.</summary>
	public string FolderPath(LogicFolder folder) => LogicFolderPath.DisplayPath(_runtime.Folders, folder.Id);

	/// <summary>Every folder reachable from the section's root, in path order — the
	/// destinations a "Move to" picker offers for an item.</summary>
	public IReadOnlyList<LogicFolder> FolderChoices(LogicSection section) => LogicFolderPath.InSection(_runtime.Folders, section);

	/// <summary>The destinations <paramref name="folder"/> could move to: anywhere in its section
	/// that keeps every folder below it within the deepest allowed path. The picker offers
	/// only these, so a move can never fail on depth — and never into the folder itself.</summary>
	public IReadOnlyList<LogicFolder> FolderChoicesFor(LogicFolder folder)
	{
		var folders = _runtime.Folders;
		var height = LogicFolderPath.HeightOf(folders, folder.Section, folder.Id);
		return
		[
			.. LogicFolderPath.InSection(folders, folder.Section).Where(candidate =>
				candidate.Id != folder.Id
				&& !LogicFolderPath.Chain(folders, candidate.Id).Any(step => step.Id == folder.Id)
				&& LogicFolderPath.DepthOfChild(folders, candidate.Id) + height - 1 <= 3),
		];
	}

	/// <summary>Folders a move of a folder of this section may target.</summary>
	public IReadOnlyList<LogicFolder> FolderDestinations(LogicSection section) => FolderChoices(section);

	/// <summary>Destinations that keep <paramref name="folder"/>'s whole tree within the allowed
	/// depth.</summary>
	public IReadOnlyList<LogicFolder> FolderDestinationsFor(LogicFolder folder) => FolderChoicesFor(folder);

	/// <summary>Whether a new folder may be made directly under <paramref name="folder"/>
	/// without passing the third level — null, the section's root, always qualifies.</summary>
	public bool CanNestUnder(LogicFolder? folder)
		=> folder is null || LogicFolderPath.DepthOfChild(_runtime.Folders, folder.Id) <= 3;

	/// <summary>The folder a node sits in, or null at a section's root — its path read
	/// off the address, which mirrors the registry's folder records.</summary>
	public LogicFolder? FolderFor(LogicNode node)
	{
		// Folder rows in Actions and Triggers carry their folder directly. Addressed folder rows
		// are looked up by path segments.
		if (node.Folder is { } folder)
		{
			return folder;
		}

		if (node.Kind != LogicNodeKind.Folder || node.Address is not { Segments.Count: > 0 } address)
		{
			return null;
		}

		if (SectionOf(address.Root) is not { } section)
		{
			return null;
		}

		return LogicFolderPath.Find(_runtime.Folders, section, address.Segments);
	}

	/// <summary>The section an addressed root belongs to — null for the browsable roots.</summary>
	public static LogicSection? SectionOf(LogicRoot root) => root switch
	{
		LogicRoot.Variables => LogicSection.Variables,
		LogicRoot.Alarms => LogicSection.Alarms,
		_ => null,
	};

	/// <summary>The live rows a section holds, as (Id, Name, folder) — the fields the
	/// name and filing rules need, without the modules' own row shapes.</summary>
	private IReadOnlyList<(Guid Id, string Name, Guid? Folder)> SectionItems(LogicSection section)
		=> section switch
		{
			LogicSection.Variables => [.. _runtime.Variables.Select(i => (i.Id, i.Name, i.FolderId))],
			LogicSection.Alarms => [.. _runtime.Alarms.Select(i => (i.Id, i.Name, i.FolderId))],
			LogicSection.Actions => [.. _runtime.Actions.Select(i => (i.Id, i.Name, i.FolderId))],
			_ => [.. _runtime.Triggers.Select(i => (i.Id, i.Name, i.FolderId))],
		};

	/// <summary>Redraws one section's branch (and the synthetic indicators) — named
	/// write paths that insert or remove definitions call this.</summary>
	private void RefreshSection(LogicSection section)
	{
		lock (_treeGate)
		{
			switch (section)
			{
				case LogicSection.Variables: RefreshVariablesBranch(); break;
				case LogicSection.Alarms: RefreshAlarmsBranch(); break;
				case LogicSection.Actions: RebuildActionsBranch(); break;
				default: RebuildTriggersBranch(); break;
			}

			RefreshTreeIndicators();
		}
	}

	public Task AcknowledgeAlarmAsync(AlarmDefinition alarm, string source)
		=> _runtime.AcknowledgeAlarmAsync(alarm, source);

	public int PendingAlarmCount => _runtime.Alarms.Count(alarm => !alarm.IsAcked);

	public Task AcknowledgeAllAlarmsAsync(string source)
		=> _runtime.AcknowledgeAllAlarmsAsync(source);

	public Task<Domain.Features.Logic.Primitives.ActionRunResult> RunActionAsync(ActionDefinition action)
		=> _runtime.RunActionAsync(action, "Manual");

	public Task<LogicWriteOutcome> WriteMemoryAsync(VariableDefinition variable, object? value)
		=> _runtime.WriteMemoryAsync(variable, value, "Operator");

	#region Picker support

	/// <summary>A fresh browse copy of the address space for a tree picker. Pickers read
	/// the space's children directly, so they expand a restored selection synchronously.</summary>
	public List<LogicNode> BuildPickerRoots()
	{
		var roots = new List<LogicNode>();
		foreach (var nav in _addressSpace.Browse(null))
		{
			roots.Add(new LogicNode(nav, _addressSpace, true));
		}

		return roots;
	}

	/// <summary>Dotted-path completions for <paramref name="token"/> from the address
	/// space. At the root, namespace names complete. A token whose parent is not a
	/// path yields nothing.</summary>
	public IReadOnlyList<string> ComputeCompletions(string token)
	{
		var lastDot = token.LastIndexOf('.');
		if (lastDot < 0)
		{
			return [.. Enum.GetNames<LogicRoot>().Where(n => n.StartsWith(token, StringComparison.OrdinalIgnoreCase) && !string.Equals(n, token, StringComparison.Ordinal))];
		}

		var parent = LogicAddress.TryParse(token[..lastDot]);
		if (parent is null)
		{
			return [];
		}

		var prefix = token[(lastDot + 1)..];
		var matches = new List<string>();
		foreach (var nav in _addressSpace.Browse(parent))
		{
			var text = nav.ExpressionText;
			var segment = text[(text.LastIndexOf('.') + 1)..];
			if (segment.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !string.Equals(text, token, StringComparison.Ordinal))
			{
				matches.Add(text);
			}
		}

		return matches;
	}

	#endregion

	private void OnAlarmTransitioned(object? sender, AlarmTransitionEvent e)
	{
		// Coalesces a burst of transitions into one queued refresh. Later calls return while the
		// flag is set.
		if (Interlocked.Exchange(ref _indicatorRefreshRunning, 1) != 0)
		{
			return;
		}

		// The handler fires on the scanner thread; the alarm indicators live in the
		// tree, so refresh them off the scan tick and notify from a worker.
		_ = Task.Run(() =>
		{
			// The flag clears before the refresh, not after. A transition that lands during the
			// refresh then queues another pass rather than being lost.
			Interlocked.Exchange(ref _indicatorRefreshRunning, 0);
			lock (_treeGate)
			{
				RefreshTreeIndicators();
			}

			Raise();
		});
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// Set before unsubscribing, so a registry change already in flight does nothing.
		_disposed = true;
		_runtime.AlarmTransitioned -= OnAlarmTransitioned;
		_runtime.Changed -= OnRegistryChanged;
		_assets.Changed -= OnAssetsChanged;
	}
}
