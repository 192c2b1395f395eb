namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
/// What the logic page is working on: the tree selection together with the active tool window.
/// The toolbar buttons and the detail panel shown are both derived from it.
/// </summary>
public enum LogicSelectionContext
{
    None,
    Folder,
    Variable,
    Action,
    ActionFlowChart,
    Trigger,
    Alarm,
    Alarms,
    AlarmAcknowledge,
    ConfigurationMode,
    Assets,
    AssetsOverview,
    ImagesRoot,
    Images,
    IconsRoot,
    Icons,
    ColorsRoot,
    Colors,
    SymbolsRoot,
    Symbols,
    ConnectionTypesRoot,
    ConnectionTypes,
}
