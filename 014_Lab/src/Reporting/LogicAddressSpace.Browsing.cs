/*
 * Answers browse requests for the logic address space by returning the child nodes under a dotted
 * address. BrowseByDepth handles the process tree by segment count: process models at the root,
 * units at depth one, a fixed set of six categories at depth two, and category-specific children
 * below that. Productivity paths are accepted only when segment 3 parses as a period.
 * BrowseFolderTree walks the folders and items of one section, and productivity listings prefer a
 * ready unit snapshot before falling back to configured data. The Resolve*Point helpers map system
 * names, session names, tag aliases and variable paths to LogicPointHandle instances.
 */
using Admission;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reporting;

internal sealed partial class LogicAddressSpace : ILogicAddressSpace, IDisposable
{
	/// <summary>
	/// Lists the subfolders of the folder the address names, then the items whose folder id equals
	/// that folder's id. An empty address means the section root, where only items with no folder
	/// are listed.
	/// </summary>
	private IReadOnlyList<LogicBrowseNode> BrowseFolderTree<TItem>(LogicAddress address, LogicSection section, string[] fallbackNames, IReadOnlyList<TItem> items, Func<TItem, string> nameSelector, Func<TItem, Guid?> folderSelector, Func<TItem, ApplicationDataType> typeSelector)
	{
		// Addresses deeper than four segments have no children in this tree.
		if (address.Segments.Count > 4)
		{
			return Array.Empty<LogicBrowseNode>();
		}
		IReadOnlyList<LogicFolder> folders = ((ILogicFolderRegistry)logicRuntime).Folders;
		// With no segments the address is the root, so logicFolder stays null and top-level
		// children are listed.
		LogicFolder logicFolder = ((address.Segments.Count != 0) ? LogicFolderPath.Find(folders, section, address.Segments) : null);
		if (address.Segments.Count > 0 && logicFolder == null)
		{
			// A non-empty path that matches no folder falls back to the caller's fixed names,
			// built as expression nodes under the same address.
			return ToNodeArray(address, fallbackNames);
		}
		List<LogicBrowseNode> list = new List<LogicBrowseNode>();
		foreach (LogicFolder item in LogicFolderPath.ChildrenOf(folders, section, logicFolder?.Id))
		{
			LogicAddress folderAddress = address.Append(TagAddressing.Segment(item.Name));
			// Each folder name goes through TagAddressing.Segment before it is appended. The
			// folder's leaf flag comes from IsLeafFolder rather than being fixed.
			list.Add(new LogicBrowseNode(item.Name, LogicNodeKind.Folder, folderAddress, folderAddress.ToExpressionText(), IsLeafFolder(folders, section, items, folderSelector, item.Id), null, false));
		}
		foreach (TItem entry in items)
		{
			Guid? itemFolderId = folderSelector(entry);
			Guid? currentFolderId = logicFolder?.Id;
			// Nullable comparison: an item matches when both ids are null or both hold the same
			// value. For example, an item with no folder at the root matches, while an item in
			// folder X at the root is skipped.
			if (!(itemFolderId.HasValue != currentFolderId.HasValue || (itemFolderId.HasValue && itemFolderId.GetValueOrDefault() != currentFolderId.GetValueOrDefault())))
			{
				LogicAddress itemAddress = address.Append(TagAddressing.Segment(nameSelector(entry)));
				// Items become point nodes with the leaf flag set and the data type taken from
				// typeSelector.
				list.Add(new LogicBrowseNode(nameSelector(entry), LogicNodeKind.Point, itemAddress, itemAddress.ToExpressionText(), true, typeSelector(entry), false));
			}
		}
		return list;
	}

	private IReadOnlyList<LogicBrowseNode> BrowseByDepth(LogicAddress address)
	{
		// The browser object carries the address and owner so its method groups can serve as
		// Select projections.
		ProcessBrowser browser = new ProcessBrowser();
		browser.address = address;
		browser.owner = this;
		// The cached models are read once, so every branch below works on the same list.
		IReadOnlyList<ProcessModel> cachedProcessModels = CachedProcessModels;
		IReadOnlyList<LogicBrowseNode> processNodes = BrowseProcessNodes(browser.address, cachedProcessModels);
		// A non-null result from BrowseProcessNodes takes precedence over the depth-based switch.
		if (processNodes != null)
		{
			return processNodes;
		}
		switch (browser.address.Segments.Count)
		{
		case 0:
		{
			List<LogicBrowseNode> nodes = new List<LogicBrowseNode>();
			// Process models are ordered by name with ordinal comparison, so ordering is
			// case-sensitive.
			nodes.AddRange(cachedProcessModels.OrderBy(DelegateCache2.Instance.ProcessModelName, StringComparer.Ordinal).Select(browser.BuildProcessNode));
			return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
		}
		case 1:
		{
			// Segment 0 is the model name, and an unknown model yields no units.
			ProcessModel model = FindModelByName(cachedProcessModels, browser.address.Segments[0]);
			if (model == null)
			{
				return Array.Empty<LogicBrowseNode>();
			}
			List<LogicBrowseNode> nodes = new List<LogicBrowseNode>();
			nodes.AddRange(model.Units.OrderBy(DelegateCache2.Instance.UnitOrder).Select(browser.BuildUnitNode));
			return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
		}
		case 2:
			// The six category nodes are returned without checking that the model or unit named in
			// segments 0 and 1 exists.
			return new ArrayReadOnlyList<LogicBrowseNode>(new LogicBrowseNode[6]
			{
				CreateNode("Channels", browser.address.Append("Channels")),
				CreateNode("Procedure", browser.address.Append("Procedure")),
				CreateNode("LastRun", browser.address.Append("LastRun")),
				CreateNode("Productivity", browser.address.Append("Productivity")),
				CreateNode("Commands", browser.address.Append("Commands")),
				CreateNode("Next", browser.address.Append("Next"))
			});
		case 3:
		{
			// At depth 3 the category in segment 2 picks the branch. LastRun has no branch here
			// and ends with an empty result.
			if (string.Equals(browser.address.Segments[2], "Productivity", StringComparison.Ordinal))
			{
				List<LogicBrowseNode> nodes = new List<LogicBrowseNode>();
				nodes.AddRange(WindowNames.Select(browser.BuildNamedNode));
				return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
			}
			if (string.Equals(browser.address.Segments[2], "Channels", StringComparison.Ordinal))
			{
				ProcessModel model = FindModelByName(cachedProcessModels, browser.address.Segments[0]);
				if (model == null)
				{
					return Array.Empty<LogicBrowseNode>();
				}
				List<LogicBrowseNode> nodes = new List<LogicBrowseNode>();
				nodes.AddRange(model.OrderedChannels.Select(browser.BuildChannelNode));
				return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
			}
			if (string.Equals(browser.address.Segments[2], "Procedure", StringComparison.Ordinal))
			{
				// The metadata node comes first. The model lookup can return null, and that null
				// is passed to CreateMetadataNode as is.
				List<LogicBrowseNode> nodes = new List<LogicBrowseNode> { CreateMetadataNode(browser.address, FindModelByName(cachedProcessModels, browser.address.Segments[0])) };
				nodes.AddRange(StatusPointDefinitions.Select(browser.BuildStatusNode));
				return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
			}
			if (string.Equals(browser.address.Segments[2], "Commands", StringComparison.Ordinal))
			{
				List<LogicBrowseNode> nodes = new List<LogicBrowseNode>();
				nodes.AddRange(CommandNames.Select(browser.BuildCommentNode));
				return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
			}
			if (string.Equals(browser.address.Segments[2], "Next", StringComparison.Ordinal))
			{
				return BrowseProcedureFields(browser.address);
			}
			break;
		}
		case 4:
		{
			// The parsed period is discarded; the parse only checks that segment 3 is a valid
			// period before the export sections are listed.
			if (string.Equals(browser.address.Segments[2], "Productivity", StringComparison.Ordinal) && TryParsePeriod(browser.address.Segments[3], out _))
			{
				List<LogicBrowseNode> nodes = new List<LogicBrowseNode>();
				nodes.AddRange(ExportSectionNames.Select(browser.BuildStringNode));
				return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
			}
			if (string.Equals(browser.address.Segments[2], "Channels", StringComparison.Ordinal))
			{
				// Channel members come from the resolved point. Any other target type, or a failed
				// resolve, gives no children.
				LogicPointHandle handle = Resolve(browser.address);
				if (handle?.Target is ProcessChannelScriptPoint channelPoint)
				{
					return ToNodeArray(browser.address, channelPoint.BrowseMembers.ToArray());
				}
				return Array.Empty<LogicBrowseNode>();
			}
			break;
		}
		case 5:
			// For example, Model.Unit.Productivity.<period>.Summary lists the metric names, while
			// Outputs and Procedures delegate to their own listings.
			if (string.Equals(browser.address.Segments[2], "Productivity", StringComparison.Ordinal) && string.Equals(browser.address.Segments[4], "Summary", StringComparison.Ordinal) && TryParsePeriod(browser.address.Segments[3], out _))
			{
				return BrowseNamedNodes(browser.address, MetricNames);
			}
			if (string.Equals(browser.address.Segments[2], "Productivity", StringComparison.Ordinal) && string.Equals(browser.address.Segments[4], "Outputs", StringComparison.Ordinal) && TryParsePeriod(browser.address.Segments[3], out _))
			{
				return BrowseProductivityOutputs(browser.address);
			}
			if (string.Equals(browser.address.Segments[2], "Productivity", StringComparison.Ordinal) && string.Equals(browser.address.Segments[4], "Procedures", StringComparison.Ordinal) && TryParsePeriod(browser.address.Segments[3], out _))
			{
				return BrowseProductivityProcedures(browser.address);
			}
			break;
		case 6:
			// Depth 6 lies under a specific output or procedure and lists quantity names or all
			// metric names.
			if (string.Equals(browser.address.Segments[2], "Productivity", StringComparison.Ordinal) && string.Equals(browser.address.Segments[4], "Outputs", StringComparison.Ordinal) && TryParsePeriod(browser.address.Segments[3], out _))
			{
				return BrowseNamedNodes(browser.address, QuantityNames);
			}
			if (string.Equals(browser.address.Segments[2], "Productivity", StringComparison.Ordinal) && string.Equals(browser.address.Segments[4], "Procedures", StringComparison.Ordinal) && TryParsePeriod(browser.address.Segments[3], out _))
			{
				return BrowseNamedNodes(browser.address, AllMetricNames);
			}
			break;
		}
		// Any combination not matched above has no children.
		return Array.Empty<LogicBrowseNode>();
	}

	/// <summary>
	/// Always starts with a string point named Procedure, even when no staged procedure resolves.
	/// The staged procedure's metadata fields follow in their defined order.
	/// </summary>
	private IReadOnlyList<LogicBrowseNode> BrowseProcedureFields(LogicAddress address)
	{
		List<LogicBrowseNode> list = new List<LogicBrowseNode>();
		LogicAddress procedureAddress = address.Append("Procedure");
		list.Add(new LogicBrowseNode("Procedure", LogicNodeKind.Point, procedureAddress, procedureAddress.ToExpressionText(), false, ApplicationDataType.String, false));
		Procedure procedure = ResolveStagedProcedure(address);
		if (procedure != null)
		{
			foreach (MetadataField item in procedure.OrderedMetadataFields)
			{
				LogicAddress fieldAddress = address.Append(TagAddressing.Segment(item.Name));
				list.Add(new LogicBrowseNode(item.Name, LogicNodeKind.Point, fieldAddress, fieldAddress.ToExpressionText(), false, ApplicationDataType.String, false));
			}
		}
		return list;
	}

	/// <summary>
	/// Lists output nodes for a unit and period, taken from the live snapshot when it has
	/// quantities and otherwise from the unit's indicators.
	/// </summary>
	private IReadOnlyList<LogicBrowseNode> BrowseProductivityOutputs(LogicAddress address)
	{
		ProductivityBrowser browser = new ProductivityBrowser();
		browser.address = address;
		// ResolveUnitContext must yield a process and a unit; anything else produces an empty
		// list.
		if (ResolveUnitContext(browser.address) is not (var process, var unit))
		{
			return Array.Empty<LogicBrowseNode>();
		}
		// Segment 3 is parsed again here, since BrowseByDepth only reaches this method after
		// TryParsePeriod succeeded. A null ProcessOrNull gives a null snapshot and leads to the
		// fallback.
		UnitProductivitySnapshot unitProductivitySnapshot = ProcessOrNull?.GetProductivitySnapshot(unit.Id, ParsePeriod(browser.address.Segments[3]));
		// The snapshot is used only when it is ready and non-empty. Otherwise the configured
		// indicators are listed, so a not-yet-ready snapshot still shows outputs.
		if (unitProductivitySnapshot != null && unitProductivitySnapshot.IsReady && unitProductivitySnapshot.Quantities.Count > 0)
		{
			List<LogicBrowseNode> quantityNodes = new List<LogicBrowseNode>();
			quantityNodes.AddRange(unitProductivitySnapshot.Quantities.Select(browser.BuildQuantityNode));
			return new ListReadOnlyWrapper<LogicBrowseNode>(quantityNodes);
		}
		List<LogicBrowseNode> outputNodes = new List<LogicBrowseNode>();
		outputNodes.AddRange(GetUnitIndicators(process, unit).Select(browser.BuildOutputNode));
		return new ListReadOnlyWrapper<LogicBrowseNode>(outputNodes);
	}

	/// <summary>
	/// Same snapshot-or-fallback pattern as BrowseProductivityOutputs, applied to procedures.
	/// </summary>
	private IReadOnlyList<LogicBrowseNode> BrowseProductivityProcedures(LogicAddress address)
	{
		ProcedureBrowser browser = new ProcedureBrowser();
		browser.address = address;
		if (ResolveUnitContext(browser.address) is not (var process, var unit))
		{
			return Array.Empty<LogicBrowseNode>();
		}
		UnitProductivitySnapshot unitProductivitySnapshot = ProcessOrNull?.GetProductivitySnapshot(unit.Id, ParsePeriod(browser.address.Segments[3]));
		if (unitProductivitySnapshot != null && unitProductivitySnapshot.IsReady && unitProductivitySnapshot.Procedures.Count > 0)
		{
			List<LogicBrowseNode> snapshotNodes = new List<LogicBrowseNode>();
			snapshotNodes.AddRange(unitProductivitySnapshot.Procedures.Select(browser.BuildProcedureSnapshotNode));
			return new ListReadOnlyWrapper<LogicBrowseNode>(snapshotNodes);
		}
		List<LogicBrowseNode> procedureNodes = new List<LogicBrowseNode>();
		// The fallback lists only procedures with productivity enabled, ordered by name without
		// regard to case.
		procedureNodes.AddRange(process.Procedures.Where(DelegateCache2.Instance.ProcedureProductivityEnabled).OrderBy(DelegateCache2.Instance.ProcedureName, StringComparer.OrdinalIgnoreCase).Select(browser.BuildProcedureNode));
		return new ListReadOnlyWrapper<LogicBrowseNode>(procedureNodes);
	}

	/// <summary>
	/// Builds one metric node per name under the address, in the order of the array.
	/// </summary>
	private static IReadOnlyList<LogicBrowseNode> BrowseNamedNodes(LogicAddress address, string[] names)
	{
		MetricBrowser browser = new MetricBrowser();
		browser.address = address;
		List<LogicBrowseNode> nodes = new List<LogicBrowseNode>();
		nodes.AddRange(names.Select(browser.BuildMetricNode));
		return new ListReadOnlyWrapper<LogicBrowseNode>(nodes);
	}

	private static ApplicationDataType ResolveDataType(string name)
	{
		// Five names map to Real and every other name, unknown ones included, to Integer. For
		// example, "Quantity" gives Real and "Count" gives Integer.
		ApplicationDataType result = ((name is "ProductivityPercent" or "YieldPercent" or "TypicalElapsedSeconds" or "Quantity" or "RatePerHour") ? ApplicationDataType.Real : ApplicationDataType.Integer);
		return result;
	}

	/// <summary>
	/// Returns a plain array, unlike the wrapped lists built elsewhere, and every name becomes an
	/// expression node.
	/// </summary>
	private static LogicBrowseNode[] ToNodeArray(LogicAddress address, string[] names)
	{
		ExpressionBrowser browser = new ExpressionBrowser();
		browser.address = address;
		return names.Select(browser.BuildExpressionNode).ToArray();
	}

	/// <summary>
	/// Maps the four system names to handles and returns null for any other name.
	/// </summary>
	private LogicPointHandle? ResolveSystemPoint(string name)
	{
		LogicPointHandle result = name switch
		{
			"Now" => new LogicPointHandle(null, DelegateCache2.Instance.CurrentTimestamp, DelegateCache2.Instance.IsAlwaysSatisfied, null), 
			"StartTime" => new LogicPointHandle(null, StartTimestampValue, DelegateCache2.Instance.IsAlwaysSatisfiedB, null), 
			"Uptime" => new LogicPointHandle(null, UptimeSeconds, DelegateCache2.Instance.IsAlwaysSatisfiedC, null), 
			"Version" => new LogicPointHandle(null, VersionValue, DelegateCache2.Instance.IsAlwaysSatisfiedD, null), 
			_ => null, 
		};
		return result;
	}

	/// <summary>
	/// Each session point has its own availability check. Running is always available, while
	/// SessionCount depends on IsServerRunning.
	/// </summary>
	private LogicPointHandle? ResolveSessionPoint(string name)
	{
		LogicPointHandle result;
		switch (name)
		{
		case "Running":
			result = new LogicPointHandle(null, IsServerRunningValue, DelegateCache2.Instance.IsAlwaysSatisfiedE, null);
			break;
		case "StartTime":
			result = new LogicPointHandle(null, StartedAtValue, HasStartTime, null);
			break;
		case "Uptime":
			result = new LogicPointHandle(null, UptimeSecondsOrNull, HasUptime, null);
			break;
		case "SessionCount":
			result = new LogicPointHandle(null, SessionCount, IsServerRunning, null);
			break;
		default:
			result = null;
			break;
		}
		return result;
	}

	private LogicPointHandle? ResolveTagPoint(LogicAddress address)
	{
		TagRefresher refresher = new TagRefresher();
		refresher.owner = this;
		// Segments are joined with '.', so ["Line1", "Temp"] is looked up as the alias
		// "Line1.Temp".
		string key = string.Join('.', address.Segments);
		refresher.tag = communicationService.ResolveTagByAlias(key);
		if (refresher.tag == null)
		{
			return null;
		}
		// The refresher keeps the tag and owner so the refresh callback can reload the value after
		// this method returns.
		return LogicPointHandle.ForTag(refresher.tag, refresher.tag.Snapshot, refresher.RefreshTagValue);
	}

	private LogicPointHandle? ResolveVariablePoint(LogicAddress address)
	{
		// Variables are looked up by the same dotted path form as tags, and an unknown path
		// returns null.
		string key = string.Join('.', address.Segments);
		VariableDefinition variable = ((ILogicVariableRegistry)logicRuntime).ResolveVariableByPath(key);
		if (variable == null)
		{
			return null;
		}
		return LogicPointHandle.ForVariable(variable, variable.Snapshot);
	}
}
