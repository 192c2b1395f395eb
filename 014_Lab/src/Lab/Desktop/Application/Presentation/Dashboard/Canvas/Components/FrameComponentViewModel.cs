using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The <see cref="ComponentType.Frame"/> component in memory. A titled container
/// has no live state of its own, so this carries only the frame's properties and
/// saves itself when they change.
/// </summary>
public sealed class FrameComponentViewModel : ComponentViewModel
{
    private FrameProperties _properties;

    internal FrameComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        FrameProperties properties)
        : base(component, descriptor)
    {
        _properties = properties;
    }

    /// <summary>What the frame is named. Shown along its top edge inside the container.</summary>
    public string Title
    {
        get => _properties.Title;
        set
        {
            // The equality guard keeps a repeated assignment from raising change notices or
            // writing the same properties again.
            if (_properties.Title == value) return;

            _properties = _properties with { Title = value };
            OnPropertyChanged();
            // HasTitle is derived from Title, so it is announced too or a host bound to it would
            // keep showing a stale title.
            OnPropertyChanged(nameof(HasTitle));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>False when the title is empty, so the host knows there is nothing to show.</summary>
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
}
