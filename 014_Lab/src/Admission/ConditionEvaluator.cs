/*
 * Checks and runs user-written JavaScript conditions over channel values using the Jint engine.
 * Each condition string is analyzed and prepared once and held in a bounded cache, together with
 * an engine that is created on first use and then reused, under a per-condition lock, by later
 * evaluations of the same string. Validation rejects repeated or unknown channel identifiers, then
 * trial-runs the condition with type-based default values so that runtime failures and non-boolean
 * results show up before real use. CheckProcedure applies this to each armed occurrence of a
 * procedure and, when the procedure has a datalog, also refuses conditions that read channels the
 * datalog does not record. Syntax and runtime failures are caught and returned as error values.
 */
using Jint;

namespace Admission;
internal static class ConditionEvaluator {
    /// <summary>
    /// Engine limits applied in CreateEngine: a run stops after 500 ms, 5000 statements or 16 MiB
    /// (16,777,216 bytes) of memory, and the resulting exception becomes an EvaluationFailed error.
    /// </summary>
    private static readonly System.TimeSpan EvaluationTimeout = System.TimeSpan.FromMilliseconds(500L);
    private const int MaxStatementCount = 5000;
    private const long MemoryLimitBytes = 16777216L;
    private const int CacheCapacity = 256;
    /// <summary>
    /// Keyed by the exact condition text, with room for 256 entries. ParseCondition also returns a
    /// ParsedCondition on failure, so error results are held the same way as prepared programs.
    /// </summary>
    private static readonly global::Reporting.BoundedCache<ConditionEvaluator.ParsedCondition>
        ParsedConditions = new global::Reporting.BoundedCache<ConditionEvaluator.ParsedCondition>(CacheCapacity);

    /// <summary>
    /// A channel as a condition sees it: its sanitized identifier, and its data type, which picks
    /// the default value used for trial evaluation.
    /// </summary>
    internal readonly record struct KnownChannel(
        string Identifier,
        Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType DataType);

    /// <summary>
    /// Either Value holds the boolean outcome and Error is null, or Error is set and Value is null.
    /// </summary>
    internal readonly record struct EvaluationResult(
        bool? Value,
        Lab.Desktop.Application.Services.Process.OccurrenceConditionError Error)
    {
        public static ConditionEvaluator.EvaluationResult FromValue(bool value)
            => new ConditionEvaluator.EvaluationResult(value, null);

        public static ConditionEvaluator.EvaluationResult FromError(Lab.Desktop.Application.Services.Process.OccurrenceConditionError error)
            => new ConditionEvaluator.EvaluationResult(default, error);
    }

    /// <summary>
    /// Builds the known channel list from every channel in the model, turning each name into the
    /// identifier form that conditions use, and validates the occurrence's condition against it.
    /// Returns null when the condition is valid.
    /// </summary>
    public static Lab.Desktop.Application.Services.Process.OccurrenceConditionError ValidateOccurrence(
        Lab.Desktop.Domain.Features.Process.Definitions.OccurrenceDefinition occurrence,
        Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model)
    {
        global::System.ArgumentNullException.ThrowIfNull(occurrence, "occurrence");
        global::System.ArgumentNullException.ThrowIfNull(model, "model");
        return ValidateCondition(
            occurrence.Condition,
            model.Channels.Select(channel => new ConditionEvaluator.KnownChannel(
                Lab.Desktop.Domain.Features.Process.Definitions.ChannelIdentifiers.Sanitize(channel.Name),
                channel.DataType)));
    }

    /// <summary>
    /// Returns the first refusal found, or null when every armed occurrence passes. For each
    /// occurrence, validity is checked before datalog coverage, so a condition that fails to parse
    /// is reported as invalid rather than as watching an unrecorded channel.
    /// </summary>
    public static Lab.Desktop.Domain.Features.Process.Definitions.ProcedureRefusal CheckProcedure(
        Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model,
        Lab.Desktop.Domain.Features.Process.Definitions.Procedure procedure)
    {
        global::System.ArgumentNullException.ThrowIfNull(model, "model");
        global::System.ArgumentNullException.ThrowIfNull(procedure, "procedure");
        // Null when the procedure has no datalog, which turns off the recorded-channel check
        // below.
        global::System.Collections.Generic.HashSet<string>? datalogChannels = GetDatalogChannelNames(model, procedure);
        foreach (global::Lab.Desktop.Domain.Features.Process.Definitions.OccurrenceDefinition occurrence in model.ArmedOccurrences(procedure))
        {
            global::Lab.Desktop.Application.Services.Process.OccurrenceConditionError? error = ValidateOccurrence(occurrence, model);
            if (error is not null)
                return global::Lab.Desktop.Domain.Features.Process.Definitions.ProcedureRefusal.For(
                    global::Lab.Desktop.Domain.Features.Process.Primitives.ProcedureRefusalReason.OccurrenceConditionInvalid,
                    occurrence.Name,
                    error);
            if (datalogChannels is { } channels)
            {
                // Comparison is ordinal against sanitized names, so a referenced name must match a
                // datalog channel's identifier exactly. The refusal reports the first unlisted
                // name in the form given by ChannelIdentifiers.Reference.
                string? unlisted = ChannelExpressions.GetChannelNames(occurrence.Condition)
                    .FirstOrDefault(name => !channels.Contains(name));
                if (unlisted is { })
                    return global::Lab.Desktop.Domain.Features.Process.Definitions.ProcedureRefusal.For(
                        global::Lab.Desktop.Domain.Features.Process.Primitives.ProcedureRefusalReason.OccurrenceWatchesUnrecordedChannel,
                        occurrence.Name,
                        global::Lab.Desktop.Domain.Features.Process.Definitions.ChannelIdentifiers.Reference(unlisted));
            }
        }

        return null;
    }

    private static global::System.Collections.Generic.HashSet<string>? GetDatalogChannelNames(
        Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model,
        Lab.Desktop.Domain.Features.Process.Definitions.Procedure procedure)
    {
        global::Lab.Desktop.Domain.Features.Process.Definitions.Datalog? datalog = model.FindDatalog(procedure.DatalogId);

        if (datalog is null)
            return null;

        // Datalog entries whose channel id no longer resolves are dropped by OfType instead of
        // failing the lookup.
        return new global::System.Collections.Generic.HashSet<string>(
            datalog.OrderedChannels
                .Select(datalogChannel => model.FindChannel(datalogChannel.ChannelId))
                .OfType<global::Lab.Desktop.Domain.Features.Process.Definitions.ProcessChannel>()
                .Select(channel => global::Lab.Desktop.Domain.Features.Process.Definitions.ChannelIdentifiers.Sanitize(channel.Name)),
            global::System.StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns the first error: repeated identifiers, then
    /// analysis or parse errors, then references to unknown channels, then a trial evaluation with
    /// default values. Null means the condition is usable.
    /// </summary>
    public static Lab.Desktop.Application.Services.Process.OccurrenceConditionError? ValidateCondition(
        string condition,
        global::System.Collections.Generic.IEnumerable<ConditionEvaluator.KnownChannel> knownChannels)
    {
        global::System.ArgumentNullException.ThrowIfNull(condition, "condition");
        global::System.ArgumentNullException.ThrowIfNull(knownChannels, "knownChannels");
        // Materialized once because the channels are enumerated three more times below.
        ConditionEvaluator.KnownChannel[] channels = knownChannels.ToArray();

        // Grouping ignores case, so "Temp" and "temp" count as repeated even though the lookups
        // below are ordinal. This also ensures the ordinal ToDictionary below never meets a
        // duplicate key.
        global::System.Linq.IGrouping<string, ConditionEvaluator.KnownChannel>? duplicate =
            channels
                .GroupBy(channel => channel.Identifier, global::System.StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Skip(1).Any());

        if (duplicate is { } repeated)
            return new global::Lab.Desktop.Application.Services.Process.OccurrenceConditionError(
                global::Lab.Desktop.Application.Services.Process.OccurrenceConditionErrorReason.ChannelIdentifierRepeated,
                global::Lab.Desktop.Domain.Features.Process.Definitions.ChannelIdentifiers.Reference(repeated.Key));

        ConditionEvaluator.ParsedCondition parsed = GetParsedCondition(condition);

        if (parsed.Error is { } parseError)
            return parseError;

        global::System.Collections.Generic.HashSet<string> knownIdentifiers =
            channels
                .Select(channel => channel.Identifier)
                .ToHashSet(global::System.StringComparer.Ordinal);

        // Only the first unknown reference is reported, in the order the analysis listed them.
        string? unknown = parsed.References.FirstOrDefault(reference => !knownIdentifiers.Contains(reference));

        if (unknown is { } unknownReference)
            return new global::Lab.Desktop.Application.Services.Process.OccurrenceConditionError(
                global::Lab.Desktop.Application.Services.Process.OccurrenceConditionErrorReason.UnknownChannel,
                unknownReference);

        // Each channel gets a default value of its type, e.g. false for a Bool channel and 0L for
        // an Integer channel, so the trial run exercises the condition without real data.
        global::System.Collections.Generic.Dictionary<string, object> defaultValues =
            channels.ToDictionary(
                channel => channel.Identifier,
                channel => GetDefaultValue(channel.DataType),
                global::System.StringComparer.Ordinal);

        // Only the error is kept. A condition that throws or yields a non-boolean under these
        // defaults fails validation, and the boolean it produces is discarded.
        return EvaluateParsed(
                parsed,
                (global::System.Collections.Generic.IReadOnlyDictionary<string, object>)defaultValues)
            .Error;
    }

    /// <summary>
    /// The condition is parsed on first use or taken from the cache. Channel keys are not checked
    /// against the condition's references here.
    /// </summary>
    public static ConditionEvaluator.EvaluationResult EvaluateCondition(
        string condition,
        global::System.Collections.Generic.IReadOnlyDictionary<string, object> channelValues)
    {
        global::System.ArgumentNullException.ThrowIfNull(condition, "condition");
        global::System.ArgumentNullException.ThrowIfNull(channelValues, "channelValues");

        return EvaluateParsed(GetParsedCondition(condition), channelValues);
    }

    /// <summary>
    /// Yields the distinct channel names the condition references, or an empty list if analysis or
    /// parsing failed.
    /// </summary>
    public static global::System.Collections.Generic.IReadOnlyList<string> GetConditionReferences(string condition)
        => GetParsedCondition(condition).References;

    private static ConditionEvaluator.EvaluationResult EvaluateParsed(
        ConditionEvaluator.ParsedCondition parsed,
        global::System.Collections.Generic.IReadOnlyDictionary<string, object> channelValues)
    {
        // A cached parse error is returned unchanged; a missing program with no error becomes
        // NotPrepared.
        if (parsed.Error is { } || parsed.Program is not { } program)
            return ConditionEvaluator.EvaluationResult.FromError(
                parsed.Error
                    ?? new global::Lab.Desktop.Application.Services.Process.OccurrenceConditionError(
                        global::Lab.Desktop.Application.Services.Process.OccurrenceConditionErrorReason.NotPrepared,
                        null));
        try
        {
            // The engine and its Channels object belong to this cached condition and are shared by
            // every caller of the same text, so binding and evaluating must happen together under
            // the lock.
            lock (parsed.EngineGate)
            {
                // Created on the first evaluation and reused afterwards, so each call does not
                // have to build an engine.
                if (parsed.Engine is null)
                {
                    (global::Jint.Engine engine, global::Jint.Native.Object.ObjectInstance channels) created = CreateEngine();
                    parsed.Channels = created.channels;
                    parsed.Engine = created.engine;
                }

                global::Jint.Engine currentEngine = parsed.Engine;

                BindChannels(currentEngine, parsed, channelValues);
                global::Jint.Native.JsValue result = currentEngine.Evaluate(program);

                // Only a JavaScript boolean counts. A number such as 1, or a string, is reported
                // as NotBoolean with its JavaScript type name, e.g. Number.
                if (result.ToObject() is bool value)
                    return ConditionEvaluator.EvaluationResult.FromValue(value);
                return ConditionEvaluator.EvaluationResult.FromError(
                    new global::Lab.Desktop.Application.Services.Process.OccurrenceConditionError(
                        global::Lab.Desktop.Application.Services.Process.OccurrenceConditionErrorReason.NotBoolean,
                        result.Type.ToString()));
            }
        }
        catch (global::System.Exception ex)
        {
            // Timeouts, limit breaches and script errors all end up here; only the first line of
            // the message is kept.
            return ConditionEvaluator.EvaluationResult.FromError(
                new global::Lab.Desktop.Application.Services.Process.OccurrenceConditionError(
                    global::Lab.Desktop.Application.Services.Process.OccurrenceConditionErrorReason.EvaluationFailed,
                    GetFirstLine(ex.Message)));
        }
    }

    /// <summary>
    /// Builds a restricted engine with strict mode, the time, statement and memory limits, and no
    /// compiling of code from strings through eval or Function.
    /// </summary>
    private static (global::Jint.Engine, global::Jint.Native.Object.ObjectInstance) CreateEngine()
    {
        global::Jint.Engine engine = new global::Jint.Engine(
            options => options
                .Strict(true)
                .TimeoutInterval(ConditionEvaluator.EvaluationTimeout)
                .MaxStatements(MaxStatementCount)
                .LimitMemory(MemoryLimitBytes)
                .DisableStringCompilation(true));

        global::Jint.Native.Object.ObjectInstance objectConstructor = engine.GetValue("Object").AsObject();

        // Object.create(null) gives Channels no prototype, so names such as toString or
        // constructor are not inherited and read as undefined unless bound.
        global::Jint.Native.Object.ObjectInstance channels =
            engine.Call(
                    objectConstructor.Get("create"),
                    objectConstructor,
                    new global::Jint.Native.JsValue[] { global::Jint.Native.JsValue.Null })
                .AsObject();

        engine.SetValue("Channels", channels);

        // Makes the global Channels binding non-writable and non-configurable, so a script cannot
        // replace or delete it.
        engine.Execute("Object.defineProperty(globalThis, 'Channels', { writable: false, configurable: false });");

        return (engine, channels);
    }

    /// <summary>
    /// Copies the given values onto Channels, then freezes it so the script cannot change them
    /// during evaluation.
    /// </summary>
    private static void BindChannels(
        global::Jint.Engine engine,
        ConditionEvaluator.ParsedCondition parsed,
        global::System.Collections.Generic.IReadOnlyDictionary<string, object> channelValues)
    {
        global::Jint.Native.Object.ObjectInstance channels = parsed.Channels;

        // Names bound on the previous call but absent now are set to undefined, so a value from an
        // earlier evaluation never carries over into this one.
        foreach (string identifier in parsed.BoundIdentifiers)
            if (!channelValues.ContainsKey(identifier))
                channels.FastSetDataProperty(identifier, global::Jint.Native.JsValue.Undefined);

        parsed.BoundIdentifiers.Clear();

        foreach (global::System.Collections.Generic.KeyValuePair<string, object> pair in channelValues)
        {
            string identifier = pair.Key;
            object? value = pair.Value;

            // A null value becomes JavaScript null; any other value is converted by Jint.
            channels.FastSetDataProperty(
                identifier,
                value is null
                    ? global::Jint.Native.JsValue.Null
                    : global::Jint.Native.JsValue.FromObject(engine, value));

            parsed.BoundIdentifiers.Add(identifier);
        }

        global::Jint.Native.Object.ObjectInstance objectConstructor = engine.GetValue("Object").AsObject();

        engine.Call(
            objectConstructor.Get("freeze"),
            objectConstructor,
            new global::Jint.Native.JsValue[] { channels });
    }

    private static ConditionEvaluator.ParsedCondition GetParsedCondition(string condition)
        => ConditionEvaluator.ParsedConditions.GetOrCreate(condition, ParseCondition);

    /// <summary>
    /// ChannelExpressions analysis runs first, and its error takes precedence. Only then does Jint
    /// parse the script, and a parse exception becomes a SyntaxError holding the first line of the
    /// message.
    /// </summary>
    private static ConditionEvaluator.ParsedCondition ParseCondition(string condition)
    {
        ChannelExpressions.AnalysisResult analysis = ChannelExpressions.Analyze(condition);

        if (analysis.Error is { } analysisError)
            return ConditionEvaluator.ParsedCondition.FromError(analysisError);
        try
        {
            global::System.Nullable<global::Jint.Prepared<Acornima.Ast.Script>> program =
                global::Jint.Engine.PrepareScript(condition);

            return new ConditionEvaluator.ParsedCondition(
                program,
                [.. analysis.References
                    .Select(reference => reference.Name)
                    .Distinct(global::System.StringComparer.Ordinal)],
                null);
        }
        catch (global::System.Exception ex)
        {
            return ConditionEvaluator.ParsedCondition.FromError(
                new global::Lab.Desktop.Application.Services.Process.OccurrenceConditionError(
                    global::Lab.Desktop.Application.Services.Process.OccurrenceConditionErrorReason.SyntaxError,
                    GetFirstLine(ex.Message)));
        }
    }

    /// <summary>
    /// Used only for trial evaluation in ValidateCondition. Image, Icon and Color are treated as
    /// strings, DateTime as the Unix epoch, and any other type as 0.0.
    /// </summary>
    private static object GetDefaultValue(Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType dataType)
        => dataType switch
        {
            Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Bool => false,
            Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Integer => 0L,
            Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real => 0D,
            Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.String => string.Empty,
            Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.DateTime => global::System.DateTime.UnixEpoch,
            Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Image
                or Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Icon
                or Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Color => string.Empty,
            _ => 0d
        };

    /// <summary>
    /// "Line one\r\nLine two" yields "Line one"; an empty message, or one with only line breaks,
    /// yields the fallback text.
    /// </summary>
    private static string GetFirstLine(string message)
        => message
               .Split(new[] { '\r', '\n' }, global::System.StringSplitOptions.RemoveEmptyEntries)
               .FirstOrDefault()
           ?? "Unknown JavaScript error.";

    /// <summary>
    /// Holds the prepared program, distinct references and parse error for one condition text, plus
    /// the mutable engine state guarded by EngineGate.
    /// </summary>
    private sealed record ParsedCondition(
        global::System.Nullable<global::Jint.Prepared<Acornima.Ast.Script>> Program,
        global::System.Collections.Generic.IReadOnlyList<string> References,
        Lab.Desktop.Application.Services.Process.OccurrenceConditionError Error)
    {
        public static ConditionEvaluator.ParsedCondition FromError(Lab.Desktop.Application.Services.Process.OccurrenceConditionError error)
            => new ConditionEvaluator.ParsedCondition(default, global::System.Array.Empty<string>(), error);

        public object EngineGate { get; } = new object();

        /// <summary>
        /// Engine and Channels stay null until the first evaluation sets them under EngineGate.
        /// </summary>
        public global::Jint.Engine Engine { get; set; }

        public global::Jint.Native.Object.ObjectInstance Channels { get; set; }

        /// <summary>
        /// Identifiers bound on the last evaluation, used to clear stale values on the next one.
        /// </summary>
        public global::System.Collections.Generic.HashSet<string> BoundIdentifiers { get; } =
            new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal);
    }
}
