/*
 * Reads a comma-separated declaration of host names and checks each one against DNS-style length
 * and character rules. Parse trims the entries, drops empty ones, and removes case-insensitive
 * repeats while keeping the first spelling and the original order. Normalize rewrites the list
 * with ", " between names. FirstRefused returns the first entry that fails IsHostName, or null
 * when every entry passes.
 */
using System.Linq;

namespace Lab.Desktop.Web.Hosting;

public static class HostNameDeclaration
{
    private const char Separator = ',';
    private const int MaximumLength = 253;
    private const int MaximumLabelLength = 63;

    public static IReadOnlyList<string> Parse(string? declaration)
    {
        if (string.IsNullOrWhiteSpace(declaration))
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        // For example, " a.lab, A.LAB ,,b" parses to ["a.lab", "b"], and Normalize turns it into
        // "a.lab, b".
        foreach (var item in declaration.Split(Separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!names.Contains(item, StringComparer.OrdinalIgnoreCase))
            {
                names.Add(item);
            }
        }

        return names;
    }

    public static string Normalize(string? declaration)
        => string.Join($"{Separator} ", Parse(declaration));

    public static bool IsHostName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var value = name.Trim();
        // The 253-character limit is measured after trimming.
        if (value.Length > MaximumLength)
        {
            return false;
        }

        // Every dot-separated label must be 1 to 63 characters long and must not start or end with
        // a hyphen. So "lab." is refused because of its empty last label.
        foreach (var label in value.Split('.'))
        {
            if (label.Length is 0 or > MaximumLabelLength || label[0] is '-' || label[^1] is '-')
            {
                return false;
            }

            foreach (var character in label)
            {
                if (!(char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public static string? FirstRefused(string? declaration)
    {
        foreach (var candidate in Parse(declaration))
        {
            if (!IsHostName(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
