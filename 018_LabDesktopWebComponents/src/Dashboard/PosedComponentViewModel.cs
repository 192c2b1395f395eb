using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// A component a screen thumbnail draws as its kind's still figure rather than as a live view:
/// it keeps the placement and chrome of the saved component and reads nothing.
/// </summary>
internal sealed class PosedComponentViewModel : ComponentViewModel
{
    private PosedComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor)
        : base(component, descriptor)
    {
    }

    /// <summary>The posed figure of a saved component; a kind the catalog does not know gets its placeholder.</summary>
    public static ComponentViewModel For(ComponentCatalog catalog, DashboardComponent definition)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(definition);
        return catalog.Find(definition.Kind) is { } descriptor
            ? new PosedComponentViewModel(definition, descriptor)
            : catalog.CreateResolvedOrPlaceholderViewModel(definition);
    }
}
