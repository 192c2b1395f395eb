/*
 * Lexes one SQL statement to decide whether it may serve as a read query or a write command, and
 * rewrites its @name values into named or positional markers. Read trims the text and runs Scan
 * once. Scan fills FirstWord, the upper-cased word set, the value list and the Unclosed and
 * HasManyStatements flags, skipping comments, quoted text and dollar-quoted bodies so nothing
 * inside them counts. CheckQuery, CheckCommand, Named and Positional only read that state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public sealed class DatabaseStatement
{
    public const string ValueName = "value";
    public const string NowName = "now";

    /// <summary>
    /// A query containing any of these words is refused; every bare identifier is collected, so a
    /// bare name spelled like one of them counts too.
    /// </summary>
    static readonly HashSet<string> ChangingWords = new(StringComparer.Ordinal)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "UPSERT", "INTO",
        "CREATE", "ALTER", "DROP", "TRUNCATE", "GRANT", "REVOKE",
        "EXEC", "EXECUTE", "CALL", "COPY"
    };

    static readonly HashSet<string> CommandWords = new(StringComparer.Ordinal)
    {
        "UPDATE", "INSERT", "EXEC", "EXECUTE", "CALL"
    };

    /// <summary>
    /// Each value found by Scan: its lower-cased name, the offset of '@' and the length including
    /// '@', in text order, which Rewrite relies on when slicing.
    /// </summary>
    readonly List<(string Name, int Offset, int Length)> _values = new();
    readonly HashSet<string> _words = new(StringComparer.Ordinal);

    DatabaseStatement(string text)
    {
        Text = text;
    }

    public string Text { get; }

    public bool IsEmpty => FirstWord is null;

    public string? FirstWord { get; private set; }

    public bool Unclosed { get; private set; }

    public bool HasManyStatements { get; private set; }

    public IReadOnlySet<string> Words => _words;

    public IReadOnlySet<string> ValueNames =>
        _values.Select(value => value.Name).ToHashSet(StringComparer.Ordinal);

    public static DatabaseStatement Read(string? text)
    {
        var statement = new DatabaseStatement(text?.Trim() ?? string.Empty);
        statement.Scan();
        return statement;
    }

    public DatabaseTagFault CheckQuery()
    {
        if (IsEmpty)
        {
            return Unclosed ? DatabaseTagFault.QueryUnclosed : DatabaseTagFault.QueryRequired;
        }
        if (Unclosed)
        {
            return DatabaseTagFault.QueryUnclosed;
        }
        if (FirstWord is not ("SELECT" or "WITH"))
        {
            return DatabaseTagFault.QueryNotSelect;
        }
        if (HasManyStatements)
        {
            return DatabaseTagFault.QueryManyStatements;
        }
        if (_words.Overlaps(ChangingWords))
        {
            return DatabaseTagFault.QueryChangesData;
        }
        return _values.Any(value => value.Name != NowName)
            ? DatabaseTagFault.QueryUnknownValue
            : DatabaseTagFault.None;
    }

    public DatabaseTagFault CheckCommand()
    {
        if (IsEmpty)
        {
            return Unclosed ? DatabaseTagFault.CommandUnclosed : DatabaseTagFault.CommandRequired;
        }
        if (Unclosed)
        {
            return DatabaseTagFault.CommandUnclosed;
        }
        if (FirstWord is null || !CommandWords.Contains(FirstWord))
        {
            return DatabaseTagFault.CommandNotWrite;
        }
        if (HasManyStatements)
        {
            return DatabaseTagFault.CommandManyStatements;
        }
        if (_values.Any(value => value.Name is not (ValueName or NowName)))
        {
            return DatabaseTagFault.CommandUnknownValue;
        }
        if (!_values.Any(value => value.Name == ValueName))
        {
            return DatabaseTagFault.CommandNeedsValue;
        }
        return FirstWord == "UPDATE" && !_words.Contains("WHERE")
            ? DatabaseTagFault.UpdateWithoutWhere
            : DatabaseTagFault.None;
    }

    public string Named() => Rewrite(name => "@" + name, out _);

    public string Positional(out IReadOnlyList<string> order) => Rewrite(_ => "?", out order);

    string Rewrite(Func<string, string> marker, out IReadOnlyList<string> order)
    {
        var names = new List<string>(_values.Count);
        var builder = new StringBuilder(Text.Length);
        var cursor = 0;
        foreach (var (name, offset, length) in _values)
        {
            // Copies the text between the previous value and this one; offsets ascend because Scan
            // records values left to right, so the slice length is never negative.
            builder.Append(Text, cursor, offset - cursor);
            builder.Append(marker(name));
            names.Add(name);
            cursor = offset + length;
        }
        builder.Append(Text, cursor, Text.Length - cursor);
        order = names;
        return builder.ToString();
    }

    void Scan()
    {
        var text = Text;
        var index = 0;
        var multiple = false;
        while (index < text.Length)
        {
            var character = text[index];
            if (char.IsWhiteSpace(character))
            {
                index++;
                continue;
            }
            if (character == '-' && Next(index) == '-')
            {
                var end = text.IndexOf('\n', index);
                index = end < 0 ? text.Length : end + 1;
                continue;
            }
            // An unclosed block comment marks the statement unclosed and stops the scan, leaving
            // later words and values unrecorded.
            if (character == '/' && Next(index) == '*')
            {
                var end = text.IndexOf("*/", index + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    Unclosed = true;
                    return;
                }
                index = end + 2;
                continue;
            }
            // After a ';' only whitespace and comments may follow; the first other character marks
            // several statements, so "SELECT 1;" stays single but "SELECT 1; SELECT 2" does not.
            if (multiple)
            {
                HasManyStatements = true;
                return;
            }

            switch (character)
            {
                case ';':
                    multiple = true;
                    index++;
                    continue;
                case '"' or '\'' or '`':
                    if (!SkipQuoted(ref index, character))
                    {
                        return;
                    }
                    continue;
                case '[':
                    if (!SkipQuoted(ref index, ']'))
                    {
                        return;
                    }
                    continue;
                // A $tag$ body is skipped up to the next identical tag, as in "$body$ text
                // $body$"; a '$' that starts no tag falls through and is stepped over as one
                // character.
                case '$' when TryDollarTag(index, out var tag):
                {
                    var end = text.IndexOf(tag, index + tag.Length, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        Unclosed = true;
                        return;
                    }
                    index = end + tag.Length;
                    continue;
                }
                case '@':
                    index = ReadValue(index);
                    continue;
            }

            if (char.IsAsciiLetter(character) || character == '_')
            {
                var start = index;
                while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] is '#' or '$' or '_'))
                {
                    index++;
                }
                var word = text[start..index].ToUpperInvariant();
                FirstWord ??= word;
                _words.Add(word);
                continue;
            }
            // Numeric literals with letters or dots, such as 1e5 or 2.5, are skipped whole so
            // their tail is not read as a word.
            if (char.IsAsciiDigit(character))
            {
                while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] == '.'))
                {
                    index++;
                }
                continue;
            }
            index++;
        }
    }

    char Next(int index) => index + 1 < Text.Length ? Text[index + 1] : '\0';

    bool SkipQuoted(ref int index, char closing)
    {
        var text = Text;
        index++;
        while (index < text.Length)
        {
            if (text[index] == closing)
            {
                // A doubled closing character escapes itself, so 'it''s' is skipped as one
                // literal; reaching the end unclosed sets Unclosed.
                if (index + 1 < text.Length && text[index + 1] == closing)
                {
                    index += 2;
                    continue;
                }
                index++;
                return true;
            }
            index++;
        }
        Unclosed = true;
        return false;
    }

    bool TryDollarTag(int index, out string tag)
    {
        var text = Text;
        var end = index + 1;
        while (end < text.Length && (char.IsAsciiLetterOrDigit(text[end]) || text[end] == '_'))
        {
            end++;
        }
        // Accepts '$', an optional run of ASCII letters, digits or underscores, then '$', so both
        // "$$" and "$body$" are tags, each including both dollar signs.
        if (end < text.Length && text[end] == '$' && (end != index + 1 || !char.IsAsciiDigit(text[index + 1])))
        {
            tag = text[index..(end + 1)];
            return true;
        }
        tag = string.Empty;
        return false;
    }

    int ReadValue(int index)
    {
        var text = Text;
        // A "@@name" is skipped whole and never recorded as a value.
        if (Next(index) == '@')
        {
            index += 2;
            while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] == '_'))
            {
                index++;
            }
            return index;
        }
        var first = index + 1;
        if (first >= text.Length || !char.IsAsciiLetter(text[first]) && text[first] != '_')
        {
            return index + 1;
        }
        var end = first;
        while (end < text.Length && (char.IsAsciiLetterOrDigit(text[end]) || text[end] == '_'))
        {
            end++;
        }
        var after = end;
        while (after < text.Length && char.IsWhiteSpace(text[after]))
        {
            after++;
        }
        // In EXEC or EXECUTE statements "@name =" (not "==") names a procedure parameter, so in
        // "@p = @value" only value is recorded.
        if (FirstWord is "EXEC" or "EXECUTE" && after < text.Length && text[after] == '=' && (after + 1 >= text.Length || text[after + 1] != '='))
        {
            return end;
        }
        // Names are lower-cased, so in "UPDATE t SET v = @Value" this records ("value", 17, 6).
        _values.Add((text[first..end].ToLowerInvariant(), index, end - index));
        return end;
    }
}
