/*
 * Copies process models together with their dashboards and exposes a model's dashboards to the
 * workspace. CopyModelAsync builds the clone and adds it to the model list under _treeGate, so its
 * name is taken before anything is saved. It then persists the clone, removing it again and
 * reporting if the save fails. Next it saves a copy of each dashboard on its own, with new
 * identities and retargeted process addresses. Last, it rebuilds the tree and returns the clone's
 * node, or null when the model could not be saved.
 */
using Admission;
using Reporting;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed partial class ProcessWorkspaceState : ObservableState, IDisposable
{
	private readonly IProcessService _procedures;
	private readonly ICommunicationService _communication;
	private readonly ILogicRuntime _logic;
	private readonly IActionFeed _feed;
	private readonly IReportTemplateService _reportTemplates;
	private readonly IProcessLabelService _labelTemplates;
	private readonly IDeclaredFolderService _declaredFolders;
	private readonly IDashboardService _dashboards;
	private readonly IOccurrenceWatcher _occurrenceDiagnostics;
	private readonly IStringLocalizer<ProcessStrings> _text;
	private readonly IStringLocalizer<SharedStrings> _vocabulary;
	private bool _disposed;

	/// <summary>Copies a model and its dashboards under a free name, renewing the dashboard identities.</summary>
	public async Task<ProcessNode?> CopyModelAsync(ProcessModel source, IStationMutationBoundary? connection = null)
	{
		ArgumentNullException.ThrowIfNull(source);
		IReadOnlyList<DashboardDefinition> sourceScreens = ScreensOf(source);
		// Each new dashboard id is drawn once, before cloning, so the model clone and every
		// CloneModelScreen call use the same mapping from old to new ids.
		Dictionary<Guid, Guid> screenIds = sourceScreens.ToDictionary(screen => screen.Id, _ => Guid.NewGuid());
		ProcessModel clone;
		lock (_treeGate)
		{
			clone = CloneModelDefinition(source, screenIds);
			// The name is picked and the clone added inside one lock, so the chosen name is
			// already in _models when the lock is released.
			clone.Name = CopyModelName(_models.Select(model => model.Name), source.Name);
			// The copy always lands at the tree root, whatever folder the source was in.
			clone.FolderPath = null;
			_models.Add(clone);
		}

		try
		{
			// A blocked station throws here, before saving, and so takes the same rollback path as
			// a failed save.
			connection?.ThrowIfMutationBlocked();
			await _procedures.SaveModelCopyAsync(clone, source);
		}
		catch (Exception caught)
		{
			lock (_treeGate)
			{
				// Rollback matches on the clone's Id and then rebuilds the tree so the node
				// vanishes from the view.
				_models.RemoveAll(model => model.Id == clone.Id);
				RebuildTree();
			}
			// A station lock refusal message is preferred; any other failure falls back to the
			// generic text with the exception message.
			Report(StationLockRefusalText.Of(caught, _vocabulary) ?? _text["Workspace_ModelNotCopied", caught.Message], isError: true);
			Raise();
			return null;
		}

		// A dashboard that fails to save is reported and skipped; the copied model and the other
		// dashboards are kept.
		foreach (DashboardDefinition screen in sourceScreens)
		{
			try
			{
				await _dashboards.SaveDashboardAsync(CloneModelScreen(screen, screenIds[screen.Id], clone, source.Name));
			}
			catch (Exception caught)
			{
				Report(_text["Workspace_ScreenNotCopied", screen.Name, StationLockRefusalText.Of(caught, _vocabulary) ?? caught.Message], isError: true);
			}
		}

		ProcessNode? copy;
		lock (_treeGate)
		{
			// The clone is added again if the list no longer holds it by now, so the returned node
			// can be found.
			if (!_models.Any(model => model.Id == clone.Id))
				_models.Add(clone);
			RebuildTree();
			copy = FindModelNode(clone.Id);
		}
		Raise();
		return copy;
	}

	/// <summary>The dashboards of one model, sorted by name as the tree draws them.</summary>
	public IReadOnlyList<DashboardDefinition> ScreensOf(ProcessModel model)
	{
		ArgumentNullException.ThrowIfNull(model);
		using (_treeGate.EnterScope())
		{
			// ToList runs inside the lock, so callers get a snapshot that later changes to
			// _modelScreens do not affect.
			return _modelScreens.Where(screen => screen.ModelId == model.Id)
				.OrderBy(screen => screen.Name, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}
	}

	/// <summary>Copies a model dashboard with renewed identities and retargets the process addresses in its component properties.</summary>
	private static DashboardDefinition CloneModelScreen(DashboardDefinition source, Guid screenId, ProcessModel clone, string oldModelName)
	{
		// Component ids are mapped first so that network nodes can point at the new components.
		Dictionary<Guid, Guid> componentIds = source.Components.ToDictionary(component => component.Id, _ => Guid.NewGuid());
		// Only the "Process." prefix built from the old model's tag segment is renamed, e.g.
		// Process.Mixer becomes Process.Mixer_2 style addresses for the clone's segment.
		ReferenceRewriter.AddressReplacements rewriter = ReferenceRewriter.AddressReplacements.Create([new TagRenameRule("Process." + TagAddressing.Segment(oldModelName), "Process." + TagAddressing.Segment(clone.Name))]);
		List<DashboardConnectionNetwork> networks = new(source.ConnectionNetworks.Count);
		foreach (DashboardConnectionNetwork network in source.ConnectionNetworks)
		{
			Dictionary<Guid, Guid> nodeIds = network.Nodes.ToDictionary(node => node.Id, _ => Guid.NewGuid());
			Guid networkId = Guid.NewGuid();
			// A node whose component is not on this dashboard gets Guid.Empty, since
			// GetValueOrDefault returns the default Guid; segment endpoints outside the node map
			// keep their old ids.
			networks.Add(network with
			{
				Id = networkId,
				Revision = 0,
				Nodes = network.Nodes.Select(node => node with
				{
					Id = nodeIds[node.Id],
					NetworkId = networkId,
					ComponentId = node.ComponentId is { } componentId ? componentIds.GetValueOrDefault(componentId) : null
				}).ToList(),
				Segments = network.Segments.Select(segment =>
				{
					// The segment id is drawn once so each of its waypoints can refer back to it.
					Guid segmentId = Guid.NewGuid();
					return segment with
					{
						Id = segmentId,
						NetworkId = networkId,
						Revision = 0,
						StartNodeId = nodeIds.GetValueOrDefault(segment.StartNodeId, segment.StartNodeId),
						EndNodeId = nodeIds.GetValueOrDefault(segment.EndNodeId, segment.EndNodeId),
						Waypoints = segment.Waypoints.Select(waypoint => waypoint with { Id = Guid.NewGuid(), SegmentId = segmentId }).ToList()
					};
				}).ToList()
			});
		}
		return source with
		{
			Id = screenId,
			ModelId = clone.Id,
			Components = source.Components.Select(component =>
			{
				DashboardComponent copy = component with { Id = componentIds[component.Id] };
				// PropertiesJson is replaced only when the rewriter reports a change; otherwise
				// the copied text stays as it was.
				if (ReferenceRewriter.TryReplaceAddresses(copy.PropertiesJson, rewriter, out string rewritten))
					copy = copy with { PropertiesJson = rewritten };
				return copy;
			}).ToList(),
			ConnectionNetworks = networks
		};
	}

	/// <summary>Chooses the default clone name after normalization collapses display names that target one tag root.</summary>
	internal static string CopyModelName(IEnumerable<string> takenNames, string sourceName)
	{
		var exact = takenNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var roots = exact.Select(TagAddressing.Segment).ToHashSet(StringComparer.OrdinalIgnoreCase);
		string name = sourceName;
		// A name is rejected if it matches a taken name or its tag segment matches a taken root.
		// With "Mixer" and "Mixer (2)" taken, copying "Mixer" yields "Mixer (3)". The suffix is
		// always appended to the source name, never to an earlier candidate.
		for (int suffix = 2; exact.Contains(name) || roots.Contains(TagAddressing.Segment(name)); suffix++)
			name = $"{sourceName} ({suffix})";
		return name;
	}

	/// <summary>Clones a model definition without remapping dashboard identities.</summary>
	public static ProcessModel CloneModelDefinition(ProcessModel source) => CloneModelDefinition(source, null);

	/// <summary>
	/// The runtime's evaluation failures for an occurrence, one per unit it failed on; none when
	/// the process service does not report them.
	/// </summary>
	public IReadOnlyList<Lab.Desktop.Application.Services.Process.OccurrenceEvaluationDiagnostic> OccurrenceDiagnostics(Guid occurrenceId)
		=> _occurrenceDiagnostics?.GetDiagnostics(occurrenceId) ?? [];
}
