/*
 * Parses each action script into a ParsedScript, going through the bounded cache keyed on the
 * source text, and walks its Acornima syntax tree. The walk collects the logic addresses the
 * script reads and assigns, the logic roots it names, and the first rule it breaks. Parser
 * failures, walk errors and Jint preparation failures all become a ParsedScript that carries only
 * a localized error. One ParseState is passed by reference through the whole walk, and once its
 * firstError is set every later Walk call returns at once.
 */
using Acornima;
using Acornima.Ast;
using Jint;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

internal sealed partial class ActionScriptRunner
{
    /// <summary>
    /// Failed parses come back as a ParsedScript value rather than an exception, so the cache can
    /// hold a failure as well as a success.
    /// </summary>
    private ParsedScript Parse(string script) =>
        _parseCache.GetOrCreate(script, ParseUncached);

    private ParsedScript ParseUncached(string source)
    {
        Script program;
        try
        {
            // A syntax error thrown by the Acornima parser becomes a Script_Error message that
            // carries the parser's own text.
            program = new Parser().ParseScript(source);
        }
        catch (Exception exception)
        {
            return ParsedScript.FromError(_text["Script_Error", exception.Message]);
        }

        (List<LogicPath> reads, List<LogicPath> assignments, List<LogicRoot> roots, string? parserError) =
            AnalyzeProgram(program);
        // A rule broken in the walk, such as assigning to a Process address, stops here before the
        // script is prepared for Jint.
        if (parserError is not null)
            return ParsedScript.FromError(parserError);

        try
        {
            // Jint prepares the script from the source text again, and a failure here is also
            // reported as Script_Error.
            return new ParsedScript(Engine.PrepareScript(source), reads, assignments, roots, null);
        }
        catch (Exception exception)
        {
            return ParsedScript.FromError(_text["Script_Error", exception.Message]);
        }
    }

    /// <summary>
    /// Every member-access chain in <paramref name="program"/>, as the addresses it reads and the addresses it
    /// assigns, together with the named roots and the first problem found.
    /// </summary>
    private (List<LogicPath> Reads, List<LogicPath> Assignments, List<LogicRoot> Roots, string? ParserError)
        AnalyzeProgram(Script program)
    {
        // The lists keep first-seen order, and the walk's Contains checks keep them free of
        // duplicates.
        var state = new ParseState
        {
            reads = [],
            assignments = [],
            roots = [],
            memberNodes = [],
            firstError = null
        };

        Walk(program, ref state);

        return (state.reads, state.assignments, state.roots, state.firstError);
    }

    /// <summary>
    /// Records the first parse problem found by the walk; later ones are ignored.
    /// </summary>
    private void ParserError(string reason, ref ParseState state) =>
        state.firstError ??= reason;

    /// <summary>
    /// The path an expression denotes, when the whole expression is a member-access chain rooted at a named
    /// logic root.
    /// </summary>
    private LogicPath? MemberChain(MemberExpression expression, bool recordSegments, ref ParseState state)
    {
        // The chain is collected outermost first: for Variables.A.B the loop adds the node for .B,
        // then the node for .A, and stops at the identifier Variables.
        var chain = new List<MemberExpression>();
        Expression current = expression;
        while (current is MemberExpression member)
        {
            chain.Add(member);
            current = member.Object;
        }

        // The base must name a LogicRoot exactly, case included; a chain based on a call result,
        // this, or a lowercase name yields null and is not treated as an address.
        if (current is not Identifier { Name: var rootName } || !Enum.TryParse(rootName, ignoreCase: false, out LogicRoot root))
            return null;

        // Marking every node of the chain lets Walk skip the inner MemberExpressions when it
        // reaches them as children, so Variables.A.B is not also read as the prefix Variables.A.
        if (recordSegments)
            foreach (MemberExpression node in chain)
                state.memberNodes.Add(node);

        // Reversing gives root-first order, so the segments for Variables.A.B come out as A, B.
        chain.Reverse();
        var segments = new List<string>();
        foreach (MemberExpression member in chain)
        {
            if (!member.Computed && member.Property is Identifier identifier)
            {
                segments.Add(identifier.Name);
                continue;
            }

            // Bracket access with a string literal, as in Variables["My Var"], counts as a segment
            // just like a dotted name.
            if (member.Computed && member.Property is Literal { Value: string index })
            {
                segments.Add(index);
                continue;
            }

            // Any other property, such as a number or Variables[name], cannot be resolved before
            // the run, so it becomes an error and the chain is not an address.
            ParserError(_text["Script_ComputedSegment", rootName], ref state);
            return null;
        }

        return new LogicPath(root, segments);
    }

    private void Walk(Node node, ref ParseState state)
    {
        if (state.firstError is not null) return;

        // Every identifier that names a root is recorded, even one used outside a member chain, so
        // BindGlobals can define that global.
        if (node is Identifier { Name: var named } &&
            Enum.TryParse(named, ignoreCase: false, out LogicRoot root) &&
            !state.roots.Contains(root))
            state.roots.Add(root);

        // Only Variables chains of at most four segments may be assigned; Process.X = 1 gives
        // Script_ProcessReadOnly, and any other root gives Script_RootReadOnly.
        if (node is AssignmentExpression { Left: MemberExpression assigned })
        {
            LogicPath? write = MemberChain(assigned, recordSegments: false, ref state);
            if (write is not null)
            {
                if (write.Root == LogicRoot.Process)
                    ParserError(_text["Script_ProcessReadOnly"], ref state);
                else if (write.Root != LogicRoot.Variables)
                    ParserError(_text["Script_RootReadOnly", write.Root], ref state);
                else if (write.Segments.Count > 4)
                    ParserError(_text["Script_AssignToVariable"], ref state);
                else if (!state.assignments.Contains(write))
                    state.assignments.Add(write);
            }
        }
        else if (node is UpdateExpression { Argument: MemberExpression updated })
        {
            // ++ or -- on any root-based chain is rejected, whatever the root.
            if (MemberChain(updated, recordSegments: false, ref state) is not null)
                ParserError(_text["Script_NoIncrement"], ref state);
        }
        else if (node is CallExpression { Callee: MemberExpression callee } call)
        {
            LogicPath? called = MemberChain(callee, recordSegments: false, ref state);
            if (called is not null && called.Root == LogicRoot.Process && IsCommandPath(called.Segments))
                ParserError(_text["Script_ProcessCommandCall"], ref state);
            else if (!callee.Computed && callee.Property is Identifier { Name: var verb } && IsWriteVerb(verb) &&
                     callee.Object is MemberExpression target)
            {
                // For Connector.A.B.C.Write(v) the target has three segments and is accepted; a
                // target on another root, or with fewer than three or more than five segments, is
                // rejected.
                LogicPath? written = MemberChain(target, recordSegments: false, ref state);
                if (written is not null)
                {
                    if (written.Root == LogicRoot.Process)
                        ParserError(_text["Script_ProcessReadOnly"], ref state);
                    else if (written.Root != LogicRoot.Connector || written.Segments.Count is < 3 or > 5)
                        ParserError(_text["Script_WriteIsTheTagWrite", verb], ref state);
                }

                // Literal arguments are checked even when the target chain was not an address.
                if (verb == WriteAndWaitMethod)
                    CheckWriteAndWaitArguments(call, ref state);
            }
            else if (!callee.Computed && callee.Property is Identifier { Name: var bareVerb } &&
                     callee.Object is Identifier { Name: var rootName } &&
                     IsWriteVerb(bareVerb) && Enum.TryParse(rootName, ignoreCase: false, out LogicRoot _))
                ParserError(_text["Script_WriteIsTheTagWrite", bareVerb], ref state);
        }

        // A check above may have set an error, and reads are not recorded after one.
        if (state.firstError is not null) return;

        // The left side of an assignment is reached here as a child, so an assigned address is
        // recorded as a read too.
        if (node is MemberExpression memberExpression &&
            !state.memberNodes.Contains(memberExpression) &&
            MemberChain(memberExpression, recordSegments: true, ref state) is { } read)
        {
            if (!read.IsComplete)
            {
                // An address that IsComplete rejects ends the walk at this node, and its children
                // are not visited.
                ParserError(_text["Script_IncompleteAddress", read.ToDottedString()], ref state);
                return;
            }

            if (!state.reads.Contains(read))
                state.reads.Add(read);
        }

        foreach (Node child in node.ChildNodes)
            Walk(child, ref state);
    }

    /// <summary>
    /// Checks the literal arguments of a WriteAndWait call as the run would: a timeout written as a
    /// literal must be a non-negative number or null, and isContinue written as a literal must be a
    /// boolean or null. Arguments computed at run time are checked when the call runs.
    /// </summary>
    private void CheckWriteAndWaitArguments(CallExpression call, ref ParseState state)
    {
        var arguments = call.Arguments;
        // Acornima gives numeric literals as double, so 2000 passes, while -1 or the string "5"
        // fail; a null literal is allowed.
        if (arguments.Count > 1 && arguments[1] is Literal timeout &&
            timeout.Value is not null && !(timeout.Value is double number && double.IsFinite(number) && number >= 0))
            ParserError(_text["Script_WriteAndWaitTimeout"], ref state);
        if (arguments.Count > 2 && arguments[2] is Literal isContinue &&
            isContinue.Value is not (null or bool))
            ParserError(_text["Script_WriteAndWaitContinue"], ref state);
    }

    /// <summary>Whether the segments address a Process command.</summary>
    private static bool IsCommandPath(IReadOnlyList<string>? segments) =>
        segments is not null && segments.Count == 4 && segments[2] == "Commands";

    /// <summary>
    /// The comparison is ordinal, so write or WRITE is not taken as a write verb.
    /// </summary>
    private static bool IsWriteVerb(string verb) =>
        string.Equals(verb, WriteMethod, StringComparison.Ordinal) ||
        string.Equals(verb, WriteAndWaitMethod, StringComparison.Ordinal);

    /// <summary>
    /// The struct must be passed by ref everywhere, or firstError set in a callee would be lost to
    /// the caller; the collections are shared either way.
    /// </summary>
    private struct ParseState
    {
        public string? firstError;
        public HashSet<Node> memberNodes;
        public List<LogicRoot> roots;
        public List<LogicPath> assignments;
        public List<LogicPath> reads;
    }
}
