/*
 * Finds the help topic and optional anchor for a route and section, using a 'key = topic#anchor'
 * text embedded in the assembly. The Entries field parses that text on first use of the class.
 * Parse throws on a malformed, empty or duplicate line, or a missing '*' line, so a bad map fails
 * at once. For normalizes the route, then tries narrower keys before broader ones, comparing keys
 * without regard to case.
 */
using System.Reflection;
using System.Text;

namespace Lab.Desktop.Web.Help;

// Maps a screen, and optionally a section of that screen, to its help topic. The map is read once from
// the embedded help map, so each request is a single keyed lookup.
public static class HelpTopics
{
    private const string ResourceName = "help/help-map.txt";

    public const string HomeKey = "*";

    public static IReadOnlyDictionary<string, HelpTopic> All => Entries;

    public static HelpTopic Home => Entries[HomeKey];

    /// <summary>
    /// Example: route '/process/42?tab=1' with section 'inputs' becomes '/process/42', and the
    /// lookups try '/process/42#inputs', then '/process/42', then '/process'. With no match, For
    /// returns null, because the '*' entry is reached only through Home.
    /// </summary>
    public static HelpTopic For(string route, string section)
    {
        var screen = NormalizeRoute(route);

        // The section's own line first, then the screen's, then the screen's first segment.
        if (!string.IsNullOrEmpty(section) && Entries.TryGetValue(screen + "#" + section, out var found))
            return found;

        if (Entries.TryGetValue(screen, out var answer))
            return answer;

        var segment = FirstSegment(screen);
        return segment != screen && Entries.TryGetValue(segment, out var inProcess) ? inProcess : null;
    }

    /// <summary>
    /// Example: 'process/42/?x=1' gives '/process/42', and null, empty or '/' all give '/'.
    /// </summary>
    public static string NormalizeRoute(string route)
    {
        var path = route ?? string.Empty;
        var cut = path.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0) path = path[..cut];

        if (!path.StartsWith('/')) path = "/" + path;
        path = path.TrimEnd('/');
        return path.Length == 0 ? "/" : path;
    }

    /// <summary>
    /// Lines are split at each newline and trimmed, so a carriage return is dropped. The key is
    /// everything before the first '=', so '/process#inputs' keeps its '#'. Only the topic side
    /// splits into topic and anchor.
    /// </summary>
    internal static IReadOnlyDictionary<string, HelpTopic> Parse(string text)
    {
        var entries = new Dictionary<string, HelpTopic>(StringComparer.OrdinalIgnoreCase);
        var lineNumber = 0;

        foreach (var raw in (text ?? string.Empty).Split('\n'))
        {
            lineNumber++;
            var line = raw.Trim();

            // Blank and '#' lines carry no key, so they say nothing about whether one repeats.
            if (line.Length == 0 || line[0] == '#') continue;

            var split = line.IndexOf('=');
            if (split <= 0)
                throw new InvalidOperationException(
                    $"The help map reads 'key = topic'; line {lineNumber} does not: {line}");

            var screen = line[..split].Trim();
            var rest = line[(split + 1)..].Trim();

            // The topic may carry an anchor after a '#'.
            var hash = rest.IndexOf('#');
            var topic = hash < 0 ? rest : rest[..hash];
            var anchor = hash < 0 ? string.Empty : rest[(hash + 1)..];

            if (screen.Length == 0 || topic.Length == 0 || (hash >= 0 && anchor.Length == 0))
                throw new InvalidOperationException(
                    $"The help map has an empty screen or topic on line {lineNumber}: {line}");

            if (!entries.TryAdd(screen, new HelpTopic(topic, anchor)))
                throw new InvalidOperationException(
                    $"The help map names '{screen}' twice (line {lineNumber}).");
        }

        if (!entries.ContainsKey(HomeKey))
            throw new InvalidOperationException(
                "The help map has no '*' line, so nothing answers for a screen with no context.");

        return entries;
    }

    /// <summary>
    /// Searching from index 1 skips the leading slash, so '/process/42' gives '/process' and
    /// '/process' comes back unchanged.
    /// </summary>
    private static string FirstSegment(string path)
    {
        var second = path.IndexOf('/', 1);
        return second < 0 ? path : path[..second];
    }


    private static string ReadEmbedded()
    {
        using var stream = typeof(HelpTopics).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                "The help map 'help/help-map.txt' is not embedded in this build.");

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Set during type initialization. ResourceName is a constant, so it already holds its value
    /// when ReadEmbedded runs.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HelpTopic> Entries = Parse(ReadEmbedded());
}
