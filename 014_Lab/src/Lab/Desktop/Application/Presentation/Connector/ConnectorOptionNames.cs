using System.Text;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The operator names and descriptions of the connector's option values (access types, framings,
/// modes, ...), read from the page's texts under <c>{Type}_{Value}</c> and <c>{Type}Hint_{Value}</c>.
/// </summary>
public static class ConnectorOptionNames
{
    /// <summary>
    /// What <paramref name="value"/> is called in <paramref name="text"/>'s language; a value the
    /// texts do not name is shown by its own name, split into words.
    /// </summary>
    public static string For<T>(T value, IStringLocalizer text) where T : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(text);
        LocalizedString name = text[$"{typeof(T).Name}_{value}"];
        return name.ResourceNotFound ? Words(value.ToString()) : name.Value;
    }

    /// <summary>The sentence that explains <paramref name="value"/>, or an empty text where the texts hold none.</summary>
    public static string Describe<T>(T value, IStringLocalizer text) where T : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(text);
        LocalizedString hint = text[$"{typeof(T).Name}Hint_{value}"];
        return hint.ResourceNotFound ? string.Empty : hint.Value;
    }

    /// <summary>"ReadAndWrite" as "Read and write"; runs of capitals (RTU, TCP) stay one word.</summary>
    private static string Words(string name)
    {
        var words = new StringBuilder(name.Length + 8);
        for (int index = 0; index < name.Length; index++)
        {
            char current = name[index];
            bool startsWord = index > 0 && char.IsUpper(current)
                && (!char.IsUpper(name[index - 1]) || (index + 1 < name.Length && char.IsLower(name[index + 1])));
            if (startsWord)
            {
                words.Append(' ');
                bool acronym = index + 1 < name.Length && char.IsUpper(name[index + 1]);
                words.Append(acronym ? current : char.ToLowerInvariant(current));
            }
            else
            {
                words.Append(current);
            }
        }
        return words.ToString();
    }

    /// <summary>
    /// What <paramref name="value"/> is called when it applies to a line of a file, read under
    /// <c>{Type}Line_{Value}</c>; a value without such a text keeps its usual name (<see cref="For{T}"/>).
    /// </summary>
    public static string ForLine<T>(T value, IStringLocalizer text) where T : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(text);
        LocalizedString name = text[$"{typeof(T).Name}Line_{value}"];
        return name.ResourceNotFound ? For(value, text) : name.Value;
    }

    /// <summary>
    /// The note beside a file setting left on Automatic that names what was detected, or
    /// <c>null</c> while nothing is detected yet.
    /// </summary>
    public static string? FileAutomatic(string? detected, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return string.IsNullOrWhiteSpace(detected) ? null : text["File_AutomaticDetected", detected].Value;
    }
}
