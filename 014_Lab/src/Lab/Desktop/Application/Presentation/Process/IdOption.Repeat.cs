using Lab.Desktop.Application.Shared;
using Lab.Desktop.Domain.Features.Testing.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
///     One selectable authored part, and the part a dropdown may still
///     name but no longer offers.
/// </summary>
public sealed record IdOption(Guid? Id, string Name)
{
    /// <summary>
    /// A part the dropdown still names but no longer offers sets this false and fills
    /// UnavailableReason.
    /// </summary>
    public bool IsSelectable { get; init; } = true;

    public string? UnavailableReason { get; init; }

    /// <summary>
    /// The dropdown shows Name, so same-named options look alike though their Ids differ.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
