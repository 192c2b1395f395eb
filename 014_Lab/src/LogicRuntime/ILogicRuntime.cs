namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

/// <summary>
/// The logic runtime as the rest of the station sees it: its lifecycle, its change notice, the
/// registries of folders, variables, actions, triggers and alarms it holds, and the write funnel
/// through which variables and tags are written. <c>LogicRuntimeHost</c> implements it.
/// </summary>
public interface ILogicRuntime :
    ILogicLifecycle,
    ILogicDefinitionChanges,
    ILogicFolderRegistry,
    ILogicVariableRegistry,
    ILogicWriteFunnel,
    ILogicActionRegistry,
    ILogicTriggerRegistry,
    ILogicAlarmRegistry
{
}
