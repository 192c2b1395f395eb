using System.Collections;
using System.Globalization;
using System.Text;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// One tag's picking of a value out of a message — a path into the decoded
/// payload's document tree, or the payload whole: dotted members, and square
/// brackets for an array's index or quoted for an object's key, written the
/// way an engineer means them (<c>reading.value</c>,
/// <c>reading['unit']</c>, <c>settings.standby[0]</c>,
/// <c>["spindle.temperature"]</c>).
/// </summary>
/// <remarks>
/// <para>
/// Parsing is total — a spelling that is not a path is <see langword="false"/>,
/// never an exception, since the text comes off the wire. The empty path
/// names the payload whole.
/// </para>
/// </remarks>
public sealed class MqttValuePath
{
    private MqttValuePath(IReadOnlyList<MqttValuePathStep> steps)
    {
        Steps = steps;
    }

    /// <summary>The path that names the payload whole — the one with no steps.</summary>
    public static MqttValuePath WholePayload { get; } = new([]);

    /// <summary>The path's members and indices, in reading order.</summary>
    public IReadOnlyList<MqttValuePathStep> Steps { get; }

    /// <summary>Whether the path names the payload whole.</summary>
    public bool IsWholePayload => Steps.Count == 0;

    /// <summary>
    /// Reads the spelling of a path — the whole of the spelling, or
    /// <see langword="false"/> when any part of it is not a path.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An optional leading <c>$</c> or <c>$.</c> is accepted:
    /// <c>$reading.value</c> is <c>reading.value</c>, and <c>$</c> alone
    /// names the payload whole, as the empty spelling does.
    /// </para>
    /// <para>
    /// Whitespace around the spelling is not part of it.
    /// </para>
    /// </remarks>
    public static bool TryParse(string? text, out MqttValuePath path)
    {
        path = WholePayload;

        // Null is read as the empty spelling, which names the whole payload rather than failing.
        var spelling = text?.Trim() ?? string.Empty;

        // The "$" root is dropped once, so "$" alone and "$." both reduce to the empty spelling.
        if (spelling.StartsWith('$'))
        {
            spelling = spelling[1..];

            if (spelling.StartsWith('.'))
            {
                spelling = spelling[1..];
            }
        }

        if (spelling.Length == 0)
        {
            return true;
        }

        var steps = new List<MqttValuePathStep>();
        var index = 0;
        var expectsMember = true;

        while (index < spelling.Length)
        {
            switch (spelling[index])
            {
                case '[':
                {
                    // The first "]" after the bracket closes it, so a quoted key cannot itself
                    // hold a "]".
                    var close = spelling.IndexOf(']', index + 1);

                    if (close < 0)
                    {
                        return false;
                    }

                    var inside = spelling[(index + 1)..close];

                    // Quotes must match on both ends; "['a\"]" is neither a key nor a number and
                    // fails.
                    if (inside.Length >= 2 &&
                        (inside[0] is '\'' or '"') &&
                        inside[^1] == inside[0])
                    {
                        var key = inside[1..^1];

                        if (key.Length == 0)
                        {
                            return false;
                        }

                        steps.Add(MqttValuePathStep.Into(key));
                    }
                    else if (int.TryParse(
                                 inside,
                                 NumberStyles.None,
                                 CultureInfo.InvariantCulture,
                                 out var element))
                    {
                        steps.Add(MqttValuePathStep.At(element));
                    }
                    else
                    {
                        return false;
                    }

                    index = close + 1;
                    // After a bracket only "." or another bracket may follow, as in "a[0][1]" or
                    // "a[0].b".
                    expectsMember = false;
                    break;
                }

                case '.':
                {
                    // A dot needs a step before it and a member name after it: ".a", "a..b",
                    // "a.[0]" and a trailing "a." all fail.
                    if (expectsMember || index + 1 >= spelling.Length ||
                        spelling[index + 1] is '.' or '[')
                    {
                        return false;
                    }

                    index++;
                    expectsMember = true;
                    break;
                }

                case ']':
                    return false;

                default:
                {
                    // A bare name directly after a bracket, as in "a[0]b", has no dot and fails.
                    if (!expectsMember)
                    {
                        return false;
                    }

                    // A member name runs to the end of the spelling or to
                    // the next separator or bracket.
                    var end = index;

                    while (end < spelling.Length &&
                           spelling[end] is not ('.' or '[' or ']'))
                    {
                        end++;
                    }

                    steps.Add(MqttValuePathStep.Into(spelling[index..end]));
                    index = end;
                    expectsMember = false;
                    break;
                }
            }
        }

        // Reached only if the loop ended expecting a member, which the dot check already forbids;
        // kept as the final guard.
        if (expectsMember)
        {
            return false;
        }

        path = new MqttValuePath(steps);
        return true;
    }

    /// <summary>A path over the given members and indices, in reading order — deliberately without validation.</summary>
    public static MqttValuePath Of(IEnumerable<MqttValuePathStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);

        // The steps are copied, so later changes to the caller's sequence do not reach the path.
        return new MqttValuePath([.. steps]);
    }

    /// <summary>Whether the spelling names a value path at all.</summary>
    public static bool IsValid(string? text) => TryParse(text, out _);

    /// <summary>The path's own spelling, written the way <see cref="TryParse"/> reads it (without the optional leading <c>$</c>).</summary>
    /// <remarks>
    /// <para>
    /// Members are dotted and indices bracketed; the empty (whole-payload) path
    /// renders as the empty text.
    /// </para>
    /// <para>
    /// A member holding a separator or a bracket, or a first member beginning
    /// with <c>$</c>, is written quoted in brackets — in single quotes, or in
    /// double quotes when the member holds a single one.
    /// </para>
    /// </remarks>
    public override string ToString()
    {
        var spelling = new StringBuilder();

        foreach (var step in Steps)
        {
            if (step.IsIndex)
            {
                spelling.Append('[')
                     .Append(step.Index.ToString(CultureInfo.InvariantCulture))
                     .Append(']');
            }
            else if (step.Member.IndexOfAny(['.', '[', ']']) >= 0 ||
                     (spelling.Length == 0 && step.Member.StartsWith('$')))
            {
                // A member holding both quote kinds is written in double quotes and will not parse
                // back.
                var quote = step.Member.Contains('\'') ? '"' : '\'';
                spelling.Append('[').Append(quote).Append(step.Member).Append(quote).Append(']');
            }
            else
            {
                if (spelling.Length > 0)
                {
                    spelling.Append('.');
                }

                spelling.Append(step.Member);
            }
        }

        return spelling.ToString();
    }
}

/// <summary>
/// One member of a value path — a name into an object, or a position into an
/// array. <see cref="IsIndex"/> tells the kind; a member step's index is zero.
/// </summary>
public readonly record struct MqttValuePathStep(string? Member, int Index)
{
    /// <summary>A step into an element of an array, by position.</summary>
    public static MqttValuePathStep At(int index) => new(null, index);

    /// <summary>A step into a member of an object, by name.</summary>
    public static MqttValuePathStep Into(string name) => new(name, 0);

    /// <summary>Whether the step is an array position, not an object name.</summary>
    public bool IsIndex => Member is null;
}
