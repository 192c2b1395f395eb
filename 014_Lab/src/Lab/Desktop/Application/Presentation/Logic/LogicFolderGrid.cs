using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Logic;

/// Общие правила листа-папки, которыми пользуются страницы логики.
public static class LogicFolderGrid
{
    /// Показывает ли сетка этого раздела адреса.
    public static bool ListsAddresses(LogicSection section) => section is LogicSection.Variables or LogicSection.Alarms;
}
