/*
 * Builds the fixed name and type tables for the address space's points, the readers behind its
 * System, Server, channel, staged-field and last-run points, and the small browser classes that
 * turn one browse level's items into nodes. Each browser is handed its parent address and appends
 * one segment per child. Readers are returned as delegates and wrapped in a LogicPointHandle, so
 * every read goes back to the live service, console or snapshot instead of holding a copied value.
 * The static constructor fills every name table once, before any instance of the space can browse
 * them.
 */
using Admission;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Reporting;

/// <summary>
/// The fixed point names of the address space, the node builders its browse levels use, and the
/// readers behind the System, Server, channel and last-run points.
/// </summary>
internal sealed partial class LogicAddressSpace
{
    /// <summary>
    /// Runs once per type. AllMetricNames copies MetricNames and QuantityNames, so it has to be
    /// assigned after both of them.
    /// </summary>
    static LogicAddressSpace()
    {
        // Name and data type pairs for the time points, in browse order, for example Uptime as a
        // Real number of seconds.
        TimePointDefinitions =
        [
            ("Now", ApplicationDataType.DateTime), ("StartTime", ApplicationDataType.DateTime),
            ("Uptime", ApplicationDataType.Real), ("Version", ApplicationDataType.String),
        ];
        // The names ResolveStatusPoint answers, in browse order.
        StatusPointDefinitions =
        [
            ("Status", ApplicationDataType.String), ("Running", ApplicationDataType.Bool), ("Busy", ApplicationDataType.Bool),
            ("Verdict", ApplicationDataType.String), ("Mode", ApplicationDataType.String), ("ActiveProcedure", ApplicationDataType.String),
            ("SegmentIndex", ApplicationDataType.Integer), ("CycleIndex", ApplicationDataType.Integer), ("CycleCount", ApplicationDataType.Integer),
            ("Cycle", ApplicationDataType.String), ("FailedCycles", ApplicationDataType.Integer), ("SamplesEvaluated", ApplicationDataType.Integer),
            ("SamplesOut", ApplicationDataType.Integer), ("SamplesUnavailable", ApplicationDataType.Integer), ("SamplesInvalid", ApplicationDataType.Integer),
            ("Elapsed", ApplicationDataType.Real), ("StartedAt", ApplicationDataType.DateTime),
        ];
        // "Comment" first, then every run command the console knows.
        CommandNames = ["Comment", .. Enum.GetNames<ProcessRunCommand>()];
        // One window per ProductivityPeriod member, in the order Enum.GetNames returns them.
        WindowNames = Enum.GetNames<ProductivityPeriod>();
        // The three export sections, in this order.
        ExportSectionNames = [SummaryFolder, OutputsFolder, ProceduresFolder];
        // Ten names: percentages, a typical time in seconds, and outcome counts.
        MetricNames = ["ProductivityPercent", "YieldPercent", "TypicalElapsedSeconds", "Finalized", "OK", "NOK", "Indeterminate", "Unclassified", "Aborted", "Failed"];
        QuantityNames = ["Quantity", "RatePerHour"];
        // Twelve names: the ten metrics first, then Quantity and RatePerHour.
        AllMetricNames = [.. MetricNames, .. QuantityNames];
        // These names match the cases of ResolveRunSnapshotReader one for one, so every listed
        // point has a reader that returns a value.
        LastRunPointDefinitions =
        [
            ("Procedure", ApplicationDataType.String), ("Status", ApplicationDataType.String), ("Verdict", ApplicationDataType.String),
            ("StartedAt", ApplicationDataType.DateTime), ("FinishedAt", ApplicationDataType.DateTime), ("Elapsed", ApplicationDataType.Real),
            ("CycleCount", ApplicationDataType.Integer), ("FailedCycles", ApplicationDataType.Integer),
        ];
        // These names match the cases of ReadCriterionValue one for one.
        CriterionPointDefinitions =
        [
            ("Outcome", ApplicationDataType.String), ("Passed", ApplicationDataType.Bool), ("Value", ApplicationDataType.Real),
            ("MinValue", ApplicationDataType.Real), ("MaxValue", ApplicationDataType.Real), ("Limits", ApplicationDataType.String),
            ("WorstExcursion", ApplicationDataType.Real), ("JudgedCycles", ApplicationDataType.Integer), ("FailedCycles", ApplicationDataType.Integer),
        ];
    }

    // System and Server points ////////////////////////////////////////////////////////////////

    private object? StartTimestampValue() => processStartTime;

    /// <summary>
    /// Recomputed on every read from the process start time. A process started 90 seconds ago reads
    /// 90.0.
    /// </summary>
    private object? UptimeSeconds() => (DateTimeOffset.Now - processStartTime).TotalSeconds;

    private object? VersionValue() => applicationVersion;

    /// <summary>
    /// A boxed value for a point reader. The bool form below returns the same flag, typed for
    /// delegates that need a bool.
    /// </summary>
    private object? IsServerRunningValue() => communicationService.IsServerRunning;

    private bool IsServerRunning() => communicationService.IsServerRunning;

    private object? StartedAtValue() => communicationService.StartedAt;

    private bool HasStartTime() => communicationService.StartedAt is not null;

    /// <summary>
    /// Null until the server has a start time. Once StartedAt is set it keeps counting whether or
    /// not the server is running, while HasUptime also requires IsServerRunning.
    /// </summary>
    private object? UptimeSecondsOrNull() =>
        communicationService.StartedAt is { } started ? (DateTimeOffset.Now - started).TotalSeconds : null;

    private bool HasUptime() => communicationService.IsServerRunning && communicationService.StartedAt is not null;

    /// <summary>
    /// Widened to long, as the other Integer points are (CycleCount, FailedCycles, JudgedCycles).
    /// </summary>
    private object? SessionCount() => (long)communicationService.Sessions.Count;

    // Folders /////////////////////////////////////////////////////////////////////////////////

    /// <summary>A folder opens when it holds a sub-folder or an item of its section.</summary>
    private static bool IsLeafFolder<TItem>(IReadOnlyList<LogicFolder> folders, LogicSection section, IReadOnlyList<TItem> items, Func<TItem, Guid?> folderSelector, Guid folderId) =>
        LogicFolderPath.ChildrenOf(folders, section, folderId).Any() || items.Any(item => folderSelector(item) == folderId);

    // Process channels ////////////////////////////////////////////////////////////////////////

    /// <summary>The bound source's value at the channel's data type; null without a source.</summary>
    private static object? CurrentValue(object? source, ApplicationDataType type)
    {
        // A Tag or a VariableDefinition gives its value. Any other source, including null, gives
        // null, which still passes through the conversion below.
        var value = source switch
        {
            Tag tag => tag.Value,
            VariableDefinition variable => variable.Value,
            _ => null,
        };
        // Converts to the channel's declared type. String and any type not listed fall through to
        // ToText.
        return type switch
        {
            ApplicationDataType.Bool => ValueConversion.ToBool(value),
            ApplicationDataType.Integer => ValueConversion.ToInteger(value),
            ApplicationDataType.Real => ValueConversion.ToReal(value),
            ApplicationDataType.DateTime => ValueConversion.ToDateTime(value),
            _ => ValueConversion.ToText(value),
        };
    }

    /// <summary>The refresh of a tag-bound channel point: the tag is read again from its device.</summary>
    private void WriteTag(Tag tag, ProcessChannelScriptPoint point, string channelName) => communicationService.RefreshTag(tag);

    /// <summary>
    /// A numeric metadata field staged for the next run: an operator's staged text wins, otherwise
    /// the counter's next value for the scope.
    /// </summary>
    private string StagedMetadataScopeValue(IProcessRunConsole console, Guid unitId, MetadataField field, string scopeKey)
    {
        // Staged text wins only when it is non-blank. An empty or whitespace-only entry falls
        // through to the counter.
        if (console.Staged(unitId).Fields.TryGetValue(field.Name, out var staged) && !string.IsNullOrWhiteSpace(staged))
            return staged;
        // The counter's next value in invariant culture, so 1042 becomes "1042" whatever the
        // locale. With no process or no counter state for this field and scope, the result is an
        // empty string.
        return ProcessOrNull?.FindMetadataCounterState(field.Id, scopeKey)?.NextValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
            ?? string.Empty;
    }

    /// <summary>A metadata field of the procedure staged on the unit the address names.</summary>
    private LogicPointHandle? CreatePointHandle(LogicAddress address)
    {
        var console = ConsoleOrNull;
        // Returns no handle when there is no console or when the address does not resolve to a
        // model and a unit.
        if (console == null || ResolveUnitContext(address) is not var (model, unit)) return null;
        // The fifth address segment names the metadata field within the model.
        var field = ProcessTagAddresses.FindMetadataField(model, address.Segments[4]);
        if (field == null) return null;
        // Only the unit's id is kept, and the closures below read the staged fields through it on
        // every call.
        var unitId = unit.Id;
        // The reader returns the currently staged text, or an empty string when nothing is staged
        // for the field. The second delegate always reports true.
        return new LogicPointHandle(new ProcessStagedFieldTarget(unitId, field.Name),
            () => console.Staged(unitId).Fields.GetValueOrDefault(field.Name, string.Empty), () => true, null);
    }

    // Last run ////////////////////////////////////////////////////////////////////////////////

    private static LogicPointHandle CreateHandleFromProcess(IProcessService service, Guid unitId, Func<LastRunSnapshot, object?> read) => new(
        null,
        () => service.FindLastRun(unitId) is { } snapshot ? read(snapshot) : null,
        () => service.FindLastRun(unitId) is not null,
        null);

    /// <summary>
    /// Unknown names get a reader that returns null instead of throwing. Elapsed is null when the
    /// snapshot has no duration, and otherwise is a count of seconds.
    /// </summary>
    private static Func<LastRunSnapshot, object?> ResolveRunSnapshotReader(string name) => name switch
    {
        "Procedure" => snapshot => snapshot.Procedure,
        "Status" => snapshot => snapshot.Status.ToString(),
        "Verdict" => snapshot => snapshot.Verdict.ToString(),
        "StartedAt" => snapshot => snapshot.StartedAt,
        "FinishedAt" => snapshot => snapshot.FinishedAt,
        "Elapsed" => snapshot => snapshot.Elapsed?.TotalSeconds,
        "CycleCount" => snapshot => (long)snapshot.CycleCount,
        "FailedCycles" => snapshot => (long)snapshot.FailedCycles,
        _ => _ => null,
    };

    /// <summary>
    /// Counts are widened to long. An unknown field name reads null.
    /// </summary>
    private static object? ReadCriterionValue(RunCriterionAggregate aggregate, string field) => field switch
    {
        "Outcome" => aggregate.Outcome.ToString(),
        "Passed" => aggregate.Passed,
        "Value" => aggregate.Value,
        "MinValue" => aggregate.MinValue,
        "MaxValue" => aggregate.MaxValue,
        "Limits" => aggregate.Limits,
        "WorstExcursion" => aggregate.WorstExcursion,
        "JudgedCycles" => (long)aggregate.JudgedCycles,
        "FailedCycles" => (long)aggregate.FailedCycles,
        _ => null,
    };

    // Node builders ///////////////////////////////////////////////////////////////////////////

    /// <summary>Builds the nodes of one Process browse level under its address.</summary>
    private sealed class ProcessBrowser
    {
        /// <summary>
        /// Must be assigned before any Build method is called, because every child address is
        /// appended to it.
        /// </summary>
        public LogicAddress address = null!;
        public LogicAddressSpace owner = null!;

        /// <summary>
        /// Model and unit names pass through TagAddressing.Segment before they are appended.
        /// BuildNamedNode appends its name as it is.
        /// </summary>
        internal LogicBrowseNode BuildProcessNode(ProcessModel model) => CreateNode(model.Name, address.Append(TagAddressing.Segment(model.Name)));

        internal LogicBrowseNode BuildUnitNode(Unit unit) => CreateNode(unit.Name, address.Append(TagAddressing.Segment(unit.Name)));

        internal LogicBrowseNode BuildNamedNode(string name) => CreateNode(name, address.Append(name));

        internal LogicBrowseNode BuildStringNode(string name) => CreateNode(name, address.Append(name));

        /// <summary>A channel opens to the members its resolved point offers.</summary>
        internal LogicBrowseNode BuildChannelNode(ProcessChannel channel)
        {
            var child = address.Append(TagAddressing.Segment(channel.Name));
            // The child address's expression text is also the node's expression, so scripts name
            // the channel by the same path the browse tree shows. The display name stays raw,
            // while the address segment is encoded.
            return new LogicBrowseNode(channel.Name, LogicNodeKind.Point, child, child.ToExpressionText(), true, channel.DataType, false);
        }

        internal LogicBrowseNode BuildStatusNode((string Name, ApplicationDataType Type) point)
        {
            var child = address.Append(point.Name);
            // Status point names come from StatusPointDefinitions and are appended without
            // encoding.
            return new LogicBrowseNode(point.Name, LogicNodeKind.Point, child, child.ToExpressionText(), false, point.Type, false);
        }

        /// <summary>Comment takes text; a run command reads whether the console can execute it now.</summary>
        internal LogicBrowseNode BuildCommentNode(string name)
        {
            var child = address.Append(name);
            // "Comment" is typed String. Every other name, such as a ProcessRunCommand name from
            // CommandNames, is typed Bool.
            return new LogicBrowseNode(name, LogicNodeKind.Point, child, child.ToExpressionText(), false,
                name == "Comment" ? ApplicationDataType.String : ApplicationDataType.Bool, false);
        }
    }

    private sealed class ProductivityBrowser
    {
        public LogicAddress address = null!;

        /// <summary>
        /// The node shows the quantity's Name but is addressed by its Key.
        /// </summary>
        internal LogicBrowseNode BuildQuantityNode(ProductivityQuantitySnapshot quantity) => CreateNode(quantity.Name, address.Append(quantity.Key));

        /// <summary>
        /// Addressed by the output's AxisKey and shown by its DisplayName.
        /// </summary>
        internal LogicBrowseNode BuildOutputNode((Guid UnitId, string AxisKey, string DisplayName) output) => CreateNode(output.DisplayName, address.Append(output.AxisKey));
    }

    private sealed class ProcedureBrowser
    {
        public LogicAddress address = null!;

        /// <summary>
        /// Snapshots are addressed by Key, while BuildProcedureNode below appends the procedure's
        /// raw Name.
        /// </summary>
        internal LogicBrowseNode BuildProcedureSnapshotNode(ProcedureProductivitySnapshot procedure) => CreateNode(procedure.Name, address.Append(procedure.Key));

        internal LogicBrowseNode BuildProcedureNode(Procedure procedure) => CreateNode(procedure.Name, address.Append(procedure.Name));
    }

    private sealed class MetricBrowser
    {
        public LogicAddress address = null!;

        internal LogicBrowseNode BuildMetricNode(string name)
        {
            var child = address.Append(name);
            // The data type comes from ResolveDataType for the metric name.
            return new LogicBrowseNode(name, LogicNodeKind.Point, child, child.ToExpressionText(), false, ResolveDataType(name), false);
        }
    }

    private sealed class ExpressionBrowser
    {
        public LogicAddress address = null!;

        internal LogicBrowseNode BuildExpressionNode(string name)
        {
            var child = address.Append(name);
            // A Member node with no data type, unlike the Point builders.
            return new LogicBrowseNode(name, LogicNodeKind.Member, child, child.ToExpressionText(), false, null, false);
        }
    }

    /// <summary>Reads a resolved tag again from its device when a script refreshes the point.</summary>
    private sealed class TagRefresher
    {
        public LogicAddressSpace owner = null!;
        /// <summary>
        /// May stay null. RefreshTagValue then does nothing.
        /// </summary>
        public Tag? tag;

        internal void RefreshTagValue()
        {
            if (tag is not null) owner.communicationService.RefreshTag(tag);
        }
    }

    /// <summary>The delegates the browse levels sort, filter and read with, created once.</summary>
    private sealed class DelegateCache2
    {
        /// <summary>
        /// Shared instance, so delegates built from its methods are created once.
        /// </summary>
        public static readonly DelegateCache2 Instance = new();
        public static Func<string?, bool>? NonBlankTextPredicate;

        internal string ProcessModelName(ProcessModel model) => model.Name;

        internal int UnitOrder(Unit unit) => unit.Order;

        internal bool ProcedureProductivityEnabled(Procedure procedure) => procedure.ProductivityEnabled;

        internal string ProcedureName(Procedure procedure) => procedure.Name;

        /// <summary>
        /// Reads the clock on every call rather than caching a time.
        /// </summary>
        internal object? CurrentTimestamp() => DateTimeOffset.Now;

        /// <summary>
        /// A condition that always holds, for points that are always available.
        /// </summary>
        internal bool IsAlwaysSatisfied() => true;

        internal bool IsAlwaysSatisfiedB() => true;

        internal bool IsAlwaysSatisfiedC() => true;

        internal bool IsAlwaysSatisfiedD() => true;

        internal bool IsAlwaysSatisfiedE() => true;

        /// <summary>
        /// Treats null, empty and whitespace-only text alike as blank.
        /// </summary>
        internal bool HasNonWhitespaceText(string? text) => !string.IsNullOrWhiteSpace(text);
    }
}
