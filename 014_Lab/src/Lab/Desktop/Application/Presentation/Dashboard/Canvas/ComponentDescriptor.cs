using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// One component kind in the <see cref="ComponentCatalog"/>: its stable kind identifier, its palette
/// presentation, its default footprint, the factory that builds its live view model and its default
/// properties JSON.
/// </summary>
public sealed class ComponentDescriptor
{
    /// <summary>The stable kind identifier a stored component carries.</summary>
    public required string Kind { get; init; }

    /// <summary>The authored name, used where no translation is found.</summary>
    public required string DisplayName { get; init; }

    /// <summary>The localization key of the name; <c>null</c> means "Kind_" + <see cref="Kind"/>.</summary>
    public string? NameKey { get; init; }

    /// <summary>The palette section the kind is listed under.</summary>
    public required string Category { get; init; }

    /// <summary>The glyph shown for the kind in the palette.</summary>
    public required string IconGlyph { get; init; }

    /// <summary>The authored one-line description, used where no translation is found.</summary>
    public required string Description { get; init; }

    /// <summary>Whether the kind is offered in the palette; a hidden kind stays reachable through Find.</summary>
    public bool ShowInPalette { get; init; } = true;

    /// <summary>The default width in grid columns of a newly placed component.</summary>
    public int DefaultWidth { get; init; }

    /// <summary>The default height in grid rows of a newly placed component.</summary>
    public int DefaultHeight { get; init; }

    /// <summary>Builds the live view model for a persisted component of this kind.</summary>
    public required Func<DashboardComponent, ComponentDescriptor, ComponentViewModel> Factory { get; init; }

    /// <summary>Serializes the default properties of a new component of this kind.</summary>
    public required Func<string> DefaultPropertiesJson { get; init; }
}
