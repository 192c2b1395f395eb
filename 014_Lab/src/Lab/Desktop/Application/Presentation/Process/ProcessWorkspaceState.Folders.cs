/*
 * Keeps the process tree in step with the report-template, label-template and model stores, and
 * handles folder work: finding a free folder name, counting and finding folders, and re-filing
 * every document under a folder when it is renamed or removed. A re-file runs in a fixed order. It
 * snapshots the folder row, saves each document with its path passed through
 * ProcessFolderPath.Rebase, and updates the declared folders. It then reloads all three declared
 * lists and rebuilds the category's tree, copying expansion onto the new rows. _treeGate guards
 * _models, the drawn tree and the declared folder lists, and Raise is called only after the gate
 * is released. BuildModelNode and BuildUnitOperateNode build one model's fixed subtree from its
 * parts.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed partial class ProcessWorkspaceState : ObservableState, IDisposable
{
    /// <summary>
    /// The set of surviving template ids is built before taking the gate, and the clearing and the
    /// rebuild run inside one lock, so other readers under _treeGate never see a half-pruned tree.
    /// </summary>
    void OnTemplatesChanged(object sender, EventArgs e)
    {
        // A report template that just vanished sheds every command reference that
        // pointed at it, so no command keeps an id for a template that is gone.
        var remaining = _reportTemplates.GetCachedTemplates().Select(t => t.Id).ToHashSet();
        lock (_treeGate)
        {
            // Walks every command of every action of every model; commands with no
            // ReportTemplateId are left alone.
            foreach (var command in _models.SelectMany(m => m.Actions).SelectMany(action => action.Commands))
            {
                if (command.ReportTemplateId is { } id && !remaining.Contains(id))
                {
                    command.ReportTemplateId = null;
                    command.ReportTemplate = null;
                }
            }
            // Rebuilt inside the same lock so the drawn template rows match the pruned commands.
            RebuildTemplates();
        }
        // Called after the lock is released, so listeners run without holding _treeGate.
        Raise();
    }

    void OnLabelTemplatesChanged(object sender, EventArgs e)
    {
        // Label commands carry no template id, so only the tree needs rebuilding.
        lock (_treeGate)
        {
            RebuildTemplates();
        }
        Raise();
    }

    void Report(string message, bool isError = false) => _feed.Report(message, isError);

    /// <summary>
    /// The procedure refusal text is tried first; the configuration-name text is consulted only
    /// when that yields null.
    /// </summary>
    string RefusalText(Exception exception) =>
        ProcedureRefusalText.Of(exception, _text, _vocabulary)
        ?? ConfigurationNameRefusalText.Of(exception, _vocabulary);

    /// <summary>
    /// The resource key is chosen by count: 0 gives Rename_{subject}Done, 1 gives
    /// Rename_{subject}DoneOne, and any other value, negatives included, gives
    /// Rename_{subject}DoneMany formatted with the count. For example, subject "Folder" with 3
    /// references uses Rename_FolderDoneMany with argument 3.
    /// </summary>
    public void ReportRename(string subject, int updatedReferences) =>
        Report(updatedReferences switch
        {
            0 => _text[$"Rename_{subject}Done"],
            1 => _text[$"Rename_{subject}DoneOne"],
            var many => _text[$"Rename_{subject}DoneMany", many],
        });

    public void Dispose()
    {
        // A second call returns here, so the handlers are never detached twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Detaches every handler this state attached to the procedure, template and dashboard
        // services, so those services stop calling into a disposed state.
        _procedures.RunStateChanged -= OnRunStateChanged;
        _procedures.ProductivityChanged -= OnProductivityChanged;
        _procedures.ModelsChanged -= OnModelsChanged;
        _procedures.AutomationChanged -= OnAutomationChanged;
        _reportTemplates.TemplatesChanged -= OnTemplatesChanged;
        _labelTemplates.TemplatesChanged -= OnLabelTemplatesChanged;
        _dashboards.Changed -= OnDashboardsChanged;
    }

    /// <summary>
    /// First unused name for a folder about to be created under <paramref name="parent"/>.
    /// Candidates are validated through <see cref="ProcessFolderPath.TryCombine"/>; the
    /// method returns null only if 99 names are taken.
    /// </summary>
    public string UniqueFolderPath(ProcessNodeKind category, string? parent = null)
    {
        // Declared folders count as taken too, so a folder with no documents still blocks its
        // name.
        var taken = DrawnPaths(category);
        for (var suffix = 1; suffix <= 99; suffix++)
        {
            // Suffix 1 uses the plain Folders_NewFolder text; suffixes 2 through 99 use
            // Folders_NewFolderNumbered with the number. If the plain name is taken, the next
            // candidate is the numbered text with 2.
            var name = suffix == 1 ? _text["Folders_NewFolder"].Value : _text["Folders_NewFolderNumbered", suffix].Value;
            // A candidate is skipped when TryCombine rejects it or when its Key equals, by ordinal
            // comparison, the Key of any taken path.
            if (ProcessFolderPath.TryCombine(parent, name, out var candidate)
                && candidate is not null
                && !taken.Any(path => string.Equals(ProcessFolderPath.Key(path), ProcessFolderPath.Key(candidate), StringComparison.Ordinal)))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Live document count beneath a folder path: every model, report template, or label
    /// that sits at or below it.
    /// </summary>
    public int CountInFolder(ProcessNodeKind category, string folderPath) =>
        string.IsNullOrWhiteSpace(folderPath)
            ? 0
            : PathsOf(category).Count(path => ProcessFolderPath.IsWithin(path, folderPath));

    /// <summary>
    /// The live folder node for a path within the given category, or null when none is drawn.
    /// </summary>
    public ProcessNode? FindFolderNode(ProcessNodeKind category, string? path)
    {
        // A path whose Key is null cannot match any row, so the method returns before taking the
        // lock.
        var key = ProcessFolderPath.Key(path);
        if (key is null) return null;
        lock (_treeGate)
        {
            var root = FindCategoryNode(category);
            return root is null ? null : FindFolderRow(root.Children, key);
        }
    }

    /// <summary>
    /// A null destination means removal and a non-null one means rename. Returns false only on an
    /// engineering-lock or read-only refusal; any other exception propagates to the caller.
    /// </summary>
    async Task<bool> ReFileAsync(ProcessNodeKind category, string folder, string? destination, IStationMutationBoundary connection)
    {
        ProcessNode branch;
        // The row as drawn now is captured before anything is saved, because the rebuild below
        // replaces the rows and this old row still holds the expansion to carry over.
        lock (_treeGate)
        {
            var root = FindCategoryNode(category);
            branch = root is null ? null : FindFolderRow(root.Children, ProcessFolderPath.Key(folder));
        }
        try
        {
            // When a connection is given, a blocked mutation throws here, before any document is
            // touched, and is handled by the catch below.
            connection?.ThrowIfMutationBlocked();
            switch (category)
            {
                case ProcessNodeKind.ReportsFolder:
                    // Template rows come from the template cache, not from _models, so no gate is
                    // needed to list them.
                    foreach (var template in FiledRows(_reportTemplates.GetCachedTemplates(), t => t.FolderPath, folder))
                    {
                        template.FolderPath = ProcessFolderPath.Rebase(template.FolderPath, folder, destination);
                        await _reportTemplates.SaveTemplateAsync(template);
                    }
                    break;
                case ProcessNodeKind.LabelsFolder:
                    foreach (var label in FiledRows(_labelTemplates.GetCachedTemplates(), t => t.FolderPath, folder))
                    {
                        label.FolderPath = ProcessFolderPath.Rebase(label.FolderPath, folder, destination);
                        await _labelTemplates.SaveTemplateAsync(label);
                    }
                    break;
                default:
                    List<ProcessModel> filed;
                    // The models are copied under the gate, and the awaited saves run outside it,
                    // since C# does not allow await inside a lock body.
                    lock (_treeGate)
                    {
                        filed = FiledRows(_models, model => model.FolderPath, folder);
                    }
                    foreach (var model in filed)
                    {
                        model.FolderPath = ProcessFolderPath.Rebase(model.FolderPath, folder, destination);
                        await _procedures.SaveModelAsync(model);
                    }
                    break;
            }
            // The declared folder is withdrawn on removal, rebased on rename.
            if (destination is null)
            {
                // Declared folders are kept per area, and AreaOf maps the tree category to that
                // area.
                await _declaredFolders.WithdrawAsync(AreaOf(category), null, folder);
            }
            else
            {
                await _declaredFolders.RebaseAsync(AreaOf(category), null, folder, destination);
            }
            // All three declared lists are reloaded, not just this category's, so uniqueness
            // probes see the new folder set.
            await RefreshDeclaredFoldersAsync();
        }
        catch (Exception exception) when (exception is EngineeringLockedException or StationReadOnlyException)
        {
            // A refusal mid-loop may have re-filed some documents and not others, so
            // the tree reloads to land on committed truth.
            await LoadAsync();
            // Both template caches are refetched as well, because a partial re-file may have saved
            // some templates.
            await _reportTemplates.GetTemplatesAsync();
            await _labelTemplates.GetTemplatesAsync();
            // Falls back to the raw exception message when no station-lock text is produced for
            // the refusal.
            Report(StationLockRefusalText.Of(exception, _vocabulary) ?? exception.Message, true);
            return false;
        }
        lock (_treeGate)
        {
            // Expansion is carried only on rename, when the old row was found and the destination
            // row exists after the rebuild; after removal the folder's rows simply disappear.
            RebuildFor(category);
            if (branch is not null && destination is not null)
            {
                var root = FindCategoryNode(category);
                var target = root is null ? null : FindFolderRow(root.Children, ProcessFolderPath.Key(destination));
                if (target is not null) CarryRebasedExpansion(branch, target);
            }
        }
        Raise();
        return true;
    }

    /// <summary>
    /// The matches are snapshotted so the source collection can change during the awaited saves
    /// without breaking the loop that walks them.
    /// </summary>
    static List<T> FiledRows<T>(IEnumerable<T> rows, Func<T, string> pathOf, string folder) =>
        rows.Where(row => ProcessFolderPath.IsWithin(pathOf(row), folder)).ToList();

    /// <summary>
    /// Carries the expansion of a re-filed folder onto its row at the destination. The folder rows
    /// beneath it changed their paths with it, so they are matched by their own name; every other
    /// row keeps its identity and is matched by it.
    /// </summary>
    static void CarryRebasedExpansion(ProcessNode previous, ProcessNode rebuilt)
    {
        // Recurses through matched pairs only; a rebuilt child with no match keeps whatever
        // expansion it was built with.
        rebuilt.IsExpanded = previous.IsExpanded;
        foreach (var child in rebuilt.Children)
        {
            // Folder children are matched by category plus last path name under
            // ProcessFolderPath.Comparer, because their full paths changed with the rename; other
            // rows are matched by Identity.
            var kept = child.Kind is ProcessNodeKind.Folder
                ? previous.Children.FirstOrDefault(old => old.Kind is ProcessNodeKind.Folder
                    && old.FolderCategory == child.FolderCategory
                    && ProcessFolderPath.Comparer.Equals(ProcessFolderPath.Name(old.FolderPath), ProcessFolderPath.Name(child.FolderPath)))
                : previous.Children.FirstOrDefault(old => old.Identity == child.Identity);
            if (kept is not null) CarryRebasedExpansion(kept, child);
        }
    }

    void RebuildFor(ProcessNodeKind category)
    {
        // Report and label folders share the template rebuild; every other category rebuilds the
        // main tree.
        if (category is ProcessNodeKind.ReportsFolder or ProcessNodeKind.LabelsFolder) RebuildTemplates(); else RebuildTree();
    }

    /// <summary>Both drawn path sets — documents and declared — for the uniqueness probe.</summary>
    List<string> DrawnPaths(ProcessNodeKind category)
    {
        var documents = PathsOf(category);
        var declared = DeclaredPathsOf(category);
        // The two lists are concatenated without removing duplicates, which is harmless for the
        // Any probe that uses them.
        var all = new List<string>(documents.Count + declared.Count);
        foreach (var path in documents) all.Add(path);
        foreach (var path in declared) all.Add(path);
        return all;
    }

    /// <summary>
    /// Any category other than the report and label folders falls back to the model folders.
    /// </summary>
    IReadOnlyList<string> DeclaredPathsOf(ProcessNodeKind category) =>
        category is ProcessNodeKind.ReportsFolder ? _declaredReportFolders
            : category is ProcessNodeKind.LabelsFolder ? _declaredLabelFolders
            : _declaredModelFolders;

    /// <summary>
    /// Uses the same three-way split as DeclaredPathsOf, so both always agree on the area.
    /// </summary>
    static DeclaredFolderArea AreaOf(ProcessNodeKind category) =>
        category is ProcessNodeKind.ReportsFolder
            ? DeclaredFolderArea.ProcessReports
            : category is ProcessNodeKind.LabelsFolder ? DeclaredFolderArea.ProcessLabels : DeclaredFolderArea.ProcessModels;

    async Task RefreshDeclaredFoldersAsync()
    {
        // The three lists are fetched one after another outside the lock, then swapped together
        // under it, so a reader holding _treeGate sees all three replaced at once.
        var models = await _declaredFolders.ListAsync(DeclaredFolderArea.ProcessModels, null);
        var reports = await _declaredFolders.ListAsync(DeclaredFolderArea.ProcessReports, null);
        var labels = await _declaredFolders.ListAsync(DeclaredFolderArea.ProcessLabels, null);
        lock (_treeGate)
        {
            _declaredModelFolders = models;
            _declaredReportFolders = reports;
            _declaredLabelFolders = labels;
        }
    }

    /// <summary>
    /// Template paths are read from their caches without the gate; model paths are copied under it
    /// because _models is guarded by _treeGate.
    /// </summary>
    List<string> PathsOf(ProcessNodeKind category)
    {
        switch (category)
        {
            case ProcessNodeKind.ReportsFolder:
                return _reportTemplates.GetCachedTemplates().Select(template => template.FolderPath).ToList();
            case ProcessNodeKind.LabelsFolder:
                return _labelTemplates.GetCachedTemplates().Select(template => template.FolderPath).ToList();
            default:
                lock (_treeGate)
                {
                    return _models.Select(model => model.FolderPath).ToList();
                }
        }
    }

    ProcessNode? FindCategoryNode(ProcessNodeKind category)
    {
        // Searches only each root and that root's direct children; the first matching kind wins.
        foreach (var root in Roots)
        {
            if (root.Kind == category) return root;
            var child = root.Children.FirstOrDefault(child => child.Kind == category);
            if (child is not null) return child;
        }
        return null;
    }

    static ProcessNode? FindFolderRow(IReadOnlyList<ProcessNode> rows, string key)
    {
        // Depth-first search that descends only through folder rows, so a folder nested under a
        // non-folder row is never found.
        foreach (var row in rows)
        {
            if (row.Kind != ProcessNodeKind.Folder) continue;
            if (string.Equals(ProcessFolderPath.Key(row.FolderPath), key, StringComparison.Ordinal)) return row;
            var deeper = FindFolderRow(row.Children, key);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    /// <summary>Builds one model's tree: its definition, visualization, setup and per-unit operate groups.</summary>
    public static ProcessNode BuildModelNode(ProcessModel model, IReadOnlyList<DashboardDefinition> screens = null)
    {
        var root = new ProcessNode(model.Name, ProcessNodeKind.Model, model);
        // The definition group always gets the same five fixed children, whatever the model
        // contains.
        var definition = ProcessNode.Fixed(ProcessNodeKind.DefinitionFolder, "Group_Definition", model);
        definition.Children.Add(ProcessNode.Fixed(ProcessNodeKind.ChannelsFolder, "Channels_Title", model));
        definition.Children.Add(ProcessNode.Fixed(ProcessNodeKind.MetadataFolder, "Metadata_Title", model));
        definition.Children.Add(ProcessNode.Fixed(ProcessNodeKind.AutomationFolder, "Automation_Title", model));
        definition.Children.Add(ProcessNode.Fixed(ProcessNodeKind.ProductivityFolder, "Productivity_Title", model));
        definition.Children.Add(ProcessNode.Fixed(ProcessNodeKind.PrintersFolder, "Printers_Title", model));
        root.Children.Add(definition);

        // Visualization holds the model's panels and dashboards together: each kept apart
        // in its own sorted group.
        var visualization = ProcessNode.Fixed(ProcessNodeKind.VisualizationFolder, "Group_Visualization", model);
        // A null screens list counts as empty. Only this model's dashboards are kept, sorted by
        // name with ordinal ignore-case, and the same list is reused for every unit below.
        var modelDashboards = (screens ?? [])
            .Where(screen => screen.ModelId == model.Id)
            .OrderBy(screen => screen.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The views are computed once and shared by the Panels group and every unit's Operate
        // container.
        var views = model.OrderedViews();
        var dashboard = ProcessNode.Fixed(ProcessNodeKind.ModelScreensFolder, "Group_Dashboards", model);
        foreach (var screen in modelDashboards)
        {
            dashboard.Children.Add(new ProcessNode(screen.Name, ProcessNodeKind.ModelScreen, model) { Screen = screen });
        }
        // Dashboards are added before Panels, so they come first under Visualization.
        visualization.Children.Add(dashboard);
        var panels = ProcessNode.Fixed(ProcessNodeKind.ViewsFolder, "Group_Panels", model);
        foreach (var view in views)
        {
            panels.Children.Add(new ProcessNode(view.Name, ProcessNodeKind.ModelView, model) { View = view });
        }
        visualization.Children.Add(panels);
        root.Children.Add(visualization);

        var setup = ProcessNode.Fixed(ProcessNodeKind.SetupFolder, "Group_Setup", model);
        var occurrences = ProcessNode.Fixed(ProcessNodeKind.OccurrencesFolder, "Group_Occurrences", model);
        // These setup groups sort with OrderBy's default string comparer, unlike the dashboards'
        // ordinal ignore-case sort.
        foreach (var occurrence in model.Occurrences.OrderBy(o => o.Name))
        {
            occurrences.Children.Add(new ProcessNode(occurrence.Name, ProcessNodeKind.Occurrence, model) { Occurrence = occurrence });
        }
        setup.Children.Add(occurrences);
        var aliases = ProcessNode.Fixed(ProcessNodeKind.AliasesFolder, "Group_Aliases", model);
        foreach (var alias in model.AliasSets.OrderBy(s => s.Name))
        {
            aliases.Children.Add(new ProcessNode(alias.Name, ProcessNodeKind.AliasSet, model) { AliasSet = alias });
        }
        setup.Children.Add(aliases);
        var datalogs = ProcessNode.Fixed(ProcessNodeKind.DatalogsFolder, "Group_Datalogs", model);
        foreach (var datalog in model.Datalogs.OrderBy(d => d.Name))
        {
            datalogs.Children.Add(new ProcessNode(datalog.Name, ProcessNodeKind.Datalog, model) { Datalog = datalog });
        }
        setup.Children.Add(datalogs);
        var recipes = ProcessNode.Fixed(ProcessNodeKind.RecipesFolder, "Group_Recipes", model);
        foreach (var recipe in model.Recipes.OrderBy(r => r.Name))
        {
            recipes.Children.Add(new ProcessNode(recipe.Name, ProcessNodeKind.Recipe, model) { Recipe = recipe });
        }
        setup.Children.Add(recipes);
        var evaluations = ProcessNode.Fixed(ProcessNodeKind.EvaluationsFolder, "Group_Evaluations", model);
        foreach (var evaluation in model.Evaluations.OrderBy(e => e.Name))
        {
            evaluations.Children.Add(new ProcessNode(evaluation.Name, ProcessNodeKind.Evaluation, model) { Evaluation = evaluation });
        }
        setup.Children.Add(evaluations);
        var actions = ProcessNode.Fixed(ProcessNodeKind.ActionsFolder, "Actions_Title", model);
        // Actions follow model.OrderedActions rather than being sorted by name here.
        foreach (var action in model.OrderedActions)
        {
            actions.Children.Add(new ProcessNode(action.Name, ProcessNodeKind.Action, model) { Action = action });
        }
        setup.Children.Add(actions);
        var procedures = ProcessNode.Fixed(ProcessNodeKind.ProceduresFolder, "Group_Procedures", model);
        foreach (var procedure in model.Procedures.OrderBy(p => p.Name))
        {
            procedures.Children.Add(new ProcessNode(procedure.Name, ProcessNodeKind.Procedure, model) { Procedure = procedure });
        }
        setup.Children.Add(procedures);
        root.Children.Add(setup);

        // Each unit gets its own container under Operate, in unit order.
        var operate = ProcessNode.Fixed(ProcessNodeKind.OperateFolder, "Operate_Title", model);
        // Units are placed by their Order value, one container each.
        foreach (var unit in model.Units.OrderBy(innerUnit => innerUnit.Order))
        {
            operate.Children.Add(BuildUnitOperateNode(model, unit, views, modelDashboards));
        }
        root.Children.Add(operate);
        return root;
    }

    /// <summary>
    /// One unit's Operate container: a row for every model view and every model
    /// dashboard, each tied to this unit.
    /// </summary>
    static ProcessNode BuildUnitOperateNode(ProcessModel model, Unit unit,
        IReadOnlyList<ProcessView> views, IReadOnlyList<DashboardDefinition> screens)
    {
        // Each view row and then each dashboard row is repeated for this unit and carries the
        // unit, so the same view or dashboard appears once per unit.
        var node = new ProcessNode(unit.Name, ProcessNodeKind.Unit, model) { Unit = unit };
        foreach (var view in views)
        {
            node.Children.Add(new ProcessNode(view.Name, ProcessNodeKind.UnitView, model)
            {
                Unit = unit,
                View = view,
            });
        }
        foreach (var screen in screens)
        {
            node.Children.Add(new ProcessNode(screen.Name, ProcessNodeKind.UnitScreen, model)
            {
                Unit = unit,
                Screen = screen,
            });
        }
        return node;
    }
}
