using Acornima.Ast;
using Jint;
using Jint.Runtime;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Reporting;

/// <summary>
/// Vets an <see cref="ActionDefinition"/> script — syntax, the addresses it reads, and every address it
/// assigns, each against the shared <see cref="ILogicAddressSpace"/> — and runs it within fixed time,
/// statement and memory limits.
/// </summary>
internal sealed partial class ActionScriptRunner
{
    /// <summary>
    /// Passed to Jint's MaxStatements; a script that executes more statements than this is stopped
    /// and reported with the statement-limit message.
    /// </summary>
    private const int StatementLimit = 100_000;

    /// <summary>
    /// Passed to Jint's LimitMemory; the message reports it in whole millions of bytes, so
    /// 4_000_000 shows as 4.
    /// </summary>
    private const long MemoryLimitBytes = 4_000_000;

    private const string WriteMethod = "Write";
    private const string WriteAndWaitMethod = "WriteAndWait";
    /// <summary>
    /// At most this many distinct script texts keep their parse result; the text itself is the
    /// cache key.
    /// </summary>
    private const int ParseCacheSize = 256;

    private readonly ILogicAddressSpace _addressSpace;
    private readonly IStringLocalizer<LogicStrings> _text;
    private readonly ILocalizationService? _localization;
    /// <summary>
    /// Shared by every runner in the process and guarded by WarmUpGate, so only the first public
    /// construction runs the warm-up.
    /// </summary>
    private static bool _warmedUp;
    private static readonly TimeSpan EvaluationTimeLimit = TimeSpan.FromMilliseconds(500);
    private static readonly object WarmUpGate = new();
    private readonly BoundedCache<ParsedScript> _parseCache = new(ParseCacheSize);

    private sealed record ParsedScript(
        Prepared<Script>? Program,
        IReadOnlyList<LogicPath> Reads,
        IReadOnlyList<LogicPath> Assignments,
        IReadOnlyList<LogicRoot> Roots,
        string? Error)
    {
        public static ParsedScript FromError(string error) => new(null, [], [], [], error);
    }

    public ActionScriptRunner(
        ILogicAddressSpace addressSpace,
        IStringLocalizer<LogicStrings> text,
        ILocalizationService? localization = null)
        : this(addressSpace, text, localization, warmUp: true)
    {
    }

    private ActionScriptRunner(
        ILogicAddressSpace addressSpace,
        IStringLocalizer<LogicStrings> text,
        ILocalizationService? localization,
        bool warmUp)
    {
        _addressSpace = addressSpace;
        _text = text;
        _localization = localization;
        if (!warmUp) return;

        // The first Jint run in a process pays a one-time cost; it is paid here against a throwaway run, once per
        // process.
        lock (WarmUpGate)
        {
            // Set before running the warm-up, so a warm-up that throws is still not attempted
            // again.
            if (_warmedUp) return;
            _warmedUp = true;
            RunWarmUp(_text);
        }
    }

    /// <summary>Runs the warm-up action on a runner that does not warm up itself.</summary>
    internal static ActionRunResult RunWarmUp(IStringLocalizer<LogicStrings> text) =>
        ActionScripts.Run(new ActionScriptRunner(ActionScripts.Space, text, localization: null, warmUp: false));

    /// <summary>
    /// Why a script is unacceptable, or <c>null</c> if it is acceptable.
    /// </summary>
    public string? Validate(ActionDefinition action)
    {
        // Blank scripts are rejected before parsing, so Parse never caches an empty or whitespace
        // text from this path.
        if (string.IsNullOrWhiteSpace(action.Script))
            return _text["Script_Required"];

        ParsedScript parsed = Parse(action.Script);
        if (parsed.Error is not null) return parsed.Error;

        foreach (var read in ResolveAll(parsed.Reads))
            if (_addressSpace.Resolve(read) is null)
                return _text["Script_NotFound", read.ToExpressionText()];

        // Runs only after every read has resolved, so the member check sees existing addresses
        // only.
        if (LogicScriptHelpers.FindMemberOnValueError(parsed.Reads, _addressSpace, _text) is { } memberError)
            return memberError;

        foreach (var write in parsed.Assignments)
        {
            LogicAddress resolved = write.ResolveAddress(_addressSpace);
            // A resolved address with a different segment count means the path named something
            // other than a variable, which a script may not assign.
            if (resolved.Segments.Count != write.Segments.Count)
                return _text["Script_AssignToVariable"];

            var target = _addressSpace.Resolve(resolved)?.Target as VariableDefinition;
            if (target is null)
                return _text["Script_NotFound", resolved.ToExpressionText()];
            // Expression variables may not be assigned, even when the address exists.
            if (target.Kind == VariableKind.Expression)
                return _text["Script_ExpressionVariable", resolved.ToExpressionText()];
        }

        return null;
    }

    /// <summary>
    /// The addresses <paramref name="script"/> reads and assigns. Empty for a blank or unparseable script.
    /// </summary>
    public IReadOnlyList<LogicAddress> CollectAddresses(string script)
    {
        if (string.IsNullOrWhiteSpace(script))
            return Array.Empty<LogicAddress>();

        ParsedScript parsed = Parse(script);
        if (parsed.Error is not null)
            return Array.Empty<LogicAddress>();

        return ResolveAll(parsed.Reads.Concat(parsed.Assignments).ToArray());
    }

    /// <summary>Runs the action's script once; a changed value is written through <paramref name="writer"/>.</summary>
    public ActionRunResult Run(ActionDefinition action, ILogicWriter writer, DateTimeOffset instant)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Validation runs on every call, so an action edited after an earlier check is vetted
        // again before it runs.
        if (Validate(action) is { } rejected)
            return ActionRunResult.Fail(rejected, stopwatch.Elapsed, null);

        // Validation has just succeeded, so the cached parse has no error and Program is set.
        ParsedScript parsed = Parse(action.Script!);
        IReadOnlyList<LogicAddress> reads = ResolveAll(parsed.Reads);

        // The context is created before the try block so that its failed writes can still be
        // reported when the run throws.
        var scope = new ActionContext(writer, new TimeBudgetConstraint(EvaluationTimeLimit), _text);
        try
        {
            Engine engine = CreateEngine(scope);
            BindGlobals(engine, parsed.Roots, reads, ResolveAll(parsed.Assignments), scope, instant);

            Prepared<Script> program = parsed.Program!.Value;
            engine.Execute(in program);

            return ActionRunResult.Ok(stopwatch.Elapsed, scope.FailedWrites);
        }
        catch (Exception ex)
        {
            // Writes that failed before the exception are kept, and any device cause carried by a
            // ScriptFailureException is surfaced.
            return ActionRunResult.Fail(ErrorMessage(ex, reads), stopwatch.Elapsed, scope.FailedWrites) with
            {
                Cause = Unwrap(ex)?.Cause
            };
        }
    }

    /// <summary>Resolves every path to its address, each address once.</summary>
    private IReadOnlyList<LogicAddress> ResolveAll(IReadOnlyList<LogicPath> reads)
    {
        var resolved = new List<LogicAddress>(reads.Count);
        foreach (var read in reads)
        {
            LogicAddress path = read.ResolveAddress(_addressSpace);
            // List.Contains is a linear scan, so this is quadratic, but it keeps the first-seen
            // order, which later binding relies on.
            if (!resolved.Contains(path)) resolved.Add(path);
        }

        return resolved;
    }

    private string ErrorMessage(Exception ex, IReadOnlyList<LogicAddress> reads)
    {
        // An expected script failure takes precedence over every other reading of the exception,
        // including its inner exceptions.
        if (FailureMessage(ex) is { } known) return known;
        if (LooksLikeCallableClass(ex, reads)) return _text["Script_ProcessCommandCall"];

        // These map the engine's own limit exceptions to localized text; any other message is
        // passed through, and a blank one becomes Script_PointNeedsValue.
        return ex switch
        {
            TimeoutException => _text["Script_TimeLimit", EvaluationTimeLimit.TotalMilliseconds.ToString("0")],
            StatementsCountOverflowException => StatementLimitMessage(_text, _localization),
            MemoryLimitExceededException => _text["Script_MemoryLimit", MemoryLimitBytes / 1_000_000],
            _ => string.IsNullOrWhiteSpace(ex.Message) ? _text["Script_PointNeedsValue"] : ex.Message
        };
    }

    /// <summary>The statement-limit message, naming the engine's fixed budget in the operator's number format.</summary>
    internal static string StatementLimitMessage(
        IStringLocalizer<LogicStrings> text,
        ILocalizationService? localization) =>
        text["Script_StatementLimit", ScalarReadout.Number(StatementLimit, 0, localization)];

    private static string? FailureMessage(Exception ex) => Unwrap(ex)?.Message;

    /// <summary>The expected script failure, if one is nested in <paramref name="ex"/>.</summary>
    private static ScriptFailureException? Unwrap(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
            if (current is ScriptFailureException known) return known;

        return null;
    }

    /// <summary>Whether the script reads a Process command and failed the way calling it fails.</summary>
    private static bool LooksLikeCallableClass(Exception ex, IReadOnlyList<LogicAddress> reads) =>
        reads.Any(read => read.Root == LogicRoot.Process && IsCommandPath(read.Segments)) &&
        (ex.Message.Contains("not a function", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("invoke functions", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("not callable", StringComparison.OrdinalIgnoreCase));
}
