using System.Globalization;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// A restricted XPath-like path from the document element of a response to one value: elements separated by
/// <c>/</c>, each optionally namespace-prefixed and optionally carrying a <c>[n]</c> position, with an optional
/// final <c>@attribute</c>. No axes, functions, wildcards, or predicates beyond position.
/// </summary>
public sealed class XmlValuePath
{
    private XmlValuePath(IReadOnlyList<XmlValuePathStep> elements, string? attribute)
    {
        Elements = elements;
        Attribute = attribute;
    }

    /// <summary>The element names from the document element, in document order.</summary>
    public IReadOnlyList<XmlValuePathStep> Elements { get; }

    /// <summary>
    /// The attribute holding the value once the last element is reached, or null when the path ends at an element.
    /// </summary>
    public string? Attribute { get; }

    /// <summary>
    /// Parses a path. A namespace prefix is dropped and never resolved, so only the local part of each name counts.
    /// </summary>
    public static bool TryParse(string? text, out XmlValuePath path)
    {
        // Set even on failure so the out value is never null.
        path = new XmlValuePath([], null);
        var trimmed = text?.Trim() ?? string.Empty;
        // Only one leading slash is dropped; an absolute path is read the same as a relative one.
        if (trimmed.StartsWith('/'))
            trimmed = trimmed[1..];
        if (trimmed.Length == 0)
            return false;
        // Empty segments, as from "a//b", fail the name check and refuse the whole path.
        var segments = trimmed.Split('/');
        var steps = new List<XmlValuePathStep>();
        string? attribute = null;
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i].Trim();
            if (segment.StartsWith('@'))
            {
                // Only the final segment can select an attribute: the value of an element's attribute
                // has no children for a following segment to descend into.
                var name = LocalName(segment[1..]);
                // An attribute as the only segment is refused, since there is no element for it to
                // belong to.
                if (i != segments.Length - 1 || i == 0 || !IsName(name))
                    return false;
                attribute = name;
                continue;
            }
            var position = 1;
            var open = segment.IndexOf('[');
            if (open >= 0)
            {
                // Example: "item[3]" gives position 3; "item[0]", "item[-1]" or "item[ 2]" are
                // refused.
                if (!segment.EndsWith(']')
                    || !int.TryParse(segment.AsSpan(open + 1, segment.Length - 1 - (open + 1)),
                        NumberStyles.None, CultureInfo.InvariantCulture, out position)
                    || position < 1)
                {
                    return false;
                }
                segment = segment[..open];
            }
            var name2 = LocalName(segment);
            if (!IsName(name2))
                return false;
            steps.Add(new XmlValuePathStep(name2, position));
        }
        // Guards a path made only of an attribute, although the position check above already
        // refuses it.
        if (steps.Count == 0)
            return false;
        path = new XmlValuePath(steps, attribute);
        return true;
    }

    public static bool IsValid(string? text) => TryParse(text, out _);

    /// <summary>An already-split path, for a caller that works in elements rather than in text.</summary>
    public static XmlValuePath Of(IEnumerable<XmlValuePathStep> elements, string? attribute = null)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var steps = new List<XmlValuePathStep>();
        // The elements are copied, so later changes to the caller's sequence do not alter this
        // path.
        steps.AddRange(elements);
        return new XmlValuePath(steps.AsReadOnly(), attribute);
    }

    public override string ToString()
    {
        var text = new System.Text.StringBuilder();
        foreach (var step in Elements)
        {
            if (text.Length > 0)
                text.Append('/');
            text.Append(step.Name);
            // Position 1 is omitted, so parsing the output yields equal steps; prefixes were
            // dropped and do not return.
            if (step.Position > 1)
                text.Append('[').Append(step.Position.ToString(CultureInfo.InvariantCulture)).Append(']');
        }
        if (Attribute is not null)
            text.Append("/@").Append(Attribute);
        return text.ToString();
    }

    /// <summary>The part of a possibly namespace-prefixed name after the prefix.</summary>
    private static string LocalName(string name)
    {
        var colon = name.IndexOf(':');
        return colon >= 0 ? name[(colon + 1)..] : name;
    }

    private static bool IsName(string name)
    {
        // Names must start with a letter or underscore, as in XML; digits, hyphens and dots may
        // follow.
        if (name.Length == 0 || (!char.IsLetter(name[0]) && name[0] != '_'))
            return false;
        foreach (var ch in name)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != '_')
                return false;
        }
        return true;
    }
}

/// <summary>One element of a <see cref="XmlValuePath"/>: a name and the 1-based position among its siblings.</summary>
/// <param name="Name">The local name, any prefix already removed.</param>
/// <param name="Position">The 1-based position among siblings of the same name; 1 when the path omits it.</param>
public readonly record struct XmlValuePathStep(string Name, int Position);
