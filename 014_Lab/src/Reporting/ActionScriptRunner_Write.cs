/*
 * Builds the Jint engine for one run and the members scripts can reach on points. Write starts a
 * tag write through the scope's sink and records a failure only if the task has already finished.
 * WriteAndWait blocks on the write with the script's time budget paused. It records a failed write
 * and then either returns false or throws ScriptFailureException, as isContinue says.
 */
using Jint;
using Jint.Native;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

internal sealed partial class ActionScriptRunner
{
    private static Engine CreateEngine(ActionContext scope) =>
        new(options =>
        {
            options.Strict();
            // This is the same constraint object WriteAndWait pauses, so time spent blocked on a
            // device does not use up the script's budget.
            options.Constraint(scope.TimeLimit);
            options.MaxStatements(StatementLimit);
            options.LimitMemory(MemoryLimitBytes);
            options.AddObjectConverter(LogicScriptHelpers.DateTimeOffsetConverter.Instance);
            options.AddObjectConverter(LogicScriptHelpers.FloatConverter.Instance);
            // When the accessor returns null, from the default arm, Jint falls back to its normal
            // interop lookup for that member.
            options.SetMemberAccessor((engine, target, member) => CreateWriteSurface(engine, target, member, scope));
            options.Interop.TypeResolver = VariableTreeResolver;
        });

    // The Variables tree's own properties (Count, Keys, Values, IsReadOnly) are hidden from scripts, so
    // variables of those names are read and assigned through its indexer like any other.
    private static readonly Jint.Runtime.Interop.TypeResolver VariableTreeResolver = new()
    {
        MemberFilter = member => member is not System.Reflection.PropertyInfo { Name: not "Item" } property
            || !property.DeclaringType!.IsAssignableFrom(typeof(ScriptVariableDictionary)),
    };

    // A tag point offers its write verbs; a member outside a point's surface reads as undefined.
    private static JsValue CreateWriteSurface(Engine engine, object target, string member, ActionContext scope) => target switch
    {
        TagScriptPoint tag when member is WriteMethod
            => JsValue.FromObject(engine, new Action<object?>(value => Write(scope, tag.Tag, value))),
        TagScriptPoint tag when member == WriteAndWaitMethod
            => JsValue.FromObject(engine, new Func<object?, object?, object?, bool>(
                (value, timeout, isContinue) => WriteAndWait(scope, tag.Tag, value, timeout, isContinue))),
        TagScriptPoint when !LogicScriptHelpers.TagMemberNames.Contains(member) => JsValue.Undefined,
        VariableScriptPoint when !LogicScriptHelpers.VariableMemberNames.Contains(member) => JsValue.Undefined,
        AlarmDefinition when !LogicScriptHelpers.AlarmMemberNames.Contains(member) => JsValue.Undefined,
        ProcessChannelScriptPoint process when !process.ReadSurface.Contains(member) => JsValue.Undefined,
        _ => null!
    };

    /// <summary>
    /// A write that has not finished yet, or that faulted, records nothing here, and the script
    /// goes on without waiting.
    /// </summary>
    private static void Write(
        ActionContext scope,
        Tag tag,
        object? value)
    {
        System.Threading.Tasks.Task<LogicWriteOutcome> write = scope.Sink.WriteAsync(tag, value);
        if (!write.IsCompletedSuccessfully)
            return;

        // A successful or superseded outcome gives no failure.
        string? failure = WriteFailure(
            scope,
            TagName(tag),
            write.Result);
        if (failure is not null) scope.AddFailure(TagName(tag), failure);
    }

    private static bool WriteAndWait(ActionContext scope, Tag tag, object? value, object? timeout, object? isContinue)
    {
        // Both arguments are parsed before the write is sent, so a bad timeout or isContinue
        // throws and no write goes out.
        int? wait = ParseTimeout(scope, timeout);
        bool continues = ParseIsContinue(scope, isContinue);
        string name = TagName(tag);

        System.Threading.Tasks.Task<LogicWriteOutcome> write = scope.Sink.WriteAsync(tag, value);

        // The time spent waiting for the write does not count against the script's own time limit.
        scope.TimeLimit.Pause();
        bool written;
        try
        {
            // WaitAny returns 0 when the write finishes and -1 when the deadline passes; with a
            // timeout of 2000 it waits at most 2 seconds, and without one it waits until the write
            // settles.
            written = wait is { } milliseconds
                ? System.Threading.Tasks.Task.WaitAny(new System.Threading.Tasks.Task[] { write }, milliseconds) == 0
                : System.Threading.Tasks.Task.WaitAny(new System.Threading.Tasks.Task[] { write }) == 0;
        }
        finally
        {
            // Resuming in finally keeps the time limit from staying paused if the wait throws.
            scope.TimeLimit.Resume();
        }

        if (!written)
        {
            // Only a bounded wait can end without the write, so wait has a value here.
            string timedOut = scope.Text["Write_NotConfirmedInTime", name, wait!.Value];
            return Refused(scope, name, timedOut, continues, cause: null);
        }

        // Outcome turns a faulted task into a Failed outcome instead of throwing.
        LogicWriteOutcome result = Outcome(scope, name, write);
        if (result.Written) return true;

        // A superseded write is not added to the failures, but with continues false it still stops
        // the script.
        if (result.Status == LogicWriteStatus.Superseded)
        {
            string superseded = result.Reason ?? scope.Text["Write_Failed", name];
            if (!continues) throw new ScriptFailureException(superseded);

            return false;
        }

        string reason = Refusal(scope, name, result);
        return Refused(scope, name, reason, continues, cause: RefusalCause(result));
    }

    private static bool Refused(ActionContext scope, string name, string reason, bool continues, string? cause = null)
    {
        scope.AddFailure(name, reason);
        // Run unwraps this exception and reports its reason and cause as the run's error.
        if (!continues) throw new ScriptFailureException(reason, cause);

        return false;
    }

    /// <summary>The failure to record for a settled write, or null when it was written or superseded.</summary>
    private static string? WriteFailure(ActionContext scope, string name, LogicWriteOutcome outcome) =>
        !outcome.Written && outcome.Status != LogicWriteStatus.Superseded ? Refusal(scope, name, outcome) : null;

    /// <summary>
    /// DeviceRefused and NoResponse get fixed localized messages, and the device's own reason is
    /// passed on separately through RefusalCause.
    /// </summary>
    private static string Refusal(ActionContext scope, string name, LogicWriteOutcome outcome) => outcome.Status switch
    {
        LogicWriteStatus.DeviceRefused => scope.Text["Write_DeviceRefused", name].Value,
        LogicWriteStatus.NoResponse => scope.Text["Write_NoResponse", name].Value,
        _ => outcome.Reason ?? scope.Text["Write_Failed", name].Value
    };

    /// <summary>The device's own reason for a refused or unanswered write, otherwise null.</summary>
    private static string? RefusalCause(LogicWriteOutcome outcome) =>
        outcome.Status is LogicWriteStatus.DeviceRefused or LogicWriteStatus.NoResponse ? outcome.Reason : null;

    /// <summary>
    /// The outcome of a write that has settled; a faulted write becomes a communication failure.
    /// </summary>
    private static LogicWriteOutcome Outcome(ActionContext scope, string name, System.Threading.Tasks.Task<LogicWriteOutcome> write)
    {
        try
        {
            return write.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Whatever exception the task holds is replaced by a localized communication-failure
            // message.
            return new LogicWriteOutcome(LogicWriteStatus.Failed, scope.Text["Write_CommunicationFailed", name].Value, null);
        }
    }
}
