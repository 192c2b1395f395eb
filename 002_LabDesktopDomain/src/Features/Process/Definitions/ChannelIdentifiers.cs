namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
/// Sanitize + reference derivation for channel names, shared by the index-time expected-set
/// computation (<see cref="MappingIndex.Compute"/>/<see cref="MappingIndexManifest"/>) and
/// anything needing to locate a channel's reference/marker by its authored name (e.g. a
/// migration backfilling column references to a channel).
/// </summary>
public static partial class ChannelIdentifiers
{
    /// <summary>The expression-alphabet name for a channel <em>name</em> (always <c>Channels.</c> — no per-command override).</summary>
    public static string Reference(string name) => "Channels." + Sanitize(name);

    /// <summary>
    /// The channel name as an expression identifier: trimmed, every character other than a letter,
    /// a digit or '_' written as '_', and a leading digit (or an empty name) preceded by '_'.
    /// </summary>
    public static string Sanitize(string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        var characters = trimmed.Select(character => char.IsLetterOrDigit(character) || character == '_' ? character : '_').ToArray();
        var identifier = new string(characters);
        return identifier.Length == 0 || char.IsDigit(identifier[0]) ? "_" + identifier : identifier;
    }
}
