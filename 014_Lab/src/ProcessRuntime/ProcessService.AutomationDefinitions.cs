/*
 * Declares the automation-definition data shapes nested in ProcessService: an immutable context
 * bundle, value-typed entry records for commands, selections, metadata and returns, an equality
 * check between definitions, and a mutable per-tag write state.
 */
namespace ProcessRuntime;

using Admission;

using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

internal sealed partial class ProcessService :
    IProcessService,
    IRuntimeProcessLifecycle,
    IOccurrenceEpisodeReader,
    IOccurrenceWatcher,
    IAsyncDisposable
{
    private readonly partial record struct AutomationContext(
        ProcessModel Model,
        Unit Unit,
        UnitAutomation Automation,
        AutomationRuntime Runtime);
    private sealed partial class AutomationDefinition
    {
        /// <summary>
        /// Two definitions match only when every scalar setting is equal and each of the four
        /// collections holds equal elements in the same order, so reordering entries alone makes
        /// them differ.
        /// </summary>
        public bool MatchesDefinition(AutomationDefinition other) =>
            Id == other.Id
            && Enabled == other.Enabled
            && SelectionMode == other.SelectionMode
            && FixedProcedureId == other.FixedProcedureId
            && SelectorTagId == other.SelectorTagId
            && SelectorVariableId == other.SelectorVariableId
            && Commands.SequenceEqual(other.Commands)
            && Selections.SequenceEqual(other.Selections)
            && Metadata.SequenceEqual(other.Metadata)
            && Returns.SequenceEqual(other.Returns);
    }
    private readonly record struct CommandEntry(Guid Id, ProcessRunCommand Command, Guid? TagId, Guid? VariableId);
    private readonly record struct SelectionEntry(Guid Id, long Code, Guid ProcedureId);
    /// <summary>
    /// As a record struct, it compares FixedValue by string content and the optional tag and
    /// variable ids by value, so a null id matches only another null.
    /// </summary>
    private readonly record struct MetadataEntry(
        Guid Id,
        Guid ProcedureId,
        Guid MetadataFieldId,
        UnitAutomationMetadataSourceKind SourceKind,
        string FixedValue,
        Guid? TagId,
        Guid? VariableId);
    private readonly record struct ReturnEntry(Guid Id, UnitAutomationReturnKind Kind, Guid TagId);
    /// <summary>
    /// Unlike the entry records, this is a mutable class, so its properties can be updated in place
    /// between writes.
    /// </summary>
    private sealed class ReturnWriteState
    {
        public Guid TagId { get; set; }
        public string? TagName { get; set; }
        public object? LastValue { get; set; }
        public bool Healthy { get; set; }
        public string? Error { get; set; }
        public DateTimeOffset? WrittenAt { get; set; }
        public DateTimeOffset? NextAttemptAt { get; set; }
        public bool Pending { get; set; }
    }
}
