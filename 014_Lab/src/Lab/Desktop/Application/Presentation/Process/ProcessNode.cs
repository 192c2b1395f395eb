using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>A node in the Process tree: a folder or an item, built over a definition model. Children are held here rather than on the records, which are immutable snapshots.
/// Or a function with no definition of its own, like a folder over every model - then it has <see cref="Kind"/> and <see cref="Name"/> but no <see cref="Model"/> at all.</summary>
public sealed class ProcessNode
{
    /// <summary>Display nodes sharing an identity (for example the always/interlocks/alarms sub-folders of every unit, each a view of its model) fold their expanded state here (the root's), so expanding one expands them all.</summary>
    private readonly ProcessNode? _foldsWith;
    /// <summary>
    /// Only meaningful when _foldsWith is null; otherwise the shared node holds the state.
    /// </summary>
    private bool _isExpanded;

    /// <summary>The children this item was built from.</summary>
    public List<ProcessNode> Children { get; } = new();

    /// <summary>
    /// The name here is definition content, shown as given and not looked up.
    /// </summary>
    public ProcessNode(string name, ProcessNodeKind kind, ProcessModel model)
    {
        Name = name;
        Kind = kind;
        OwningModel = model;
    }

    /// <summary>A node with no definition of its own - the root over everything, and the folders that classify across models.</summary>
    public ProcessNode(string name, ProcessNodeKind kind)
    {
        Name = name;
        Kind = kind;
    }

    /// <summary>
    /// The source's model is taken with the null-forgiving operator, so copying a node built
    /// without a model hands null to the public constructor and the copy also has no model.
    /// </summary>
    private ProcessNode(ProcessNode source)
        : this(source.Name, source.Kind, source.OwningModel!)
    {
        NameKey = source.NameKey;
        // Only the name, kind, key and model come over here; definitions such as View or Unit are
        // not copied, and the caller sets the folder fields.
        _foldsWith = source;
    }

    /// <summary>A node whose name is resolved from <paramref name="nameKey"/> the moment the tree is read - a folder that exists in every language, where <see cref="Name"/> is left empty. <paramref name="model"/> is carried when the folder belongs to a model; without one the node belongs to no model.</summary>
    public static ProcessNode Fixed(ProcessNodeKind kind, string nameKey, ProcessModel? model = null)
    {
        // A blank key would resolve to no useful text, so it is refused up front rather than at
        // display time.
        ArgumentException.ThrowIfNullOrWhiteSpace(nameKey);

        // Which constructor runs decides OwningModel, and with it whether Model throws and what
        // BackingId falls back to.
        return model is null
            ? new ProcessNode(string.Empty, kind) { NameKey = nameKey }
            : new ProcessNode(string.Empty, kind, model) { NameKey = nameKey };
    }

    /// <summary>
    /// Left empty for nodes made by Fixed, whose text comes from NameKey.
    /// </summary>
    public string Name { get; set; }

    /// <summary>The string-table key this node's name is resolved from when its text is built (see <see cref="DisplayName"/>), or <c>null</c> when the name comes from a definition - a model, a channel - and is textual content, not UI text.</summary>
    public string? NameKey { get; private init; }

    /// <summary>The name to display: the resolved <see cref="NameKey"/> when there is one, else <see cref="Name"/>.</summary>
    public string DisplayName(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The key is looked up on every call, so a language change shows on the next read without
        // rebuilding the tree.
        return NameKey is { } key ? text[key] : Name;
    }

    public ProcessNodeKind Kind { get; }

    /// <summary>The model an item acts on.</summary>
    /// <exception cref="InvalidOperationException">This node belongs to no model, which is true exactly of the nodes built without one.</exception>
    public ProcessModel Model => OwningModel ?? throw new InvalidOperationException($"A '{Kind}' node belongs to no model.");

    /// <summary>The model this node belongs to, or <c>null</c> for the root and the folders classifying across every model.</summary>
    public ProcessModel? OwningModel { get; }

    /// <summary>The template an item of <see cref="ProcessNodeKind.ReportTemplate"/> acts on.</summary>
    public ReportTemplate? Report { get; init; }

    /// <summary>The template an item of <see cref="ProcessNodeKind.LabelTemplate"/> acts on.</summary>
    public LabelTemplate? Label { get; init; }

    /// <summary>The unit an item of <see cref="ProcessNodeKind.Unit"/> acts on.</summary>
    public Unit? Unit { get; init; }

    /// <summary>The procedure an item of <see cref="ProcessNodeKind.Procedure"/> acts on.</summary>
    public Procedure? Procedure { get; init; }

    /// <summary>The datalog an item of <see cref="ProcessNodeKind.Datalog"/> acts on.</summary>
    public Datalog? Datalog { get; init; }

    /// <summary>The automation mapping an action node acts on.</summary>
    public ProcessAction? Action { get; init; }

    /// <summary>The canvas screen a view uses (a user dashboard or a model's live screen).</summary>
    public DashboardDefinition? Screen { get; init; }

    /// <summary>The operator view an item of <see cref="ProcessNodeKind.View"/> acts on.</summary>
    public ProcessView? View { get; init; }

    /// <summary>The recipe an item of <see cref="ProcessNodeKind.Recipe"/> acts on.</summary>
    public Recipe? Recipe { get; init; }

    /// <summary>The evaluation an item of <see cref="ProcessNodeKind.Evaluation"/> acts on.</summary>
    public EvaluationDefinition? Evaluation { get; init; }

    /// <summary>The occurrence an item of <see cref="ProcessNodeKind.Occurrence"/> acts on.</summary>
    public OccurrenceDefinition? Occurrence { get; init; }

    /// <summary>The alias set an item of <see cref="ProcessNodeKind.Alias"/> acts on.</summary>
    public AliasSet? AliasSet { get; init; }

    /// <summary>The Designer folder path an item row lives in (the node's whole path, e.g. <c>Units/Pumps/B</c>) - the key a folder node's rows are found by. <c>null</c> for items and the per-kind root folders.</summary>
    public string? FolderPath { get; init; }

    /// <summary>The kind of leaf a folder's rows are, or <c>null</c> for the per-kind root folders whose <see cref="Kind"/> already says.</summary>
    public ProcessNodeKind? FolderCategory { get; init; }

    /// <summary>The node's identity: its kind, the definition it stands for, and, for the folder nodes that carry rows, their Designer folder. <see cref="BackingId"/> names the item, which is enough for the rows but not for the folder holding them: two models may each hold a folder of the same name. The folder's <see cref="FolderCategory"/> joins the key because folders of several categories may share one kind and one path.</summary>
    public (ProcessNodeKind Kind, Guid? BackingId, string? Folder) Identity => (Kind, BackingId, FolderKey);

    /// <summary>
    /// With both set, a category "Unit" and a path "Units/Pumps" give "Unit:Units/Pumps"; without a
    /// category the bare path is used, and a path that yields no key leaves the folder part null.
    /// </summary>
    private string? FolderKey => ProcessFolderPath.Key(FolderPath) is not { } path
        ? null
        : FolderCategory is { } category ? $"{category}:{path}" : path;

    /// <summary>
    /// The first non-null definition wins, and the owning model comes last, so a node carrying both
    /// a view and its screen is keyed by the view, and a model's folders fall back to the model's
    /// id.
    /// </summary>
    private Guid? BackingId => Screen?.Id ?? View?.Id ?? Unit?.Id ?? Procedure?.Id ?? Datalog?.Id ?? Action?.Id ?? Recipe?.Id ?? Evaluation?.Id ?? Occurrence?.Id ?? AliasSet?.Id ?? Report?.Id ?? Label?.Id ?? OwningModel?.Id;

    /// <summary>Whether the node is expanded; nodes folding with another share that node's state.</summary>
    public bool IsExpanded
    {
        // Reads follow the chain to the first node that folds with nothing, so a copy of a copy
        // still reports the original's state.
        get => _foldsWith?.IsExpanded ?? _isExpanded;
        set
        {
            // A folding node never keeps a state of its own; its private field stays untouched so
            // there is one value per identity.
            if (_foldsWith is not null)
            {
                _foldsWith.IsExpanded = value;
                return;
            }

            _isExpanded = value;
        }
    }

    /// <summary>A view's own glyph when it has one, else the screen's, else the glyph for its kind.</summary>
    public string Glyph => FluentIconCatalog.FindGlyph(View?.Icon) is [_, ..] view
        ? view
        : FluentIconCatalog.FindGlyph(Screen?.Icon) is [_, ..] screen ? screen : ProcessGlyphs.ForKind(Kind);

    /// <summary>Whether this item has a glyph at all.</summary>
    public bool HasGlyph => Glyph.Length > 0;

    /// <summary>True for folder nodes (the folder kinds and the root nodes).</summary>
    public bool IsFolder => Kind is ProcessNodeKind.ModelsRoot
        or ProcessNodeKind.DefinitionFolder
        or ProcessNodeKind.VisualizationFolder
        or ProcessNodeKind.SetupFolder
        or ProcessNodeKind.OperateFolder
        or ProcessNodeKind.ChannelsFolder
        or ProcessNodeKind.MetadataFolder
        or ProcessNodeKind.AutomationFolder
        or ProcessNodeKind.ProductivityFolder
        or ProcessNodeKind.PrintersFolder
        or ProcessNodeKind.ProceduresFolder
        or ProcessNodeKind.DatalogsFolder
        or ProcessNodeKind.ViewsFolder
        or ProcessNodeKind.ModelScreensFolder
        or ProcessNodeKind.RecipesFolder
        or ProcessNodeKind.EvaluationsFolder
        or ProcessNodeKind.AliasesFolder
        or ProcessNodeKind.OccurrencesFolder
        or ProcessNodeKind.ActionsFolder
        or ProcessNodeKind.TemplatesRoot
        or ProcessNodeKind.ReportsFolder
        or ProcessNodeKind.LabelsFolder
        or ProcessNodeKind.Folder;

    /// <summary>
    /// Grouping folders that only classify what lies under them show no count mark; the channels
    /// and metadata lists are left out here as well.
    /// </summary>
    public bool ShowsCount => IsFolder && Kind
        is not (ProcessNodeKind.DefinitionFolder or ProcessNodeKind.VisualizationFolder or ProcessNodeKind.SetupFolder or ProcessNodeKind.TemplatesRoot or ProcessNodeKind.ChannelsFolder or ProcessNodeKind.MetadataFolder or ProcessNodeKind.AutomationFolder or ProcessNodeKind.ProductivityFolder or ProcessNodeKind.PrintersFolder);

    public string CountMark(IStringLocalizer text)
    {
        // With no children the empty-folder text is shown in place of a zero; otherwise the count
        // is passed as the format argument to "Tree_FolderCount".
        return ShowsCount
            ? Children.Count == 0 ? (string)text["Tree_FolderEmpty"] : text["Tree_FolderCount", Children.Count]
            : string.Empty;
    }

    /// <summary>How many of this node's own items it holds: a list's count for the item lists (a model's channels, its datalogs…), the children it was built with otherwise.</summary>
    public int ItemCount => Kind switch
    {
        ProcessNodeKind.ChannelsFolder => Model.Channels.Count,
        ProcessNodeKind.MetadataFolder => Model.MetadataFields.Count,
        ProcessNodeKind.AliasesFolder => Model.AliasSets.Count,
        ProcessNodeKind.OperateFolder => Model.Units.Count,
        ProcessNodeKind.ProceduresFolder => Model.Procedures.Count,
        ProcessNodeKind.DatalogsFolder => Model.Datalogs.Count,
        ProcessNodeKind.ViewsFolder => Model.OrderedViews().Count,
        ProcessNodeKind.RecipesFolder => Model.Recipes.Count,
        ProcessNodeKind.EvaluationsFolder => Model.Evaluations.Count,
        ProcessNodeKind.OccurrencesFolder => Model.Occurrences.Count,
        ProcessNodeKind.ActionsFolder => Model.Actions.Count,
        _ => Children.Count
    };

    /// <summary>Whether the node shows an item count of its own: folders that group entities, not folders that group by definition - where the sum would say nothing the leaves do not.</summary>
    public bool ShowsItemCount => IsFolder && Kind
        is not (ProcessNodeKind.DefinitionFolder or ProcessNodeKind.VisualizationFolder or ProcessNodeKind.SetupFolder or ProcessNodeKind.TemplatesRoot or ProcessNodeKind.AutomationFolder or ProcessNodeKind.ProductivityFolder or ProcessNodeKind.PrintersFolder);

    /// <summary>A copy of a folder node over the given rows, sharing this node's expanded state. Same <see cref="Identity"/>, so the tree renders the copy exactly where the node stood and the selection survives the edit.</summary>
    internal ProcessNode WithRows(IEnumerable<ProcessNode> rows)
    {
        // FolderPath and FolderCategory are copied so the copy's Identity matches this node's; the
        // rows go into the copy only, leaving this node's children as they were.
        ProcessNode result = new(this) { FolderPath = FolderPath, FolderCategory = FolderCategory };
        result.Children.AddRange(rows);
        return result;
    }
}
