using System.Text;
using System.Text.Json.Nodes;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Microsoft.Extensions.Localization;

namespace Admission;

/// <summary>
/// A component's properties flattened into the address values they hold,
/// each under a path named for the person reading it.
/// </summary>
internal static class JsonFlattener
{
    private const string Sep = " › ";

    // The resource key a property is named by, where it has one.
    private static readonly Dictionary<string, string> Fragments = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Address"] = "Field_ComponentAddress",
        ["AccentAddress"] = "Field_ComponentAccentAddress",
        ["Target"] = "Field_ComponentReference",
        ["GlyphVariableAddress"] = "Field_ComponentGlyphVariable",
        ["ColorVariableAddress"] = "Field_ComponentColorVariable",
        ["VariableAddress"] = "Field_ComponentImageVariable",
    };

    // The resource key each element of a listed property is named by, with
    // its ordinal.
    private static readonly Dictionary<string, string> Arrays = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Series"] = "Field_ComponentSeries",
        ["Points"] = "Field_ComponentPoint",
        ["Categories"] = "Field_ComponentPoint",
    };

    // The resource key each entry of a mapped property is named by, with its key.
    private static readonly Dictionary<string, string> Dictionaries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SlotMap"] = "Field_ComponentSlotAddress",
    };

    /// <summary>
    /// One label per string leaf under an address property of a component's
    /// properties, in document order.
    /// </summary>
    /// <param name="words">
    /// The localized vocabulary. Without it, or where a field has no word, the
    /// field's own name is broken into words instead.
    /// </param>
    public static IReadOnlyList<(string Path, string Value)> Flatten(string properties,
        IStringLocalizer? words = null)
    {
        var found = new List<(string Path, string Value)>();
        // Unparsable text yields a null root, which matches no case in the walk, so the result is
        // an empty list rather than an exception.
        Walk(Parse(properties), string.Empty, false, found, words);
        return found;
    }

    private static void Walk(JsonNode? node, string path, bool underData,
        List<(string Path, string Value)> found, IStringLocalizer? localizer)
    {
        switch (node)
        {
            case JsonObject obj:
            {
                // Whether this object reads a role at all; only then are its
                // address properties data.
                var reads = ReadsRole(obj);
                foreach (var (name, child) in obj)
                {
                    // Once a property counts as data, everything beneath it stays data, so nested
                    // leaves under an address are all collected even when their own names are not
                    // address properties.
                    var data = underData || reads && ComponentCatalog.IsAddressProperty(name);

                    // Listed and mapped properties get localized per-item labels only when a
                    // localizer is given; without one they fall through to the generic walk with
                    // broken-apart names and plain ordinals.
                    if (localizer is not null && child is JsonArray items && Arrays.TryGetValue(name, out var itemKey))
                    {
                        for (var i = 0; i < items.Count; i++)
                            Walk(items[i], Child(path, localizer[itemKey, i + 1]), data, found, localizer);
                        continue;
                    }

                    if (localizer is not null && child is JsonObject map && Dictionaries.TryGetValue(name, out var entryKey))
                    {
                        foreach (var (key, entry) in map)
                            Walk(entry, Child(path, localizer[entryKey, key]), data, found, localizer);
                        continue;
                    }

                    Walk(child, Child(path, Label(name, localizer)), data, found, localizer);
                }
                break;
            }
            case JsonArray arr:
            {
                for (var i = 0; i < arr.Count; i++)
                    Walk(arr[i], $"{path} {i + 1}", underData, found, localizer);
                break;
            }
            case JsonValue value:
                // Only string leaves are reported; numbers, booleans and nulls under an address
                // are skipped.
                if (underData && value.TryGetValue<string>(out var text)) found.Add((path, text));
                break;
        }
    }

    private static string Label(string name, IStringLocalizer? words)
        => words is null || !Fragments.TryGetValue(name, out var key) ? Break(name) : words[key];

    private static string Break(string name)
    {
        var s = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // An acronym stays a unit — VU starts a label, an OK inside one does
            // not break it — and its tail splits from what follows it.
            if (i > 0 && char.IsUpper(c) &&
                (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                s.Append(' ').Append(char.ToLowerInvariant(c));
            else s.Append(i == 0 ? char.ToUpperInvariant(c) : c);
        }

        return s.ToString();
    }

    private static JsonNode? Parse(string properties)
    {
        try { return JsonNode.Parse(properties); }
        catch { return null; }
    }

    /// <summary>Whether an object reads a role, from the roles it sets.</summary>
    private static bool ReadsRole(JsonObject obj)
    {
        // A Source other than absent or 2 means the object does not read a role; an absent Action,
        // or 0 or 1, keeps it reading.
        if (Int(obj, "Source") is not (null or 2)) return false;
        var action = Int(obj, "Action");
        return action is null or 0 or 1;
    }

    private static int? Int(JsonObject obj, string name)
    {
        // A value that is not a JSON number fitting an int counts as absent, so a string "2" is
        // treated like no Source at all.
        if (obj.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<int>(out var number))
            return number;
        return null;
    }

    private static string Child(string parent, string segment)
        => parent.Length is 0 ? segment : parent + Sep + segment;
}
