using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The model of a component whose registration is not loaded: a payload from a plug-in that is
/// absent now. The saved element is never silently removed, so the operator sees what it is and
/// can remove or relocate it.
/// </summary>
public sealed class UnknownComponentViewModel : ComponentViewModel
{
    /// <summary>The literal placeholder name shown in both measuring modes.</summary>
    public const string PlaceholderName = "Component not available";

    /// <summary>
    /// The descriptor is built from the saved kind, so the placeholder keeps the kind it stood for
    /// and can be saved back unchanged.
    /// </summary>
    internal UnknownComponentViewModel(DashboardComponent component) : base(component, Describe(component.Kind))
    {
    }

    /// <summary>The unrecognized authored kind, shown in the placeholder's authored text.</summary>
    public string Kind => Descriptor.Kind;

    private static ComponentDescriptor Describe(string kind) => new()
    {
        Kind = kind,
        DisplayName = PlaceholderName,
        NameKey = "Kind_Unavailable",
        Category = "Unavailable",
        IconGlyph = string.Empty,
        Description = string.Empty,
        DefaultWidth = 1,
        DefaultHeight = 1,
        Factory = static (component, _) => new UnknownComponentViewModel(component),
        DefaultPropertiesJson = static () => "{}",
    };
}
