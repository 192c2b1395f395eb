using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// Builds the live view models of a dashboard's components from the component catalog, in the
/// order the dashboard stores them. A component that cannot be built shows the catalog's
/// unavailable placeholder in its cell, so one broken cell never fails the whole screen.
/// </summary>
public sealed class DashboardCatalogProvider(ComponentCatalog catalog)
{
    public IReadOnlyList<ComponentViewModel> BuildComponents(DashboardDefinition dashboard)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        return [.. dashboard.Components.Select(catalog.CreateResolvedOrPlaceholderViewModel)];
    }
}
