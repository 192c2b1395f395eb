/*
 * Builds the first name made of the prefix plus a count from 1 that no existing name already uses.
 */
namespace Lab.Desktop.Web.Components.Pages;

internal static class SymbolDraftNameGenerator
{
    public static string Next(string prefix, IEnumerable<string> existingNames)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        ArgumentNullException.ThrowIfNull(existingNames);

        // Names are trimmed and compared ordinally, so " Symbol1 " blocks Symbol1 but "symbol1"
        // does not.
        HashSet<string> knownNames = existingNames
            .Select(name => name?.Trim())
            .Where(name => !string.IsNullOrEmpty(name))
            .ToHashSet(StringComparer.Ordinal);

        var index = 1;
        // With Symbol1 and Symbol3 taken, the prefix Symbol yields Symbol2.
        while (true)
        {
            var candidate = $"{prefix}{index}";
            if (!knownNames.Contains(candidate))
                return candidate;

            index++;
        }
    }
}
