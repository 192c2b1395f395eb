using Admission;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed partial class ProcessWorkspaceState : ObservableState, IDisposable
{
    /// The sources a binding can pick from: none first, then every enabled tag under an enabled device whose
    /// stored gateway key matches its canonical key and names no other tag, then the given variables, each
    /// group sorted by name.
    public static IReadOnlyList<BindingSourceChoice> BuildBindingSourceChoices(
        IEnumerable<Device> devices, IEnumerable<VariableChoice> variables, IStringLocalizer text,
        IStringLocalizer? vocabulary = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Devices whose asset name is longer than 128 characters are skipped along with all of
        // their tags.
        var tagChoices = devices.Where(device => device.Enabled && device.AssetName.Length <= 128)
            .SelectMany(device => device.Tags.Where(tag => tag.Enabled)
                .Select(tag => (Tag: tag, CanonicalKey: TagAddressing.GatewayKey(device, tag),
                    Label: $"{device.DriverInfo.DisplayName} · {device.Name} · {tag.Name}"))
                .Where(option => string.Equals(option.Tag.GatewayKey, option.CanonicalKey, StringComparison.Ordinal)))
            .GroupBy(option => option.CanonicalKey, StringComparer.Ordinal)
            .Where(group => group.Count() is 1)
            .Select(group => group.Single())
            .Select(option => BindingSourceChoice.Tag(option.CanonicalKey, option.Label,
                option.Tag.AccessType != TagAccessType.ReadOnly, option.Tag.AccessType != TagAccessType.WriteOnly))
            .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
        var screenChoices = variables
            .Select(variable => BindingSourceChoice.Variable(variable.Key, variable.Name, text))
            .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
        // The none entry always comes first and is never sorted in with the other choices, so
        // index 0 stays "no binding".
        var all = new List<BindingSourceChoice> { BindingSourceChoice.None(vocabulary) };
        all.AddRange(tagChoices);
        all.AddRange(screenChoices);
        return new ListReadOnlyWrapper<BindingSourceChoice>(all);
    }

    /// <summary>
    /// Rebuilds the interlock source list in this order: none, then Boolean tags, then Boolean
    /// logic variables, each group sorted by name without regard to case.
    /// </summary>
    private void RefreshStopInterlockSources(IReadOnlyList<LogicFolder> folders)
    {
        var tags = _communication.Connector.Devices.Where(device => device.Enabled)
            .SelectMany(device => device.AcquirableTags.Where(tag => tag.OpcUaType is OpcUaDataType.Boolean && tag.GatewayKey is not null)
                .Select(tag => StopInterlockSourceChoice.Tag(tag.Id,
                    $"{device.DriverInfo.DisplayName} · {device.Name} · {tag.Name}",
                    _text)))
            .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
        var variables = _logic.Variables.Where(variable => variable.OutputType is ApplicationDataType.Bool)
            .Select(variable => StopInterlockSourceChoice.Variable(variable.Id, VariableName(folders, variable), _text))
            .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
        var all = new List<StopInterlockSourceChoice> { StopInterlockSourceChoice.None(_vocabulary) };
        all.AddRange(tags);
        all.AddRange(variables);
        AvailableStopInterlockSources = new ListReadOnlyWrapper<StopInterlockSourceChoice>(all);
    }

    /// Refreshes the choices the automation panel draws from: none first, then the tag choices under every
    /// enabled device, then the variable choices, each group sorted.
    private void RefreshAutomationSources(IReadOnlyList<LogicFolder> folders)
    {
        var tags = _communication.Connector.Devices.Where(device => device.Enabled)
            .SelectMany(device => device.WritableTags
                .Where(tag => tag.OpcUaType is OpcUaDataType.Boolean && tag.GatewayKey is not null)
                .Select(tag => AutomationSourceChoice.Tag(tag.Id,
                    $"{device.DriverInfo.DisplayName} · {device.Name} · {tag.Name}", tag.OpcUaType,
                    tag.AccessType != TagAccessType.WriteOnly, tag.AccessType != TagAccessType.ReadOnly, _text)))
            .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
        var variables = _logic.Variables.Where(variable => variable.OutputType is ApplicationDataType.Bool)
            .Select(variable => AutomationSourceChoice.Variable(variable.Id, VariableName(folders, variable), variable.OutputType, _text))
            .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
        var all = new List<AutomationSourceChoice> { AutomationSourceChoice.None(_vocabulary) };
        all.AddRange(tags);
        all.AddRange(variables);
        AvailableAutomationSources = new ListReadOnlyWrapper<AutomationSourceChoice>(all);
    }

    /// Rebuilds the models node from the current snapshot and carries over which of its rows the operator had
    /// expanded; the templates and histories nodes are kept as they stand and built only when missing.
    private void RebuildTree()
    {
        ProcessNode models = ProcessNode.Fixed(ProcessNodeKind.ModelsRoot, "Category_Models", null);
        models.Children.AddRange(ProcessFolderNodes.Arrange(ProcessNodeKind.ModelsRoot,
            _models.OrderBy(model => model.Name, StringComparer.OrdinalIgnoreCase),
            model => model.FolderPath, model => BuildModelNode(model, _modelScreens), _declaredModelFolders));
        ProcessNode? previousModels = FindRoot(ProcessNodeKind.ModelsRoot);
        if (previousModels is not null)
        {
            CarryExpansion(previousModels, models);
        }

        // The templates and histories roots are reused when present, so their expansion survives
        // without a carry-over. Root order is always models, templates, histories.
        Roots = new ArrayReadOnlyList<ProcessNode>([models, FindRoot(ProcessNodeKind.TemplatesRoot) ?? CurrentTemplatesNode(), FindRoot(ProcessNodeKind.HistoriesRoot) ?? ProcessNode.Fixed(ProcessNodeKind.HistoriesRoot, "Histories_Title", null)]);
    }

    /// Rebuilds only the templates subtree, keeping its expansion; while there is no templates node yet, the
    /// whole tree is rebuilt instead.
    private void RebuildTemplates()
    {
        ProcessNode? previous = FindRoot(ProcessNodeKind.TemplatesRoot);
        // With no templates root yet, there is nothing to swap in place, so the full rebuild
        // creates it.
        if (previous is null)
        {
            RebuildTree();
            return;
        }

        ProcessNode templates = CurrentTemplatesNode();
        CarryExpansion(previous, templates);
        List<ProcessNode> roots = [];
        // The new templates node replaces the old one in its slot, so the positions of the other
        // roots are unchanged.
        roots.AddRange(Roots.Select(root => root.Kind is ProcessNodeKind.TemplatesRoot ? templates : root));
        Roots = new ListReadOnlyWrapper<ProcessNode>(roots);
    }

    /// <summary>
    /// Copies expansion state from the old subtree onto the rebuilt one, matching children by
    /// Identity (kind, id, name) at each level. A child with no match in the old tree keeps
    /// whatever expansion it was built with.
    /// </summary>
    private static void CarryExpansion(ProcessNode previous, ProcessNode rebuilt)
    {
        rebuilt.IsExpanded = previous.IsExpanded;
        // When either side has no children there is nothing to match, but the node's own expansion
        // has already been copied.
        if (previous.Children.Count is 0 || rebuilt.Children.Count is 0)
        {
            return;
        }

        Dictionary<(ProcessNodeKind Kind, Guid? Id, string Name), ProcessNode> remembered = [];
        foreach (ProcessNode child in previous.Children)
        {
            // TryAdd keeps the first of any children that share an Identity, so a duplicate never
            // throws; later duplicates pass on nothing.
            remembered.TryAdd(child.Identity, child);
        }

        foreach (ProcessNode child in rebuilt.Children)
        {
            if (remembered.TryGetValue(child.Identity, out ProcessNode? kept))
            {
                CarryExpansion(kept, child);
            }
        }
    }

    private ProcessNode? FindRoot(ProcessNodeKind kind) => Roots.FirstOrDefault(root => root.Kind == kind);

    /// The templates node as it stands: the templates the services have cached, in the declared folders.
    private ProcessNode CurrentTemplatesNode() =>
        BuildTemplatesNode(_reportTemplates.GetCachedTemplates(), _labelTemplates.GetCachedTemplates(), _declaredReportFolders, _declaredLabelFolders);

    /// The always-present "templates" node: the two template kinds side by side, each sorted by name with its
    /// declared folders carried into the tree, every row holding the very template object it shows.
    public static ProcessNode BuildTemplatesNode(
        IReadOnlyList<ReportTemplate> reports, IReadOnlyList<LabelTemplate> labels,
        IReadOnlyList<string>? declaredReportFolders = null, IReadOnlyList<string>? declaredLabelFolders = null)
    {
        ProcessNode root = ProcessNode.Fixed(ProcessNodeKind.TemplatesRoot, "Templates_Title", null);

        ProcessNode reportsFolder = ProcessNode.Fixed(ProcessNodeKind.ReportsFolder, "Category_Reports", null);
        reportsFolder.Children.AddRange(ProcessFolderNodes.Arrange(ProcessNodeKind.ReportsFolder,
            reports.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase),
            report => report.FolderPath, report => new ProcessNode(report.Name, ProcessNodeKind.Report) { Report = report },
            declaredReportFolders));
        root.Children.Add(reportsFolder);

        ProcessNode labelsFolder = ProcessNode.Fixed(ProcessNodeKind.LabelsFolder, "Category_Labels", null);
        labelsFolder.Children.AddRange(ProcessFolderNodes.Arrange(ProcessNodeKind.LabelsFolder,
            labels.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase),
            label => label.FolderPath, label => new ProcessNode(label.Name, ProcessNodeKind.Label) { Label = label },
            declaredLabelFolders));
        root.Children.Add(labelsFolder);

        return root;
    }

    /// The category nodes each list shows: the models node in the structure list, trimmed to its setup rows in
    /// the setup list, and whole again when look is on; the templates node in the structure list, and with look
    /// on while the setup list is off; the histories node when that list is on.
    public static IReadOnlyList<ProcessNode> ProjectFor(
        IReadOnlyList<ProcessNode> roots, bool structure, bool recipes, bool histories, bool look = false) =>
        roots.Select(root => root.Kind switch
        {
            ProcessNodeKind.ModelsRoot when structure => root,
            ProcessNodeKind.ModelsRoot when recipes => SetupLevelModels(root),
            ProcessNodeKind.ModelsRoot when look => root,
            ProcessNodeKind.TemplatesRoot when structure || (look && !recipes) => root,
            ProcessNodeKind.HistoriesRoot when histories => root,
            _ => null!,
        }).Where(root => root is not null).ToList();

    /// The models node as the setup list shows it: the folder skeleton kept, every model below it trimmed to
    /// its setup folders.
    private static ProcessNode SetupLevelModels(ProcessNode models) =>
        models.WithRows(SetupLevelRows(models.Children));

    /// <summary>
    /// Folders are walked recursively and kept even when none of the models below them has a setup
    /// folder. Any row that is not a folder is treated as a model.
    /// </summary>
    private static IEnumerable<ProcessNode> SetupLevelRows(IReadOnlyList<ProcessNode> rows) =>
        rows.Select(row => row.Kind is ProcessNodeKind.Folder
            ? row.WithRows(SetupLevelRows(row.Children))
            : SetupLevelModel(row));

    /// A model row with only its setup-folder children left; every other child stays with the structure list.
    private static ProcessNode SetupLevelModel(ProcessNode root) =>
        root.WithRows(root.Children.Where(child => child.Kind is ProcessNodeKind.SetupFolder));
}
