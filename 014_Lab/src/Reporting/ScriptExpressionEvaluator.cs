using System.Dynamic;
using Acornima.Ast;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Reporting;

/// <summary>
/// Validates and evaluates logic expressions with Jint.
/// <para>
/// An expression is parsed once and cached, so validating and then evaluating the same expression
/// parses it one time. The chains it reads - a root identifier followed by static member hops - are
/// recovered from the syntax tree, and only those chains are resolved and installed into the engine
/// as plain objects before the script runs.
/// </para>
/// </summary>
internal sealed partial class ScriptExpressionEvaluator : IExpressionEvaluator
{
    /// <summary>
    /// The ceiling on the number of statements a script may execute. A saved script that spins would
    /// otherwise stall the poller that evaluates it.
    /// </summary>
    private const int MaxStatements = 5000;

    /// <summary>The ceiling on the memory a script may use, in bytes.</summary>
    private const long MaxMemoryBytes = 4L * 1000 * 1000;

    /// <summary>The cache never grows with how many expressions were ever parsed.</summary>
    private const int MaxCachedPrograms = 256;

    /// <summary>The time a single script evaluation may take.</summary>
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMilliseconds(250);

    private readonly ILogicAddressSpace m_addressSpace;
    private readonly IStringLocalizer<LogicStrings> m_text;
    private readonly BoundedCache<ParsedExpression> m_cache = new(MaxCachedPrograms);

    public ScriptExpressionEvaluator(ILogicAddressSpace addressSpace, IStringLocalizer<LogicStrings> text)
    {
        m_addressSpace = addressSpace;
        m_text = text;
    }

    public IReadOnlyList<LogicAddress> ReferencedAddresses(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return [];
        }

        return Described(Parsed(expression));
    }

    public string? Validate(VariableDefinition variable)
    {
        if (string.IsNullOrWhiteSpace(variable.Expression))
        {
            return m_text["Expression_Required"];
        }

        ParsedExpression parsed = Parsed(variable.Expression);
        if (parsed.Error != null)
        {
            return parsed.Error;
        }

        // Every referenced chain must resolve, and another computed variable cannot be read.
        IReadOnlyList<LogicAddress> referenced = Described(parsed);
        foreach (LogicAddress address in referenced)
        {
            LogicPointHandle? handle = m_addressSpace.Resolve(address);
            if (handle == null)
            {
                return m_text["Expression_NotFound", address.ToExpressionText()];
            }
            // Computed variables are never readable by an expression, even when the chain
            // resolves.
            if (handle.Target is VariableDefinition { Kind: VariableKind.Expression })
            {
                return m_text["Expression_ChainRefused", address.ToExpressionText()];
            }
        }

        string? reference = RejectedReferences(parsed);
        if (reference != null)
        {
            return reference;
        }

        // Evaluate exactly as Evaluate will, with the values present now.
        try
        {
            // The validating pass accepts points without values, so a configuration can be checked
            // before live data arrives.
            List<(LogicAddress, LogicPointHandle)>? handles = ResolvedForEvaluation(referenced, false);
            Installed(parsed, handles!, DateTimeOffset.Now);
        }
        catch (Exception exception)
        {
            return Described(exception);
        }

        return null;
    }

    private string? Described(Exception exception)
    {
        // An exception with no message is taken to mean a point had no value to read.
        return string.IsNullOrWhiteSpace(exception.Message)
            ? m_text["Expression_PointNeedsValue"]
            : m_text["Expression_Error", exception.Message];
    }

    private string? RejectedReferences(ParsedExpression parsed)
    {
        return LogicScriptHelpers.FindMemberOnValueError(parsed.Chains, m_addressSpace, m_text);
    }

    public ExpressionEvaluation Evaluate(VariableDefinition variable, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(variable.Expression))
        {
            return ExpressionEvaluation.Gap();
        }

        ParsedExpression parsed = Parsed(variable.Expression);
        if (parsed.Error != null || parsed.Program == null)
        {
            return ExpressionEvaluation.Gap();
        }

        List<(LogicAddress, LogicPointHandle)>? handles = ResolvedForEvaluation(
            Described(parsed),
            true);
        if (handles == null)
        {
            // A chain cannot be followed, or a value is missing - compute no value.
            return ExpressionEvaluation.Gap();
        }

        object? raw;
        try
        {
            raw = Installed(parsed, handles, now);
        }
        catch
        {
            // A script that runs past its limits or fails is a bad input, and the variable reads
            // as having no value.
            return ExpressionEvaluation.Gap();
        }

        return OutputType(raw, variable);
    }

    public string? ValidateCondition(string condition)
    {
        if (string.IsNullOrWhiteSpace(condition))
        {
            return m_text["Condition_Required"];
        }

        ParsedExpression parsed = Parsed(condition);
        if (parsed.Error != null)
        {
            return parsed.Error;
        }

        // A condition cannot read alarms.
        if (parsed.Chains.Any(chain => chain.Root == LogicRoot.Alarms))
        {
            return m_text["Condition_NoAlarms"];
        }

        IReadOnlyList<LogicAddress> referenced = Described(parsed);

        foreach (LogicAddress address in referenced)
        {
            if (m_addressSpace.Resolve(address) == null)
            {
                return m_text["Expression_NotFound", address.ToExpressionText()];
            }
        }

        string? reference = RejectedReferences(parsed);
        if (reference != null)
        {
            return reference;
        }

        object? value;
        try
        {
            value = Installed(parsed, ResolvedForEvaluation(referenced, false)!, DateTimeOffset.Now);
        }
        catch (Exception exception)
        {
            return Described(exception);
        }

        // A condition must produce a value that converts to a boolean.
        if (value is TagScriptPoint point) { value = point.Value; }
        else if (value is VariableScriptPoint variable) { value = variable.Value; }
        else if (value is ProcessChannelScriptPoint pc) { value = pc.Value; }
        // A null result passes validation, since a point may simply have no value yet.
        return value != null && ValueConversion.ToBool(value) == null
            ? (string)m_text["Condition_MustBeBool", value]
            : null;
    }

    public ExpressionEvaluation EvaluateCondition(string condition, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(condition))
        {
            return ExpressionEvaluation.Gap();
        }

        ParsedExpression parsed = Parsed(condition);
        if (parsed.Error != null
            || parsed.Program == null
            || parsed.Chains.Any(chain => chain.Root == LogicRoot.Alarms))
        {
            return ExpressionEvaluation.Gap();
        }

        List<(LogicAddress, LogicPointHandle)>? handles = ResolvedForEvaluation(
            Described(parsed),
            true);
        if (handles == null)
        {
            return ExpressionEvaluation.Gap();
        }

        object? raw;
        try
        {
            raw = Installed(parsed, handles, now);
        }
        catch
        {
            return ExpressionEvaluation.Gap();
        }

        if (raw is TagScriptPoint point) { raw = point.Value; }
        else if (raw is VariableScriptPoint variable) { raw = variable.Value; }
        else if (raw is AlarmDefinition alarm) { raw = alarm.IsActive; }
        else if (raw is ProcessChannelScriptPoint pc) { raw = pc.Value; }
        // A result that does not convert to a boolean yields no value instead of a default of
        // false.
        return ValueConversion.ToBool(raw) is not { } result
            ? ExpressionEvaluation.Gap()
            : ExpressionEvaluation.Ok(result);
    }

    private IReadOnlyList<LogicAddress> Described(ParsedExpression parsed)
    {
        var result = new List<LogicAddress>(parsed.Chains.Count);
        foreach (LogicPath chain in parsed.Chains)
        {
            LogicAddress address = chain.ResolveAddress(m_addressSpace);
            // Different chains can resolve to the same address, and each address is listed once.
            if (!result.Contains(address))
            {
                result.Add(address);
            }
        }
        return result;
    }

    /// <summary>
    /// Resolves every referenced address once and refreshes its point. In the validating pass a chain
    /// that cannot be followed ends the list early; in the evaluating pass a missing chain or a value
    /// that is not there yet refuses the evaluation.
    /// </summary>
    private List<(LogicAddress, LogicPointHandle)>? ResolvedForEvaluation(
        IReadOnlyList<LogicAddress> referenced,
        bool requireValue)
    {
        var result = new List<(LogicAddress, LogicPointHandle)>(referenced.Count);
        foreach (LogicAddress address in referenced)
        {
            LogicPointHandle? handle = m_addressSpace.Resolve(address);
            if (handle == null)
            {
                // In the validating pass a missing chain stops the list but keeps what resolved so
                // far, so a trial run can still report a script error.
                return requireValue ? null : result;
            }

            // Each point is refreshed right before it is installed so the script reads current
            // values.
            handle.Refresh();
            // In the evaluating pass a point that is not good or has no value refuses the whole
            // evaluation instead of running on partial data.
            if (requireValue && (!handle.Good() || handle.ReadValue() == null))
            {
                return null;
            }
            result.Add((address, handle));
        }
        return result;
    }

    /// <summary>
    /// Installs the resolved chains into a fresh engine and runs the compiled program.
    /// </summary>
    private static object? Installed(
        ParsedExpression parsed,
        List<(LogicAddress, LogicPointHandle)> handles,
        DateTimeOffset now)
    {
        // A fresh engine is created for every run of this cached expression, so top-level
        // declarations left by an earlier run never collide with the next one, and runs of one
        // expression share nothing but its prepared program.
        Engine engine = CreateEngine();
        // Roots are reinstalled on every run, so each evaluation sees the values refreshed
        // just before it rather than those left from an earlier run.
        Install(engine, parsed.Roots, handles, now);
        Prepared<Script> program = parsed.Program!.Value;
        return engine.Evaluate(program).ToObject();
    }

    private static Engine CreateEngine()
    {
        return new Engine(options => options
            .Strict()
            .TimeoutInterval(ScriptTimeout)
            .MaxStatements(MaxStatements)
            .LimitMemory(MaxMemoryBytes)
            .AddObjectConverter(LogicScriptHelpers.DateTimeOffsetConverter.Instance)
            .AddObjectConverter(LogicScriptHelpers.FloatConverter.Instance)
            .SetMemberAccessor(AccessMember));
    }

    /// <summary>
    /// Only the readable members of a point are visible to a script; every other member reads as
    /// undefined.
    /// </summary>
    private static JsValue? AccessMember(Engine engine, object target, string member)
    {
        // Returning null hands the member to the default interop lookup, while Undefined hides it;
        // any type not listed here, such as the nested scope objects, is left to the default
        // lookup.
        return target switch
        {
            TagScriptPoint => LogicScriptHelpers.TagMemberNames.Contains(member) ? null : JsValue.Undefined,
            VariableScriptPoint => LogicScriptHelpers.VariableMemberNames.Contains(member) ? null : JsValue.Undefined,
            AlarmDefinition => LogicScriptHelpers.AlarmMemberNames.Contains(member) ? null : JsValue.Undefined,
            ProcessChannelScriptPoint channel => channel.ReadSurface.Contains(member) ? null : JsValue.Undefined,
            _ => null,
        };
    }

    private static void Install(
        Engine engine,
        IReadOnlyList<LogicRoot> roots,
        List<(LogicAddress, LogicPointHandle)> handles,
        DateTimeOffset now)
    {
        var scopes = new Dictionary<LogicRoot, ExpandoObject>(roots.Count);
        // Every root the script names gets an object even when no chain under it resolved, so a
        // bare root reads as an empty object instead of an unknown identifier.
        foreach (LogicRoot root in roots)
        {
            scopes[root] = new ExpandoObject();
        }

        foreach ((LogicAddress address, LogicPointHandle handle) in handles)
        {
            if (!scopes.TryGetValue(address.Root, out ExpandoObject? scope))
            {
                scope = new ExpandoObject();
                scopes[address.Root] = scope;
            }

            IDictionary<string, object?> node = scope;
            // All segments but the last become nested objects; with segments A, B and C, the point
            // is stored at root.A.B.C.
            for (int index = 0; index < address.Segments.Count - 1; index++)
            {
                // A leaf point stored earlier under the same segment is replaced by a nested
                // object when a longer chain passes through it.
                if (!node.TryGetValue(address.Segments[index], out object? existing)
                    || existing is not ExpandoObject child)
                {
                    child = new ExpandoObject();
                    node[address.Segments[index]] = child;
                }
                node = child;
            }

            string member = address.Segments[address.Segments.Count - 1];
            // System.Now is the one leaf that carries the evaluation time instead of a point, so a
            // validating pass and an evaluating pass can supply different clocks.
            node[member] = address.Root == LogicRoot.System && member == "Now"
                ? (object)now
                : LogicScriptHelpers.CreateScriptPoint(handle);
        }

        foreach ((LogicRoot root, ExpandoObject scope) in scopes)
        {
            engine.SetValue(root.ToString(), scope);
        }
    }

    private static ExpressionEvaluation OutputType(object? raw, VariableDefinition variable)
    {
        if (raw is TagScriptPoint point) { raw = point.Value; }
        else if (raw is VariableScriptPoint scriptVariable) { raw = scriptVariable.Value; }
        else if (raw is AlarmDefinition alarm) { raw = alarm.IsActive; }
        else if (raw is ProcessChannelScriptPoint pc) { raw = pc.Value; }

        // NaN and infinities are treated as no value, both before and after coercion to the output
        // type.
        if (raw is double number && !double.IsFinite(number))
        {
            return ExpressionEvaluation.Gap();
        }

        // A null result or a coercion that fails leaves the variable with no value.
        object? output = raw == null ? null : variable.CoerceToOutputType(raw);
        if (output == null || (output is double coerced && !double.IsFinite(coerced)))
        {
            return ExpressionEvaluation.Gap();
        }

        return ExpressionEvaluation.Ok(output);
    }

    private ParsedExpression Parsed(string expression)
    {
        // Parsing is cached by expression text, so validating and then evaluating the same text
        // parses it once.
        return m_cache.GetOrCreate(expression, Parse);
    }

    /// <summary>
    /// Parses the expression once: a syntax error or a refused chain becomes a cached error result,
    /// otherwise the chains and roots it reads are kept beside the program prepared for Jint.
    /// </summary>
    private ParsedExpression Parse(string expression)
    {
        Script script;
        try
        {
            script = new Acornima.Parser().ParseScript(expression);
        }
        catch (Exception exception)
        {
            return ParsedExpression.WithError(m_text["Expression_Error", exception.Message]);
        }

        var (chains, roots, error) = ExtractChains(script);
        if (error != null)
        {
            return ParsedExpression.WithError(error);
        }

        try
        {
            return new ParsedExpression(Engine.PrepareScript(expression), chains, roots, null);
        }
        catch (Exception exception)
        {
            return ParsedExpression.WithError(m_text["Expression_Error", exception.Message]);
        }
    }

    /// <summary>
    /// Walks the syntax tree and collects every chain it reads and every root it names. An assignment,
    /// an update, a computed hop that is not a string literal or an incomplete chain is an error.
    /// </summary>
    private (List<LogicPath> Chains, List<LogicRoot> Roots, string? Error) ExtractChains(Script script)
    {
        var chains = new List<LogicPath>();
        var roots = new List<LogicRoot>();
        var visited = new HashSet<Node>();
        string? error = null;

        Visit(script);
        return (chains, roots, error);

        void Visit(Node node)
        {
            // Once an error is recorded the rest of the tree is skipped, so only the first problem
            // is reported.
            if (error != null)
            {
                return;
            }

            // Any assignment or increment is refused, so a script can never write back into a
            // point or variable.
            if (node is AssignmentExpression or UpdateExpression)
            {
                error = m_text["Expression_ReadOnly"];
                return;
            }

            if (node is Identifier identifier
                && Enum.TryParse(identifier.Name, false, out LogicRoot root)
                && !roots.Contains(root))
            {
                roots.Add(root);
            }

            // The visited set holds every inner hop of a chain already read, so a chain such as
            // Root.A.B is recorded once and never again as the shorter Root.A.
            if (node is MemberExpression member && !visited.Contains(member))
            {
                VisitMember(member);
                if (error != null)
                {
                    return;
                }
            }

            foreach (Node child in node.ChildNodes)
            {
                Visit(child);
            }
        }

        void VisitMember(MemberExpression member)
        {
            var hops = new List<MemberExpression>();
            Expression current = member;
            while (current is MemberExpression hop)
            {
                hops.Add(hop);
                current = hop.Object;
            }

            // A member chain that does not start at a known root, such as a method call on a local
            // value, is not an address and is left alone.
            if (current is not Identifier rootIdentifier
                || !Enum.TryParse(rootIdentifier.Name, false, out LogicRoot root))
            {
                return;
            }

            foreach (MemberExpression hop in hops)
            {
                visited.Add(hop);
            }

            // Hops are collected from the outermost expression inward, so reversing them puts the
            // segments in the order they are written.
            hops.Reverse();
            var segments = new List<string>();
            foreach (MemberExpression hop in hops)
            {
                // Only static names and string-literal keys are accepted, because a computed key
                // cannot be resolved to an address before the script runs.
                if (!hop.Computed && hop.Property is Identifier property)
                {
                    segments.Add(property.Name);
                    continue;
                }

                if (hop.Computed && hop.Property is Literal { Value: string key })
                {
                    segments.Add(key);
                    continue;
                }

                error = m_text["Expression_ComputedSegment", rootIdentifier.Name];
                return;
            }

            var path = new LogicPath(root, segments);
            if (!path.IsComplete)
            {
                error = m_text["Expression_IncompleteAddress", path.ToDottedString()];
                return;
            }

            // Chains are kept unique so each address is resolved and refreshed once per
            // evaluation.
            if (!chains.Contains(path))
            {
                chains.Add(path);
            }
        }
    }

    private sealed record ParsedExpression(
        Prepared<Script>? Program,
        IReadOnlyList<LogicPath> Chains,
        IReadOnlyList<LogicRoot> Roots,
        string? Error)
    {
        public static ParsedExpression WithError(string error)
        {
            return new ParsedExpression(null, Array.Empty<LogicPath>(), Array.Empty<LogicRoot>(), error);
        }
    }
}
