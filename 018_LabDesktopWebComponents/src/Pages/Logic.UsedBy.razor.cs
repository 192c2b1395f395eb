using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Web.Components.Shared;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Logic : ObservingComponent
{
    /// <summary>
    /// Whether the "Used by" query for the current selection has come back with an
    /// error.
    /// </summary>
    public bool UsedByFailed => _usedByFailed;

    /// <summary>
    /// Whether the "Used by" query for the current selection is still outstanding.
    /// </summary>
    public bool UsedByLoading => !_usedByLoaded && !_usedByFailed;

    /// <summary>
    /// Asks again for the uses of the current selection.
    /// </summary>
    public Task RetryUsedByAsync() => _selectedVariable switch
    {
        not null => LoadVariableUsedByAsync(_selectedVariable.Id),
        _ => _selectedAlarm switch
        {
            not null => LoadAlarmUsedByAsync(_selectedAlarm.Id),
            _ => _selectedAction is null
                ? Task.CompletedTask
                : LoadActionUsedByAsync(_selectedAction.Id),
        },
    };

    /// <summary>
    /// Fetches the uses of the action.
    /// </summary>
    private Task LoadActionUsedByAsync(Guid actionId) => LoadUsedByAsync(
        actionId,
        () => State.FindActionUsagesAsync(actionId));

    /// <summary>
    /// Fetches the uses of the variable.
    /// </summary>
    private Task LoadVariableUsedByAsync(Guid variableId) => LoadUsedByAsync(
        variableId,
        () => State.FindVariableUsagesAsync(variableId));

    /// <summary>
    /// Fetches the uses of the alarm.
    /// </summary>
    private Task LoadAlarmUsedByAsync(Guid alarmId) => LoadUsedByAsync(
        alarmId,
        () => State.FindAlarmUsagesAsync(alarmId));

    /// <summary>
    /// Shared by the three loaders. Each call claims the panel by writing its target, so only the
    /// most recent request may publish a result or a failure.
    /// </summary>
    private async Task LoadUsedByAsync(
        Guid target,
        Func<Task<IReadOnlyList<LogicUsage>>> find)
    {
        // Reset before awaiting so the panel reports loading, not the previous definition's uses,
        // until this answer arrives.
        _usedByTarget = target;
        _usedBy = System.Array.Empty<LogicUsage>();
        _usedByFailed = false;
        _usedByLoaded = false;

        try
        {
            var uses = await find();
            // A newer selection or retry has replaced this request while it waited; writing its
            // answer would show uses of a definition no longer selected.
            if (_usedByTarget != target)
            {
                return;
            }

            _usedBy = uses;
            _usedByLoaded = true;
            // The await may resume off the renderer's context, so the re-render goes through
            // InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception exception)
        {
            // An empty panel and an absent one tell the opposite story about what is
            // in use, so a failure is recorded as failed rather than as empty.
            AppLog.For(LogSource.Logic, "Logic page").Warning(
                exception,
                "The uses of a Logic definition could not be read.");

            // The same check applies to failures, so a late error for an old selection never marks
            // the current one as failed.
            if (_usedByTarget != target)
            {
                return;
            }

            _usedBy = System.Array.Empty<LogicUsage>();
            // Loaded stays false so a failure never reads as an empty, finished result.
            _usedByLoaded = false;
            _usedByFailed = true;
            await InvokeAsync(StateHasChanged);
        }
    }
}
