/*
 * Runs one fixed script, named Warm-up, through an ActionScriptRunner supplied by the caller. Run
 * hands the runner a writer that reports success for every write without touching anything, along
 * with the current UTC time. Space exposes a single FlowAddressSpace created once for the class.
 */
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

/// <summary>
/// Built-in warm-up task action.
/// </summary>
internal static partial class ActionScripts
{
    /// <summary>The built-in warm-up script.</summary>
    private const string Script =
        "if (Connector.Warm.Up.Flow.State() && typeof Process !== 'undefined') { Connector.Warm.Up.Flow.Write((Connector.Warm.Up.Flow.Value ?? 0) + 1); Connector.Warm.Up.Flow.WriteAndWait(Connector.Warm.Up.Flow.Value ?? 0, 100, true); }";

    /// <summary>
    /// Built once when the type initializes and reused by every Run call; only Name and Script are
    /// set.
    /// </summary>
    private static readonly ActionDefinition WarmUpDefinition = new()
    {
        Name = "Warm-up",
        Script = Script
    };

    /// <summary>Shared context surface for built-in actions.</summary>
    public static ILogicAddressSpace Space { get; } = new FlowAddressSpace();

    public static ActionRunResult Run(ActionScriptRunner runner) => runner.Run(WarmUpDefinition, NullActionContext.Instance, DateTimeOffset.UtcNow);

    /// <summary>
    /// Writer that reports every write as successful without performing it.
    /// </summary>
    private sealed class NullActionContext : ILogicWriter
    {
        /// <summary>
        /// The writer holds no state, so one shared instance serves every run.
        /// </summary>
        public static NullActionContext Instance { get; } = new();
        public LogicWriteOutcome Write(VariableDefinition variable, object? value) => LogicWriteOutcome.Success;
        public Task<LogicWriteOutcome> WriteAsync(Tag target, object? engineering) => Task.FromResult(LogicWriteOutcome.Success);
    }
}
