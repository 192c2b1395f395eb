/*
 * Pairs one channel with the alias that AliasSet.ApplyTo copies onto a unit's matching binding.
 */
namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>SheetCommit 8: one name→name row of an <see cref="AliasSet"/>.</summary>
public sealed class AliasSetEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid AliasSetId { get; set; }
    public AliasSet? AliasSet { get; set; }

    public Guid ChannelId { get; set; }
    public ProcessChannel? Channel { get; set; }

    /// <summary>
    /// Copied as is, so a null alias clears the unit's alias.
    /// </summary>
    public string? Alias { get; set; }
}
