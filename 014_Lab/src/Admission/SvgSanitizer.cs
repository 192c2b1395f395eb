/*
 * Reduces SVG markup to an allowlist of SVG elements, attributes and value forms by parsing it as
 * XML and removing everything else, recording each removal as a violation string. SanitizeDocument
 * does the work in this order: it checks size, cuts a leading DOCTYPE out with RemoveLeadingMisc,
 * and parses with DTDs prohibited. It then checks element and attribute counts and walks every
 * element in document order, passing each attribute to SanitizeAttribute and style values to
 * SanitizeStyle. Ids and url(#id) or href references are collected during the walk, and references
 * to ids that did not survive are removed in a second pass. The public entry points differ only in
 * how they treat violations and refusals: they return the markup, throw, or return an empty
 * string.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Lab.Desktop.Application.Services.UserAssets;

namespace Admission;

internal static class SvgSanitizer
{
    /// <summary>
    /// Counted in UTF-16 characters: 512 * 1024 = 524,288, which the refusal message reports as 512
    /// KB. The same value is passed to the XmlReader as MaxCharactersInDocument.
    /// </summary>
    private const int MaxMarkupCharacters = 512 * 1024;
    /// <summary>
    /// Counts the root and all its descendant elements, measured before any element is removed.
    /// </summary>
    private const int MaxElements = 4096;
    /// <summary>
    /// Summed over every element before sanitizing. Namespace declarations are included because
    /// XElement.Attributes() returns them.
    /// </summary>
    private const int MaxAttributes = 24_576;
    /// <summary>
    /// Applies to each attribute value and separately to each style declaration's value; a longer
    /// value is removed, not refused.
    /// </summary>
    private const int MaxSingleValueCharacters = 128 * 1024;
    /// <summary>
    /// A spin ratio must be nonzero with an absolute value of at most this, so -100 is kept and
    /// 100.5 is removed.
    /// </summary>
    private const double MaxSpinRatio = 100.0;
    private const string SvgNamespace = "http://www.w3.org/2000/svg";
    private const string XLinkNamespace = "http://www.w3.org/1999/xlink";
    /// <summary>
    /// DoctypeEnd starts scanning just past this opening, so its length sets where quote tracking
    /// begins.
    /// </summary>
    private const string DoctypeOpening = "<!DOCTYPE";

    /// <summary>
    /// One letter or underscore followed by up to 127 name characters, so at most 128 characters;
    /// used for ids and role tokens.
    /// </summary>
    private static readonly Regex Identifier = new(
        "^[A-Za-z_][A-Za-z0-9_.:-]{0,127}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Like Identifier but without '.' and ':'; applied to each whitespace-separated class token.
    /// </summary>
    private static readonly Regex RelationshipName = new(
        "^[A-Za-z_][A-Za-z0-9_-]{0,127}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a whole href value of the form "#id" and captures the id; anything else, including
    /// an external URL, fails.
    /// </summary>
    private static readonly Regex InternalReference = new(
        "^#(?<id>[A-Za-z_][A-Za-z0-9_.:-]{0,127})$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches url(#id) with optional whitespace and an optional quote that must close with the
    /// same quote through the backreference, so url( '#grad' ) captures grad while url('#grad")
    /// fails.
    /// </summary>
    private static readonly Regex UrlReference = new(
        "url\\(\\s*(['\"]?)#(?<id>[A-Za-z_][A-Za-z0-9_.:-]{0,127})\\1\\s*\\)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts 3, 4, 6 or 8 hex digits after '#', so #abc and #aabbccdd pass but #abcde does not.
    /// </summary>
    private static readonly Regex HexColor = new(
        "^#(?:[0-9A-Fa-f]{3}|[0-9A-Fa-f]{4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Any word of letters and hyphens up to 64 characters, not checked against NamedColors;
    /// IsSafePaint uses this form.
    /// </summary>
    private static readonly Regex NamedColor = new(
        "^[A-Za-z][A-Za-z-]{0,63}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Only digits, separators, percent signs, signs, spaces and slashes may appear inside the
    /// parentheses, so no nested function or url can appear there.
    /// </summary>
    private static readonly Regex FunctionalColor = new(
        "^(?:rgb|rgba|hsl|hsla)\\([0-9.,%+\\-\\s/]+\\)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts var(--color-x) with an optional fallback that is a hex color or a bare word, e.g.
    /// var(--color-accent, #fff).
    /// </summary>
    private static readonly Regex VariableColor = new(
        "^var\\(\\s*--color-[a-z0-9-]+\\s*(?:,\\s*(?:#[0-9a-f]{3,8}|[a-z][a-z-]*))?\\s*\\)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A case-insensitive list consulted only by IsSafeColor.
    /// </summary>
    private static readonly IReadOnlySet<string> NamedColors = new HashSet<string>(
        [
            "aliceblue", "antiquewhite", "aqua", "aquamarine", "azure", "beige", "bisque",
            "black", "blanchedalmond", "blue", "blueviolet", "brown", "burlywood", "cadetblue",
            "chartreuse", "chocolate", "coral", "cornflowerblue", "cornsilk", "crimson", "cyan",
            "darkblue", "darkcyan", "darkgoldenrod", "darkgray", "darkgrey", "darkgreen",
            "darkkhaki", "darkmagenta", "darkolivegreen", "darkorange", "darkorchid", "darkred",
            "darksalmon", "darkseagreen", "darkslateblue", "darkslategray", "darkslategrey",
            "darkturquoise", "darkviolet", "deeppink", "deepskyblue", "dimgray", "dimgrey",
            "dodgerblue", "firebrick", "floralwhite", "forestgreen", "fuchsia", "gainsboro",
            "ghostwhite", "gold", "goldenrod", "gray", "grey", "green", "greenyellow", "honeydew",
            "hotpink", "indianred", "indigo", "ivory", "khaki", "lavender", "lavenderblush",
            "lawngreen", "lemonchiffon", "lightblue", "lightcoral", "lightcyan",
            "lightgoldenrodyellow", "lightgray", "lightgrey", "lightgreen", "lightpink",
            "lightsalmon", "lightseagreen", "lightskyblue", "lightslategray", "lightslategrey",
            "lightsteelblue", "lightyellow", "lime", "limegreen", "linen", "magenta", "maroon",
            "mediumaquamarine", "mediumblue", "mediumorchid", "mediumpurple", "mediumseagreen",
            "mediumslateblue", "mediumspringgreen", "mediumturquoise", "mediumvioletred",
            "midnightblue", "mintcream", "mistyrose", "moccasin", "navajowhite", "navy", "oldlace",
            "olive", "olivedrab", "orange", "orangered", "orchid", "palegoldenrod", "palegreen",
            "paleturquoise", "palevioletred", "papayawhip", "peachpuff", "peru", "pink", "plum",
            "powderblue", "purple", "rebeccapurple", "red", "rosybrown", "royalblue",
            "saddlebrown", "salmon", "sandybrown", "seagreen", "seashell", "sienna", "silver",
            "skyblue", "slateblue", "slategray", "slategrey", "snow", "springgreen", "steelblue",
            "tan", "teal", "thistle", "tomato", "transparent", "turquoise", "violet", "wheat",
            "white", "whitesmoke", "yellow", "yellowgreen", "currentcolor", "none"
        ],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Elements that survive sanitization. Everything else is removed wholesale,
    /// so no script, embed, animation, foreignObject, filter, image, style, set,
    /// or interactivity element survives.
    /// </summary>
    private static readonly HashSet<string> AllowedElements = new(StringComparer.Ordinal)
    {
        "svg", "g", "defs", "symbol", "use",
        "path", "rect", "circle", "ellipse", "line", "polyline", "polygon",
        "text", "tspan",
        "title", "desc",
        "clipPath", "mask", "linearGradient", "radialGradient", "stop",
        "pattern", "marker"
    };

    /// <summary>
    /// Allowed on every allowed element; SanitizeAttribute also accepts a name listed for that
    /// element in ElementSpecificAttributes.
    /// </summary>
    private static readonly HashSet<string> AllowedAttributes = new(StringComparer.Ordinal)
    {
        "id", "class", "transform",
        "data-fentatia-pivot", "data-fentatia-spin-ratio", "data-fentatia-fit-width",
        "data-fentatia-fit-min-font-size", "data-fentatia-fit-fallback", "data-fentatia-role",
        "fill", "fill-opacity", "fill-rule", "stroke", "stroke-opacity", "stroke-width",
        "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray",
        "stroke-dashoffset", "opacity", "visibility", "display", "color", "vector-effect",
        "paint-order", "clip-path", "mask", "marker-start", "marker-mid", "marker-end",
        "style", "role", "aria-label", "aria-hidden", "aria-labelledby", "aria-describedby"
    };

    /// <summary>
    /// Keyed by element local name; an element with no entry may carry only the global attributes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HashSet<string>> ElementSpecificAttributes =
        new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            ["svg"] = Attributes("viewBox", "preserveAspectRatio", "width", "height", "x", "y"),
            ["g"] = Attributes(
                "font-family", "font-size", "font-style", "font-weight", "letter-spacing",
                "text-anchor", "dominant-baseline"),
            ["symbol"] = Attributes("viewBox", "preserveAspectRatio", "width", "height", "x", "y"),
            ["use"] = Attributes("href", "width", "height", "x", "y"),
            ["path"] = Attributes("d", "pathLength"),
            ["rect"] = Attributes("x", "y", "width", "height", "rx", "ry", "pathLength"),
            ["circle"] = Attributes("cx", "cy", "r", "pathLength"),
            ["ellipse"] = Attributes("cx", "cy", "rx", "ry", "pathLength"),
            ["line"] = Attributes("x1", "y1", "x2", "y2", "pathLength"),
            ["polyline"] = Attributes("points", "pathLength"),
            ["polygon"] = Attributes("points", "pathLength"),
            ["text"] = TextAttributes(),
            ["tspan"] = TextAttributes(),
            ["clipPath"] = Attributes("clipPathUnits"),
            ["mask"] = Attributes("x", "y", "width", "height", "maskUnits", "maskContentUnits"),
            ["linearGradient"] = Attributes(
                "x1", "y1", "x2", "y2", "gradientUnits", "gradientTransform", "spreadMethod",
                "href"),
            ["radialGradient"] = Attributes(
                "cx", "cy", "r", "fx", "fy", "fr", "gradientUnits", "gradientTransform",
                "spreadMethod", "href"),
            ["stop"] = Attributes("offset", "stop-color", "stop-opacity"),
            ["pattern"] = Attributes(
                "x", "y", "width", "height", "viewBox", "preserveAspectRatio", "patternUnits",
                "patternContentUnits", "patternTransform", "href"),
            ["marker"] = Attributes(
                "markerWidth", "markerHeight", "refX", "refY", "orient", "markerUnits", "viewBox",
                "preserveAspectRatio")
        };

    /// <summary>
    /// These are the only property names SanitizeStyle keeps inside a style attribute, matched
    /// after lowercasing.
    /// </summary>
    private static readonly HashSet<string> PaintAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "fill", "fill-opacity", "fill-rule", "stroke", "stroke-opacity", "stroke-width",
        "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray",
        "stroke-dashoffset", "opacity", "visibility", "display", "color", "vector-effect",
        "paint-order", "clip-path", "mask", "marker-start", "marker-mid", "marker-end",
        "font-family", "font-size", "font-style", "font-weight", "letter-spacing", "text-anchor",
        "dominant-baseline", "stop-color", "stop-opacity"
    };

    /// <summary>
    /// Matched case-insensitively as substrings anywhere in a value, so "DATA:" or a single
    /// backslash rejects the whole value.
    /// </summary>
    private static readonly string[] ForbiddenValueFragments =
    [
        "javascript:", "vbscript:", "data:", "file:", "http:", "https:", "//", "@import",
        "expression(", "behavior:", "-moz-binding", "\\", "<", ">"
    ];

    /// <summary>
    /// The value of each of these must be exactly none or a single url(#id), as checked by
    /// IsReferenceValue.
    /// </summary>
    private static readonly HashSet<string> AttributesWithInternalReferences = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "clip-path", "mask", "marker-start", "marker-mid", "marker-end"
    };

    /// <summary>
    /// Returns the sanitized markup even when violations were recorded; refusals thrown by
    /// SanitizeDocument propagate to the caller.
    /// </summary>
    public static string SanitizeOrThrow(string markup)
    {
        return SanitizeDocument(markup).Markup;
    }

    public static string SanitizeStrict(string markup)
    {
        SvgSanitizationResult prepared = SanitizeDocument(markup);
        // Any recorded violation refuses the document; only the first eight are joined into the
        // message and the details.
        if (prepared.Violations.Count > 0)
        {
            string details = string.Join("; ", prepared.Violations.Take(8));
            throw new SvgRefusalException(
                SvgRefusal.PolicyViolated,
                $"SVG violates the safe markup policy: {details}",
                "markup",
                details);
        }
        return prepared.Markup;
    }

    public static string SanitizeOrEmpty(string markup)
    {
        // Null, empty or whitespace input returns an empty string without parsing; an
        // ArgumentException from sanitizing also yields an empty string.
        if (string.IsNullOrWhiteSpace(markup)) return string.Empty;
        try { return SanitizeOrThrow(markup); }
        catch (ArgumentException) { return string.Empty; }
    }

    /// <summary>
    /// Accepts a hex color, a word, an rgb/hsl-style color, a var(--color-...) color, or a url(#id)
    /// that fills the whole token. With knownIds null any well-formed id passes, which is how
    /// SanitizeAttribute and SanitizeStyle call it, leaving missing ids to the later reference
    /// pass.
    /// </summary>
    internal static bool IsSafePaint(
        string value,
        IReadOnlySet<string>? knownIds = null)
    {
        string token = value?.Trim() ?? string.Empty;
        // Empty input, a forbidden fragment or a disallowed control character fails before any
        // pattern is tried.
        if (token.Length == 0 || !IsSafeSingleValue(token)) return false;
        if (HexColor.IsMatch(token) || NamedColor.IsMatch(token)
            || FunctionalColor.IsMatch(token) || VariableColor.IsMatch(token)) return true;
        Match reference = UrlReference.Match(token);
        // The length check rejects a url(#id) with other text around it, e.g. "url(#a) red".
        return reference.Success
            && reference.Length == token.Length
            && (knownIds is null || knownIds.Contains(reference.Groups["id"].Value));
    }

    /// <summary>
    /// Stricter than IsSafePaint: it accepts only hex, var(--color-...) or a name from NamedColors,
    /// and never a url or an rgb() form.
    /// </summary>
    internal static bool IsSafeColor(string? value)
    {
        string token = value?.Trim() ?? string.Empty;
        return token.Length > 0
            && IsSafeSingleValue(token)
            && (HexColor.IsMatch(token)
                || VariableColor.IsMatch(token)
                || NamedColors.Contains(token));
    }

    internal static bool IsValidId(string? value)
    {
        // Requires a non-empty value matching Identifier without trimming, so " a" fails here even
        // though SanitizeAttribute would trim it.
        return value is { Length: > 0 } && Identifier.IsMatch(value);
    }

    /// <summary>
    /// Skips leading whitespace, processing instructions (an XML declaration included) and comments
    /// to find a DOCTYPE at the start of the prolog, then cuts out only that declaration and keeps
    /// everything before it. If no DOCTYPE follows, or a processing instruction or comment is
    /// unterminated, the input is returned unchanged for the parser to handle.
    /// </summary>
    private static string RemoveLeadingMisc(string markup)
    {
        int index = 0;
        while (true)
        {
            while (index < markup.Length && char.IsWhiteSpace(markup[index])) index++;
            // Stops at text that is not markup, or at the end; the input is then returned as it
            // is.
            if (index >= markup.Length || markup[index] != '<') return markup;

            ReadOnlySpan<char> remainder = markup.AsSpan(index);
            if (remainder.StartsWith("<?", StringComparison.Ordinal))
            {
                // The search starts after "<?" so the terminator cannot overlap the opener; "<!--"
                // below is handled the same way.
                int processingEnd = markup.IndexOf("?>", index + 2, StringComparison.Ordinal);
                if (processingEnd < 0) return markup;
                index = processingEnd + 2;
                continue;
            }
            if (remainder.StartsWith("<!--", StringComparison.Ordinal))
            {
                int commentEnd = markup.IndexOf("-->", index + 4, StringComparison.Ordinal);
                if (commentEnd < 0) return markup;
                index = commentEnd + 3;
                continue;
            }
            break;
        }

        ReadOnlySpan<char> prologue = markup.AsSpan(index);
        // The match is case-sensitive, so any other spelling reaches the parser unchanged.
        if (!prologue.StartsWith("<!DOCTYPE", StringComparison.Ordinal)) return markup;
        int declarationEnd = DoctypeEnd(markup, index);
        // For "<?xml version='1.0'?><!DOCTYPE svg><svg/>" only "<!DOCTYPE svg>" is removed,
        // leaving the declaration and root.
        return markup.Remove(index, declarationEnd - index);
    }

    /// <summary>
    /// Returns the index just past the '&gt;' that closes the DOCTYPE beginning at start. Quoted
    /// identifiers are skipped as opaque text, so a '&gt;' or '[' inside quotes neither ends nor
    /// refuses the declaration. An unquoted '[' opens an internal subset and refuses the document,
    /// and reaching the end without '&gt;' refuses it as unterminated.
    /// </summary>
    private static int DoctypeEnd(string markup, int start)
    {
        char quote = '\0';
        for (int index = start + DoctypeOpening.Length; index < markup.Length; index++)
        {
            char character = markup[index];
            // Inside quotes only the same quote character closes, so a single quote within a
            // double-quoted identifier is ordinary text.
            if (quote != '\0')
            {
                if (character == quote) quote = '\0';
                continue;
            }
            switch (character)
            {
                case '"':
                case '\'':
                    quote = character;
                    break;
                case '[':
                    throw new SvgRefusalException(
                        SvgRefusal.InlineEntities,
                        "SVG markup declares entities in an inline DOCTYPE block, which the importer does not read. Remove the block and import again.",
                        "markup");
                case '>':
                    return index + 1;
            }
        }
        throw new SvgRefusalException(
            SvgRefusal.UnterminatedDoctype,
            "SVG markup has an unterminated DOCTYPE declaration.",
            "markup");
    }

    internal static SvgSanitizationResult SanitizeDocument(string markup)
    {
        // Refusal for null, empty or whitespace-only markup comes before any parsing.
        if (string.IsNullOrWhiteSpace(markup))
        {
            throw new SvgRefusalException(SvgRefusal.Empty, "SVG markup is required.", "markup");
        }
        if (markup.Length > MaxMarkupCharacters)
        {
            throw new SvgRefusalException(
                SvgRefusal.TooLarge,
                $"SVG markup exceeds the {MaxMarkupCharacters / 1024} KB limit.",
                "markup",
                (MaxMarkupCharacters / 1024).ToString(CultureInfo.InvariantCulture));
        }

        // The DOCTYPE has to go before parsing because DtdProcessing.Prohibit makes the reader
        // fail on any DOCTYPE.
        string normalized = RemoveLeadingMisc(markup);

        XDocument document;
        try
        {
            // Comments and processing instructions are kept while reading so that the passes below
            // can remove them and record removed instructions as violations.
            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxMarkupCharacters,
                IgnoreComments = false,
                IgnoreProcessingInstructions = false
            };
            using StringReader input = new(normalized);
            using XmlReader reader = XmlReader.Create(input, settings);
            // PreserveWhitespace keeps whitespace text nodes, so text content serializes as
            // written.
            document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException exception)
        {
            // Malformed markup, a DOCTYPE that is still present, and a document over
            // MaxCharactersInDocument all surface here as XmlException.
            throw new SvgRefusalException(
                SvgRefusal.NotWellFormed,
                $"SVG markup is not a well-formed XML document: {exception.Message}",
                "markup",
                exception.Message,
                exception);
        }

        XElement? root = document.Root;
        // The root must be named svg in the SVG namespace or in no namespace; any other namespace
        // refuses the document.
        if (root is null || root.Name.LocalName != "svg"
            || !IsAllowedNamespace(root.Name.NamespaceName))
        {
            throw new SvgRefusalException(SvgRefusal.MissingRoot, "SVG markup must have an <svg> root.", "markup");
        }

        // A snapshot in document order, parents before children, taken before any removal so the
        // limits reflect the input; the element loop later skips entries that have left the
        // document.
        List<XElement> elements = [.. root.DescendantsAndSelf()];
        if (elements.Count > MaxElements)
        {
            throw new SvgRefusalException(
                SvgRefusal.TooManyElements,
                $"SVG contains more than {MaxElements} elements.",
                "markup",
                MaxElements.ToString(CultureInfo.InvariantCulture));
        }

        // Namespace declarations count toward this total because LINQ to XML exposes them as
        // attributes.
        int attributeCount = elements.Sum(element => element.Attributes().Count());
        if (attributeCount > MaxAttributes)
        {
            throw new SvgRefusalException(
                SvgRefusal.TooManyAttributes,
                $"SVG contains more than {MaxAttributes} attributes.",
                "markup",
                MaxAttributes.ToString(CultureInfo.InvariantCulture));
        }

        List<string> violations = [];

        // Remove every processing instruction, including unknown ones, and
        // report each removal as a violation.
        foreach (XNode instruction in document.DescendantNodes()
                     .Where(node => node is XProcessingInstruction).ToList())
        {
            violations.Add("processing instruction removed");
            instruction.Remove();
        }

        // Remove comments and degrade CDATA to plain text.
        foreach (XComment comment in document.DescendantNodes().OfType<XComment>().ToList())
        {
            // Comments are removed without a violation entry, unlike processing instructions.
            comment.Remove();
        }
        foreach (XCData block in document.DescendantNodes().OfType<XCData>().ToList())
        {
            // The CDATA content becomes ordinary text, so serialization escapes characters such as
            // '<'.
            block.ReplaceWith(new XText(block.Value));
        }

        // Collects every valid id that SanitizeAttribute kept; a second occurrence refuses the
        // document there.
        HashSet<string> ids = new(StringComparer.Ordinal);
        // Pairs each attribute that names ids with those ids, to be checked after the walk.
        List<(XAttribute Attribute, IReadOnlyList<string> References)> references = [];

        foreach (XElement element in elements)
        {
            // An element whose ancestor was removed earlier in this loop is detached with it and
            // has no Document, so it is skipped rather than reported again.
            if (!ReferenceEquals(element, root) && element.Document is null) continue;
            string localName = element.Name.LocalName;
            // An element must be in the SVG or default namespace and on the allowlist; a
            // disallowed element is removed together with its whole subtree and reported once.
            if (!IsAllowedNamespace(element.Name.NamespaceName)
                || !AllowedElements.Contains(localName))
            {
                violations.Add($"element <{localName}> removed");
                if (ReferenceEquals(element, root))
                {
                    throw new SvgRefusalException(
                        SvgRefusal.MissingRoot,
                        "SVG markup must have an allowed <svg> root.",
                        "markup");
                }
                element.Remove();
                continue;
            }

            // ToList is needed because SanitizeAttribute may remove the attribute being visited.
            foreach (XAttribute attribute in element.Attributes().ToList())
            {
                SanitizeAttribute(element, attribute, ids, references, violations);
            }

            // A spin ratio without an explicit pivot is removed.
            XAttribute? spinRatio = element.Attribute("data-fentatia-spin-ratio");
            // Runs after attribute sanitization, so a pivot that was just removed as invalid also
            // causes the spin ratio to be removed.
            if (spinRatio is not null && element.Attribute("data-fentatia-pivot") is null)
            {
                violations.Add("symbol spin ratio without explicit pivot removed");
                spinRatio.Remove();
            }
        }

        // References are validated only after every surviving id is known, so
        // document order is irrelevant to whether a reference survives.
        foreach ((XAttribute attribute, IReadOnlyList<string>? attributeReferences) in references)
        {
            // Skips attributes that were already removed, whose Parent is null.
            if (attribute.Parent is null) continue;
            // One missing id removes the whole attribute: a style "fill:url(#a);stroke:url(#b)"
            // where only a is known loses both declarations.
            string? missing = attributeReferences.FirstOrDefault(id => !ids.Contains(id));
            if (missing is not null)
            {
                violations.Add($"reference to missing id '{missing}' removed");
                attribute.Remove();
            }
        }

        // Maps each surviving id to its element's local name. Keys are unique because
        // SanitizeAttribute refuses a repeated id and every element still in the tree passed
        // through it.
        Dictionary<string, string> recognizedIds = root.DescendantsAndSelf()
            .Select(element => (Id: element.Attribute("id")?.Value, element.Name.LocalName))
            .Where(element => !string.IsNullOrWhiteSpace(element.Id))
            .ToDictionary(
                element => element.Id!,
                element => element.LocalName,
                StringComparer.Ordinal);
        // Ids of elements whose pivot still parses as two finite numbers; an element with a pivot
        // but no id adds nothing.
        HashSet<string> pivotIds = root.DescendantsAndSelf()
            .Where(element => IsValidPivot(element.Attribute("data-fentatia-pivot")?.Value))
            .Select(element => element.Attribute("id")?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .ToHashSet(StringComparer.Ordinal);

        // DisableFormatting serializes without added indentation, so whitespace stays as loaded.
        return new SvgSanitizationResult(
            document.ToString(SaveOptions.DisableFormatting),
            ids,
            recognizedIds,
            pivotIds,
            violations);
    }

    /// <summary>
    /// Applies the checks in order and returns after the first one that decides: namespace
    /// declarations, xml:space, other namespaced attributes, on* names, the allowlists, style, the
    /// generic value checks, then rules for particular names. Each removal appends a violation. Ids
    /// enter knownIds at once, while references are only queued for the later pass.
    /// </summary>
    private static void SanitizeAttribute(
        XElement element,
        XAttribute attribute,
        HashSet<string> knownIds,
        List<(XAttribute Attribute, IReadOnlyList<string> References)> references,
        List<string> violations)
    {
        string localName = attribute.Name.LocalName;
        string value = attribute.Value;

        if (attribute.IsNamespaceDeclaration)
        {
            // Only the default SVG namespace and the xlink prefix are kept.
            bool safe = (localName == "xmlns" && value == SvgNamespace)
                || (localName == "xlink" && value == XLinkNamespace);
            if (!safe)
            {
                violations.Add($"namespace declaration '{value}' removed");
                attribute.Remove();
            }
            return;
        }

        // xml:space is kept only with its two defined values.
        if (attribute.Name.NamespaceName == XNamespace.Xml.NamespaceName && localName == "space")
        {
            if (value is not ("default" or "preserve"))
            {
                violations.Add("invalid xml:space removed");
                attribute.Remove();
            }
            return;
        }

        // xlink:href is the only namespaced attribute that gets past this point; its local name
        // "href" must then be allowed for the element, as on use or linearGradient.
        bool linkAttribute = attribute.Name.NamespaceName == XLinkNamespace
            && localName == "href";
        if (attribute.Name.NamespaceName.Length > 0 && !linkAttribute)
        {
            violations.Add($"namespaced attribute '{attribute.Name}' removed");
            attribute.Remove();
            return;
        }

        // Catches event handler names such as onload or ONCLICK case-insensitively; no allowed
        // attribute name begins with "on".
        if (localName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
        {
            violations.Add($"event attribute '{localName}' removed");
            attribute.Remove();
            return;
        }

        // An attribute passes if it is in the global list or in the list for this element.
        bool elementAttribute = ElementSpecificAttributes.TryGetValue(
                element.Name.LocalName,
                out HashSet<string>? allowedForElement)
            && allowedForElement.Contains(localName);
        if (!AllowedAttributes.Contains(localName) && !elementAttribute)
        {
            violations.Add($"attribute '{localName}' removed from <{element.Name.LocalName}>");
            attribute.Remove();
            return;
        }

        if (localName == "style")
        {
            // Only size is checked for the style value as a whole; SanitizeStyle checks each
            // declaration separately.
            if (value.Length > MaxSingleValueCharacters)
            {
                violations.Add("oversized style removed");
                attribute.Remove();
                return;
            }

            string safeStyle = SanitizeStyle(value, violations, out IReadOnlyList<string> refs);
            // A style with no surviving declarations is dropped; the declarations that were
            // dropped were already reported by SanitizeStyle.
            if (safeStyle.Length == 0)
            {
                attribute.Remove();
                return;
            }
            attribute.Value = safeStyle;
            if (refs.Count > 0) references.Add((attribute, refs));
            return;
        }

        // Every remaining attribute, id and href included, must pass the length and
        // forbidden-fragment checks before its own rules apply.
        if (value.Length > MaxSingleValueCharacters || !IsSafeSingleValue(value))
        {
            violations.Add($"unsafe value removed from '{localName}'");
            attribute.Remove();
            return;
        }

        if (localName == "id")
        {
            // The id is stored trimmed, so " a " becomes "a" and references to #a resolve.
            string id = value.Trim();
            // A malformed id is removed; a duplicate valid id refuses the document.
            if (!Identifier.IsMatch(id))
            {
                violations.Add("invalid id removed");
                attribute.Remove();
                return;
            }
            // HashSet.Add returns false on a repeat, and ids are compared after trimming, so "a"
            // and " a" collide.
            if (!knownIds.Add(id))
            {
                throw new SvgRefusalException(
                    SvgRefusal.DuplicateId,
                    $"SVG contains duplicate id '{id}'.",
                    "attribute",
                    id);
            }
            attribute.Value = id;
            return;
        }

        if (localName == "class")
        {
            // A null separator splits on any whitespace, so "a  b\tc" becomes "a b c"; one bad
            // token removes the whole class.
            string[] tokens = value.Split(
                (char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length == 0 || tokens.Any(token => !RelationshipName.IsMatch(token)))
            {
                violations.Add("invalid class removed");
                attribute.Remove();
                return;
            }
            attribute.Value = string.Join(' ', tokens);
            return;
        }

        if (localName == "data-fentatia-pivot")
        {
            // Splits on spaces and commas, so "10, 20" and "10,20" both become "10 20". Exactly
            // two finite numbers are required, so a third coordinate or "NaN" removes the
            // attribute.
            string[] tokens = value.Split(
                [' ', ','],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length != 2
                || tokens.Any(token => !double.TryParse(
                        token, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                    || !double.IsFinite(n)))
            {
                violations.Add("invalid symbol pivot removed");
                attribute.Remove();
                return;
            }
            attribute.Value = string.Join(' ', tokens);
            return;
        }

        if (localName == "data-fentatia-spin-ratio")
        {
            // Parsed with the invariant culture, so "1e1" is read as 10.
            if (!double.TryParse(
                    value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio)
                || !double.IsFinite(ratio) || ratio == 0.0 || Math.Abs(ratio) > MaxSpinRatio)
            {
                // A malformed, zero or out-of-range ratio is removed.
                violations.Add("invalid symbol spin ratio removed");
                attribute.Remove();
                return;
            }
            // Rewritten in round-trip form, so " 2.50 " becomes "2.5".
            attribute.Value = ratio.ToString("R", CultureInfo.InvariantCulture);
            return;
        }

        if (localName == "data-fentatia-role")
        {
            // The role must match Identifier after trimming, so a space inside it removes the
            // attribute.
            string token = value.Trim();
            if (!Identifier.IsMatch(token))
            {
                violations.Add($"invalid Fentatia metadata removed from '{localName}'");
                attribute.Remove();
                return;
            }
            attribute.Value = token;
            return;
        }

        if (localName == "href")
        {
            // Only a same-document "#id" survives; the stored value drops surrounding whitespace,
            // and the id is queued for the missing-id pass.
            Match reference = InternalReference.Match(value.Trim());
            if (!reference.Success)
            {
                violations.Add("external or invalid href removed");
                attribute.Remove();
                return;
            }
            attribute.Value = reference.Value;
            references.Add((attribute, [reference.Groups["id"].Value]));
            return;
        }

        // Fails when a url( remains after all well-formed url(#id) references are taken out; the
        // ids that were found are kept for the reference pass.
        if (!TryFindUrlReferences(value, out IReadOnlyList<string> valueReferences))
        {
            violations.Add($"external or invalid URL removed from '{localName}'");
            attribute.Remove();
            return;
        }

        // For clip-path, mask and the marker attributes, the whole value must be none or a single
        // url(#id).
        if (AttributesWithInternalReferences.Contains(localName)
            && !IsReferenceValue(value))
        {
            violations.Add($"invalid internal reference removed from '{localName}'");
            attribute.Remove();
            return;
        }

        // Only these four names get paint syntax checks; other allowed attributes rely on the
        // generic value checks.
        bool paintAttribute = localName is "fill" or "stroke" or "color" or "stop-color";
        if (paintAttribute && !IsSafePaint(value))
        {
            violations.Add($"unsafe paint removed from '{localName}'");
            attribute.Remove();
            return;
        }

        // The queued references include url(#id) paints from fill or stroke.
        if (valueReferences.Count > 0)
        {
            references.Add((attribute, valueReferences));
        }
    }

    /// <summary>
    /// Splits on ';' and keeps a declaration only if its lowercased property is in PaintAttributes
    /// and its value passes the same length, fragment, url, paint and reference checks as
    /// attributes. Kept declarations are rebuilt as "property:value" and joined by ';', so " Fill :
    /// red ; cursor:pointer" becomes "fill:red" with one violation for cursor.
    /// </summary>
    private static string SanitizeStyle(
        string value,
        List<string> violations,
        out IReadOnlyList<string> references)
    {
        string[] declarations = value.Split(
            ';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> safe = [];
        List<string> styleReferences = [];
        foreach (string declaration in declarations)
        {
            int colon = declaration.IndexOf(':');
            // A colon at index 0, or no colon at all, means there is no property name.
            if (colon <= 0)
            {
                violations.Add("invalid style declaration removed");
                continue;
            }
            string property = declaration[..colon].Trim().ToLowerInvariant();
            string propertyValue = declaration[(colon + 1)..].Trim();
            if (!PaintAttributes.Contains(property)
                || propertyValue.Length == 0
                || propertyValue.Length > MaxSingleValueCharacters
                || !IsSafeSingleValue(propertyValue)
                || !TryFindUrlReferences(propertyValue, out IReadOnlyList<string> declarationRefs))
            {
                violations.Add($"unsafe style property '{property}' removed");
                continue;
            }
            bool paintProperty = property is "fill" or "stroke" or "color" or "stop-color";
            if (paintProperty && !IsSafePaint(propertyValue))
            {
                violations.Add($"unsafe paint in '{property}' removed");
                continue;
            }
            if (AttributesWithInternalReferences.Contains(property)
                && !IsReferenceValue(propertyValue))
            {
                violations.Add($"invalid internal reference in '{property}' removed");
                continue;
            }
            safe.Add($"{property}:{propertyValue}");
            // Ids from rejected declarations are never added, so they cannot cause the style to be
            // removed in the reference pass.
            styleReferences.AddRange(declarationRefs);
        }
        references = styleReferences;
        // An empty list gives an empty string, which the caller treats as removal of the style.
        return string.Join(';', safe);
    }

    /// <summary>
    /// Tab, newline and carriage return are the only control characters allowed; any forbidden
    /// fragment anywhere rejects the value.
    /// </summary>
    private static bool IsSafeSingleValue(string value)
    {
        if (value.Any(static character => char.IsControl(character)
            && character is not '\t' and not '\n' and not '\r')) return false;
        return !ForbiddenValueFragments.Any(
            fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the id from every url(#id) match. The result is true only when no other url( remains
    /// once those matches are removed, so a value with no url at all gives true and an empty list.
    /// </summary>
    private static bool TryFindUrlReferences(
        string value,
        out IReadOnlyList<string> ids)
    {
        MatchCollection matches = UrlReference.Matches(value);
        List<string> found = [];
        found.AddRange(matches.Select(static match => match.Groups["id"].Value));
        ids = found;
        // "url(#a) url(#b)" gives [a, b] and true; "url(#a) url(x)" gives [a] and false.
        return !UrlReference.Replace(value, string.Empty).Contains("url(", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts none in any case, or a single url(#id) spanning the whole trimmed value; "url(#a)
    /// url(#b)" fails the length test.
    /// </summary>
    private static bool IsReferenceValue(string value)
    {
        string token = value.Trim();
        if (token.Equals("none", StringComparison.OrdinalIgnoreCase)) return true;
        Match match = UrlReference.Match(token);
        return match.Success && match.Length == token.Length;
    }

    /// <summary>
    /// Shared by text and tspan; a separate set is built for each key.
    /// </summary>
    private static HashSet<string> TextAttributes() => Attributes(
        "x", "y", "dx", "dy", "rotate", "textLength", "lengthAdjust",
        "font-family", "font-size", "font-style", "font-weight", "letter-spacing",
        "text-anchor", "dominant-baseline", "data-fentatia-fit-width",
        "data-fentatia-fit-min-font-size", "data-fentatia-fit-fallback");

    /// <summary>
    /// Ordinal comparison, so names such as viewBox must match case exactly.
    /// </summary>
    private static HashSet<string> Attributes(params string[] values) => new(values, StringComparer.Ordinal);

    /// <summary>
    /// The empty namespace is accepted along with the SVG namespace, so markup with no xmlns still
    /// passes.
    /// </summary>
    private static bool IsAllowedNamespace(string namespaceName)
    {
        return namespaceName.Length == 0 || namespaceName == SvgNamespace;
    }

    /// <summary>
    /// Applies the same test as the pivot branch of SanitizeAttribute for building pivotIds; a null
    /// value yields no tokens and returns false.
    /// </summary>
    private static bool IsValidPivot(string? value)
    {
        string[] tokens = value?.Split(
            [' ', ','],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? [];
        return tokens.Length == 2
            && tokens.All(token => double.TryParse(
                token,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double number) && double.IsFinite(number));
    }
}
