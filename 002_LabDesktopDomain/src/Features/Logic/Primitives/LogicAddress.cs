namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// An address into a logic source's namespace.
/// </summary>
public sealed class LogicAddress : IEquatable<LogicAddress>
{
    /// <inheritdoc cref="LogicAddress(LogicRoot, IReadOnlyList{string})"/>
    public LogicAddress(LogicRoot root, params string[] segments)
        : this(root, (IReadOnlyList<string>)segments)
    {
    }

    /// <summary>
    /// An address into a logic source's namespace.
    /// </summary>
    /// <param name="root">The addressable root.</param>
    /// <param name="segments">Dotted path segments; non-identifier member names are bracket-quoted when rendered.</param>
    public LogicAddress(LogicRoot root, IReadOnlyList<string> segments)
    {
        // The segment list is stored as given, not copied; an array passed in and changed later
        // changes this address and its hash.
        Root = root;
        Segments = segments;
    }

    /// <summary>
    /// The addressable root. <see cref="LogicRoot.Environment"/> carries its selector as the FIRST
    /// segment, never as a separate field: built-in members (<c>environment.time</c>) and metadata
    /// fields (<c>environment.FIELD_NAME</c>) share the namespace, so an address must not promise the
    /// component kind before the name is resolved.
    /// </summary>
    public LogicRoot Root { get; }

    /// <summary>Dotted path segments; non-identifier member names are bracket-quoted when rendered.</summary>
    public IReadOnlyList<string> Segments { get; }

    /// <summary>
    /// This address with one dotted <paramref name="segment"/> appended — how a namespace node
    /// (<see cref="LogicNodeKind.Namespace"/>) relays a Browse signal to its children.
    /// </summary>
    public LogicAddress Append(string segment)
    {
        LogicRoot root = this.Root;
        IReadOnlyList<string> segments = this.Segments;
        int index = 0;
        // Append always copies into a new array, so the source address is left unchanged by the
        // call.
        string[] values = new string[1 + segments.Count];
        foreach (string value in segments)
        {
            values[index] = value;
            index++;
        }

        values[index] = segment;
        return new LogicAddress(root, values);
    }

    /// <summary>Live root names, resolved case-insensitively (they are namespaces, not users).</summary>
    private static readonly Dictionary<string, LogicRoot> RootsByName = Enum.GetValues<LogicRoot>()
        .ToDictionary(root => root.ToString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses an address reported BACK as text — a browse node's expression. A remote namespace
    /// describes fully-qualified addresses, which a remote source hands out verbatim; the first
    /// segment must name a live root (<c>null</c> otherwise: the entry is displayable, not
    /// reachable).
    /// </summary>
    public static LogicAddress? TryParse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Empty and whitespace-only segments are dropped, so "Device..Tag" parses the same as
        // "Device.Tag". A bracket-quoted segment (["a.b"], backslash-escaped as ToExpressionText
        // writes it) is one segment, dots included, so that text parses back to the same address.
        string[] parts = System.Text.RegularExpressions.Regex.Matches(text, @"\[""((?:[^""\\]|\\.)*)""\]|(?:[^.\[]|\[(?!""))+")
            .Select(match => match.Groups[1].Success
                ? System.Text.RegularExpressions.Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1")
                : match.Value.Trim())
            .Where(part => part.Length > 0)
            .ToArray();
        if (parts.Length == 0 || !RootsByName.TryGetValue(parts[0], out LogicRoot root))
        {
            return null;
        }

        // The root is not kept as a segment, so "Device.A.B" yields segments ["A", "B"] and a bare
        // root name yields an empty path.
        return new LogicAddress(root, parts[1..]);
    }

    /// <summary>The address as dotted expression text, identifier-safe segments bare and the rest bracket-quoted.</summary>
    public string ToExpressionText()
    {
        System.Text.StringBuilder sb = new(Root.ToString());
        foreach (string segment in Segments)
        {
            if (IsIdentifier(segment))
            {
                sb.Append('.').Append(segment);
            }
            else
            {
                // Backslash is escaped before the quote; the reverse order would double the
                // backslash added in front of each quote. A segment a"b renders as ["a\"b"].
                sb.Append("[\"").Append(segment.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"]");
            }
        }

        return sb.ToString();
    }

    /// <summary><c>true</c> when the segment can be written bare after a dot.</summary>
    public static bool IsIdentifier(string segment)
    {
        // A leading digit or an empty segment has to be quoted, so "1x" renders as ["1x"] rather
        // than .1x.
        if (string.IsNullOrEmpty(segment) || char.IsDigit(segment[0]))
        {
            return false;
        }

        foreach (char character in segment)
        {
            // char.IsLetterOrDigit accepts any Unicode letter, so accented names stay bare.
            if (!char.IsLetterOrDigit(character) && character != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public bool Equals(LogicAddress? other)
    {
        // Segments compare ordinally, case-sensitively, while roots parse case-insensitively;
        // GetHashCode hashes the same fields with the same ordinal comparer so that equal
        // addresses hash alike.
        if (other is null || other.Root != Root || other.Segments.Count != Segments.Count)
        {
            return false;
        }

        for (int i = 0; i < Segments.Count; i++)
        {
            if (!string.Equals(Segments[i], other.Segments[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as LogicAddress);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(Root);
        foreach (string segment in Segments)
        {
            hash.Add(segment, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }

    /// <inheritdoc />
    public override string ToString() => ToExpressionText();
}
