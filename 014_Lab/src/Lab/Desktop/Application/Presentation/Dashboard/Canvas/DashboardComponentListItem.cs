using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// One entry of the editor's component list: the persisted component, its live view model where one
/// was built, the name of its kind and how the list identifies it.
/// </summary>
public sealed record DashboardComponentListItem(
    DashboardComponent Component,
    ComponentViewModel? ViewModel,
    string TypeName,
    string Identification);
