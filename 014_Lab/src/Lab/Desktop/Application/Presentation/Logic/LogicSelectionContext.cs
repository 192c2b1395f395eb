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
    AlarmAcknowledge,
    ConfigurationMode,
    AssetsOverview,
    ImagesRoot,
    IconsRoot,
    ColorsRoot,
    SymbolsRoot,
    ConnectionTypesRoot,

    // The toolbar and detail pane read some contexts under another name than the selection sets: the same context.
    Alarms = AlarmAcknowledge,
    Assets = ImagesRoot,
    Images = ImagesRoot,
    Icons = IconsRoot,
    Colors = ColorsRoot,
    Symbols = SymbolsRoot,
    ConnectionTypes = ConnectionTypesRoot,
}
