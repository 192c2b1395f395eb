namespace Lab.Desktop.Application.Presentation.Logic;

using Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>A tag an expression refers to by its alias, and what it reads right now.</summary>
public sealed class ReferencedTagRow
{
    public ReferencedTagRow(string alias)
    {
        this.Alias = alias;
    }

    /// <summary>Whether the alias names a tag the address space knows.</summary>
    public bool Resolved { get; set; } = true;

    public string Alias { get; }

    /// <summary>
    /// Set once when the row is made; Resolved and CurrentValue change as the row is refreshed.
    /// </summary>
    public LogicAddress Address { get; init; }

    public string CurrentValue { get; set; }

    public PointPicture Picture { get; set; }
}
