using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The edits the Process page and its panels ask of the workspace: procedures, datalogs,
/// units, the model itself and its dashboards.</summary>
public sealed partial class ProcessWorkspaceState
{
    /// <summary>Adds a procedure, named after the first free slot, and saves the model. Returns null when saving fails.</summary>
    public async Task<Procedure?> AddProcedureAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        Procedure procedure;
        using (_treeGate.EnterScope())
        {
            procedure = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(n => _text["Structure_NewProcedure", n], model.Procedures.Select(existing => existing.Name), TagAddressing.Segment)
            };
            model.Procedures.Add(procedure);
        }

        return await TrySaveModelAsync(model, connection) ? procedure : null;
    }

    /// <summary>Drops a procedure and clears the unit automation that selected it.</summary>
    public Task RemoveProcedureAsync(ProcessModel model, Procedure procedure, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(procedure);

        using (_treeGate.EnterScope())
        {
            model.Procedures.Remove(procedure);
            foreach (var automation in model.Units.Select(unit => unit.Automation).OfType<UnitAutomation>())
            {
                if (automation.FixedProcedureId == procedure.Id) automation.FixedProcedureId = null;
                foreach (var selection in automation.ProcedureSelections.Where(s => s.ProcedureId == procedure.Id).ToList())
                    automation.ProcedureSelections.Remove(selection);
                foreach (var mapping in automation.MetadataMappings.Where(m => m.ProcedureId == procedure.Id).ToList())
                    automation.MetadataMappings.Remove(mapping);
            }
        }

        return SaveModelAsync(model, connection);
    }

    /// <summary>Adds a datalog, named after the first free slot, and saves the model. Returns null when saving fails.</summary>
    public async Task<Datalog?> AddDatalogAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        Datalog datalog;
        using (_treeGate.EnterScope())
        {
            datalog = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(n => _text["Structure_NewDatalog", n], model.Datalogs.Select(existing => existing.Name), TagAddressing.Segment)
            };
            model.Datalogs.Add(datalog);
        }

        return await TrySaveModelAsync(model, connection) ? datalog : null;
    }

    /// <summary>
    /// Adds a unit after the last one, named after the first free slot, and saves the model. The
    /// unit is returned even when the save is refused (the refusal is reported); it then stays in
    /// the model in memory only.
    /// </summary>
    public async Task<Unit> AddUnitAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        Unit unit;
        using (_treeGate.EnterScope())
        {
            unit = new()
            {
                ModelId = model.Id,
                Name = FirstFreeName(n => _text["Structure_NewUnit", n], model.Units.Select(existing => existing.Name), TagAddressing.Segment),
                Order = model.Units.Count == 0 ? 0 : model.Units.Max(existing => existing.Order) + 1
            };
            model.Units.Add(unit);
        }

        await TrySaveModelAsync(model, connection);
        return unit;
    }

    /// <summary>Drops a unit and saves the model; when the save is refused the unit is put back.</summary>
    public async Task RemoveUnitAsync(ProcessModel model, Unit unit, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);

        bool removed;
        using (_treeGate.EnterScope())
        {
            removed = model.Units.Remove(unit);
        }
        if (!removed) return;

        if (!await TrySaveModelAsync(model, connection))
        {
            using (_treeGate.EnterScope())
            {
                model.Units.Add(unit);
                RebuildTree();
            }
            Raise();
        }
    }

    /// <summary>
    /// Deletes a model and the dashboards that belong to it. A refusal is reported in the
    /// operator's words and the model stays.
    /// </summary>
    public async Task DeleteModelAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        try
        {
            connection?.ThrowIfMutationBlocked();
            await _procedures.DeleteModelAsync(model.Id);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(StationLockRefusalText.Of(exception, _vocabulary) ?? RefusalText(exception), isError: true);
            return;
        }

        foreach (var screen in ScreensOf(model))
        {
            try
            {
                await _dashboards.DeleteDashboardAsync(screen.Id);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Report(StationLockRefusalText.Of(exception, _vocabulary) ?? exception.Message, isError: true);
            }
        }

        using (_treeGate.EnterScope())
        {
            _models.RemoveAll(existing => existing.Id == model.Id);
            _modelScreens = [.. _modelScreens.Where(screen => screen.ModelId != model.Id)];
            RebuildTree();
        }
        Raise();
    }

    /// <summary>
    /// Adds a dashboard to a model, named after the first free slot among the model's dashboards,
    /// and returns its row in the tree; null when the save is refused.
    /// </summary>
    public async Task<ProcessNode?> NewModelScreenAsync(ProcessModel model, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        var screen = new DashboardDefinition
        {
            Name = FirstFreeName(n => _text["Structure_NewScreen", n], ScreensOf(model).Select(existing => existing.Name), TagAddressing.Segment),
            ModelId = model.Id,
        };
        if (!await TrySaveScreenAsync(screen, connection)) return null;

        ProcessNode? node;
        using (_treeGate.EnterScope())
        {
            _modelScreens = [.. _modelScreens.Where(existing => existing.Id != screen.Id), screen];
            RebuildTree();
            node = FindModelScreenNode(screen.Id);
        }
        Raise();
        return node;
    }

    /// <summary>Saves a model dashboard as it stands (its name, icon, Home flag...) and redraws the tree.</summary>
    public async Task SaveModelScreenAsync(DashboardDefinition screen, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(screen);

        if (!await TrySaveScreenAsync(screen, connection)) return;
        using (_treeGate.EnterScope())
        {
            RebuildTree();
        }
        Raise();
    }

    /// <summary>Deletes a model dashboard; a refusal is reported and the dashboard stays.</summary>
    public async Task RemoveModelScreenAsync(DashboardDefinition screen, IStationMutationBoundary? connection = null)
    {
        ArgumentNullException.ThrowIfNull(screen);

        try
        {
            connection?.ThrowIfMutationBlocked();
            await _dashboards.DeleteDashboardAsync(screen.Id);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(StationLockRefusalText.Of(exception, _vocabulary) ?? exception.Message, isError: true);
            return;
        }

        using (_treeGate.EnterScope())
        {
            _modelScreens = [.. _modelScreens.Where(existing => existing.Id != screen.Id)];
            RebuildTree();
        }
        Raise();
    }

    /// <summary>The dashboard's row under its model in the tree as it stands, or null when the tree draws no such dashboard.</summary>
    public ProcessNode? FindModelScreenNode(Guid screenId) => FindScreenRow(Roots, screenId);

    static ProcessNode? FindScreenRow(IEnumerable<ProcessNode> rows, Guid screenId)
    {
        foreach (var row in rows)
        {
            if (row.Kind is ProcessNodeKind.ModelScreen && row.Screen?.Id == screenId) return row;
            if (FindScreenRow(row.Children, screenId) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>A model dashboard as one unit shows it: the {unit} tokens bound to that unit.</summary>
    public static DashboardDefinition ScreenFor(ProcessModel model, Unit unit, DashboardDefinition screen) =>
        new UnitScreenResolver(model, unit).Resolve(screen);

    /// <summary>Why an occurrence's condition cannot be evaluated against the model's channels, or null when it can.</summary>
    public static OccurrenceConditionError? ValidateOccurrence(ProcessModel model, OccurrenceDefinition occurrence) =>
        Admission.ConditionEvaluator.ValidateOccurrence(occurrence, model);

    /// <summary>Saves a dashboard through the station's write gate; a refusal is reported and false returned.</summary>
    private async Task<bool> TrySaveScreenAsync(DashboardDefinition screen, IStationMutationBoundary? connection)
    {
        try
        {
            connection?.ThrowIfMutationBlocked();
            await _dashboards.SaveDashboardAsync(screen);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Report(StationLockRefusalText.Of(exception, _vocabulary) ?? exception.Message, isError: true);
            return false;
        }
    }
}
