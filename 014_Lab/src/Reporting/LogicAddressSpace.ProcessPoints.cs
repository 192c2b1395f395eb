/*
 * Turns segmented logic addresses into LogicPointHandle objects for alarms, unit channels, run
 * status, commands, staged procedure fields and productivity figures, and lists browse nodes for
 * image, color and icon assets. Process models and units come from the process service's cached
 * models and are matched by name. The process service and run console are fetched from the service
 * provider on every use, so a missing service makes resolution return null instead of throwing.
 * Handles hold delegates rather than values, so each read or state query runs against live state
 * when the handle is invoked.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

internal sealed partial class LogicAddressSpace : ILogicAddressSpace, IDisposable
{
    /// <summary>
    /// Joins every segment with '.' to form the alarm path, so ["Line", "Overheat"] looks up
    /// "Line.Overheat"; no alarm at that path gives null. The handle's value is the alarm's
    /// IsActive flag and its state delegate calls State().
    /// </summary>
    private LogicPointHandle? ResolveAlarmPoint(LogicAddress address)
    {
        var alarm = ((ILogicAlarmRegistry)logicRuntime).ResolveAlarmByPath(string.Join('.', address.Segments));
        return alarm == null ? null : new LogicPointHandle(
            alarm, () => alarm.IsActive, () => alarm.State(), refresh: null);
    }

    /// <summary>
    /// Expects at least four segments: model, unit, section and point. Model and unit match by the
    /// segment form of their names (as addresses are built), case-sensitively, and the first match
    /// wins when names repeat.
    /// </summary>
    private LogicPointHandle? ResolveUnitSectionPoint(LogicAddress address)
    {
        var processService = ProcessOrNull;
        if (processService == null) return null;
        var model = FindModelByName(processService.GetCachedModels(), address.Segments[0]);
        var unit = model?.Units.FirstOrDefault(new UnitSegmentMatcher { Address = address }.MatchesUnitName);
        if (model == null || unit == null) return null;
        // Segment 2 picks the section and segment 3 the point. The string switch is
        // case-sensitive, any other section yields null, and "Next" leads to the procedure
        // currently staged on the unit.
        return address.Segments[2] switch
        {
            "Channels" => ResolveChannelPoint(processService, model, unit, address.Segments[3]),
            "Procedure" => ResolveStatusPoint(processService, unit.Id, address.Segments[3]),
            "Commands" => ResolveCommentOrCommand(unit.Id, address.Segments[3]),
            "Next" => ResolveProcedurePoint(model, unit.Id, address.Segments[3]),
            _ => null,
        };
    }

    /// <summary>
    /// Accepts model.unit.Productivity.&lt;period&gt;.Summary.&lt;metric&gt; with six segments, or
    /// model.unit.Productivity.&lt;period&gt;.&lt;Outputs|Procedures&gt;.&lt;axis&gt;.&lt;breakdown&gt;
    /// with seven. Any other shape or name gives null.
    /// </summary>
    private LogicPointHandle? ResolveProductivityPoint(LogicAddress address)
    {
        var processService = ProcessOrNull;
        // Conditions short-circuit in order, so the period is parsed only after the unit context
        // and the "Productivity" section have both matched.
        if (processService == null || ResolveUnitContext(address) is not { } context ||
            !string.Equals(address.Segments[2], "Productivity", StringComparison.Ordinal) ||
            !TryParsePeriod(address.Segments[3], out var period))
            return null;
        var (model, unit) = context;

        var family = address.Segments[4];
        if (address.Segments.Count == 6 && string.Equals(family, "Summary", StringComparison.Ordinal) &&
            MetricNames.Contains(address.Segments[5], StringComparer.Ordinal))
        {
            // Copying the metric name into a local lets the read delegate capture one fixed
            // string.
            var field = address.Segments[5];
            return CreateProductivityPoint(processService, unit.Id, period, snapshot => ReadMetricValue(snapshot.Summary, field));
        }

        if (address.Segments.Count != 7) return null;
        var axis = address.Segments[5];
        var breakdown = address.Segments[6];

        // Existence is checked once, at resolve time, against either the current snapshot or the
        // unit's configured indicators. The point can therefore resolve before any snapshot row
        // exists; until a row matches the axis by Key or Name, the read returns null.
        if (string.Equals(family, "Outputs", StringComparison.Ordinal) &&
            QuantityNames.Contains(breakdown, StringComparer.Ordinal) &&
            HasQuantityMatch(processService, model, unit, period, axis))
            return CreateProductivityPoint(processService, unit.Id, period, snapshot =>
                snapshot.Quantities.FirstOrDefault(row => string.Equals(row.Key, axis, StringComparison.Ordinal) ||
                    string.Equals(row.Name, axis, StringComparison.Ordinal)) is { } row
                    ? ReadQuantityValue(row, breakdown)
                    : null);

        // Procedure breakdowns may name any entry in AllMetricNames, which ReadMetricValue maps to
        // a snapshot metric; unmapped names read as null.
        if (string.Equals(family, "Procedures", StringComparison.Ordinal) &&
            AllMetricNames.Contains(breakdown, StringComparer.Ordinal) &&
            HasProcedureMatch(processService, model, unit, period, axis))
            return CreateProductivityPoint(processService, unit.Id, period, snapshot =>
                snapshot.Procedures.FirstOrDefault(row => string.Equals(row.Key, axis, StringComparison.Ordinal) ||
                    string.Equals(row.Name, axis, StringComparison.Ordinal)) is { } row
                    ? ReadMetricValue(row.Metrics, breakdown)
                    : null);

        return null;
    }

    /// <summary>
    /// The handle has no target. Each value read and each state query fetches a fresh snapshot for
    /// the unit and period, and the state is true only while the read yields a non-null value.
    /// </summary>
    private static LogicPointHandle CreateProductivityPoint(IProcessService processService, Guid unitId, ProductivityPeriod period, Func<UnitProductivitySnapshot, object?> read) => new(
        null,
        () => read(processService.GetProductivitySnapshot(unitId, period)),
        () => read(processService.GetProductivitySnapshot(unitId, period)) != null,
        null);

    /// <summary>
    /// Unknown breakdown names read as null, so the productivity state reports them as unavailable
    /// rather than failing.
    /// </summary>
    private static object? ReadQuantityValue(ProductivityQuantitySnapshot row, string breakdown) => breakdown switch
    {
        "Quantity" => row.Quantity,
        "RatePerHour" => row.RatePerHour,
        _ => null,
    };

    /// <summary>
    /// Outcome counts are converted to double. A missing TypicalElapsed gives null instead of zero
    /// seconds.
    /// </summary>
    private static object? ReadMetricValue(ProductivityMetricsSnapshot metrics, string breakdown) => breakdown switch
    {
        "ProductivityPercent" => metrics.ProductivityPercent,
        "YieldPercent" => metrics.YieldPercent,
        "TypicalElapsedSeconds" => metrics.TypicalElapsed?.TotalSeconds,
        "Finalized" => (double)metrics.Outcomes.Finalized,
        "OK" => (double)metrics.Outcomes.Ok,
        "NOK" => (double)metrics.Outcomes.Nok,
        "Indeterminate" => (double)metrics.Outcomes.Indeterminate,
        "Unclassified" => (double)metrics.Outcomes.Unclassified,
        "Aborted" => (double)metrics.Outcomes.Aborted,
        "Failed" => (double)metrics.Outcomes.Failed,
        _ => null,
    };

    /// <summary>
    /// The snapshot side compares only row Keys. The indicator side covers both configured output
    /// indicators and, when none are configured, the names of productivity-enabled procedures.
    /// </summary>
    private static bool HasQuantityMatch(
        IProcessService processService,
        ProcessModel model,
        Unit unit,
        ProductivityPeriod period,
        string axis) =>
        processService.GetProductivitySnapshot(unit.Id, period).Quantities.Any(row => string.Equals(row.Key, axis, StringComparison.Ordinal)) ||
        GetUnitIndicators(model, unit).Any(row => string.Equals(row.AxisKey, axis, StringComparison.Ordinal));

    private static bool HasProcedureMatch(
        IProcessService processService,
        ProcessModel model,
        Unit unit,
        ProductivityPeriod period,
        string axis)
    {
        if (processService.GetProductivitySnapshot(unit.Id, period).Procedures.Any(row =>
                string.Equals(row.Key, axis, StringComparison.Ordinal) ||
                string.Equals(row.Name, axis, StringComparison.Ordinal)))
            return true;
        // FailureReasonAxisKey is accepted as soon as at least one productivity-enabled procedure
        // exists. Otherwise the axis must equal an enabled procedure's name exactly. A model with
        // no enabled procedures matches only through the snapshot.
        return model.Procedures.Where(static procedure => procedure.ProductivityEnabled).Any(procedure =>
            string.Equals(axis, FailureReasonAxisKey, StringComparison.Ordinal) ||
            string.Equals(axis, procedure.Name, StringComparison.Ordinal));
    }

    /// <summary>
    /// "Comment" yields a comment target whose value is always null. Any other name must parse as a
    /// ProcessRunCommand; Enum.TryParse is case-sensitive here and also accepts numeric strings.
    /// The command handle's value reports whether the console can execute it now.
    /// </summary>
    private LogicPointHandle? ResolveCommentOrCommand(Guid unitId, string command)
    {
        var console = ConsoleOrNull;
        if (console == null) return null;
        if (string.Equals(command, "Comment", StringComparison.Ordinal))
            return new LogicPointHandle(new ProcessCommentTarget(unitId), () => null, () => true, refresh: null);
        if (!Enum.TryParse<ProcessRunCommand>(command, out var runCommand)) return null;
        return new LogicPointHandle(
            new ProcessCommandTarget(unitId, runCommand), () => console.CanExecute(unitId, runCommand),
            () => true, refresh: null);
    }

    private LogicPointHandle? ResolveProcedurePoint(ProcessModel model, Guid unitId, string point)
    {
        var console = ConsoleOrNull;
        if (console == null) return null;
        // This point re-reads the staged procedure on every read, so it follows later staging
        // changes and returns null when nothing is staged or the id is not in the model.
        if (point == "Procedure")
            return new LogicPointHandle(null, () => console.Staged(unitId).ProcedureId is { } stagedId ? model.FindProcedure(stagedId)?.Name : null, () => true, refresh: null);
        // Other point names are bound to a metadata field of the procedure staged at resolve time.
        // If a different procedure is staged afterwards, the handle still refers to this field.
        var procedureId = console.Staged(unitId).ProcedureId;
        if (procedureId is not { } id || model.FindProcedure(id) is not { } procedure) return null;
        var metadataField = procedure.OrderedMetadataFields.FirstOrDefault(candidate => string.Equals(candidate.Name, point, StringComparison.Ordinal));
        if (metadataField == null) return null;
        if (metadataField.Kind == MetadataFieldKind.Numeric)
        {
            var unit = model.FindUnit(unitId);
            // The counter scope key is computed once. If the unit is not in the model, the handle
            // reads an empty string and its state is false.
            var scopeKey = unit == null ? null : metadataField.CounterScopeKey(unit.Id, procedure.Id);
            return new LogicPointHandle(null, () => scopeKey == null ? string.Empty : StagedMetadataScopeValue(console, unitId, metadataField, scopeKey), () => scopeKey != null, refresh: null);
        }
        // Non-numeric fields get a writable staged-field target and read the staged text,
        // defaulting to an empty string when the field is unset.
        return new LogicPointHandle(new ProcessStagedFieldTarget(unitId, metadataField.Name), () => console.Staged(unitId).Fields.GetValueOrDefault(metadataField.Name, string.Empty), () => true, refresh: null);
    }

    private LogicPointHandle? ResolveChannelPoint(IProcessService processService, ProcessModel model, Unit unit, string name)
    {
        // Channels are matched by the segment form of their names, case-sensitively, and the first
        // match wins.
        var channel = model.Channels.FirstOrDefault(candidate => string.Equals(TagAddressing.Segment(candidate.Name), name, StringComparison.Ordinal));
        if (channel == null) return null;

        var binding = model.ResolveBinding(channel, unit);
        var dataType = channel.DataType;
        // A tag binding resolves through the communication service and a variable binding through
        // the logic runtime's variable registry. With no binding, resolvedTag is null and the
        // point's availability delegate returns false.
        object? resolvedTag = binding is { BindsToTag: true }
            ? communicationService.ResolveTagByKey(binding.TagKey)
            : binding is { BindsToVariable: true } ? ((ILogicVariableRegistry)logicRuntime).ResolveVariableByKey(binding.VariableKey) : null;
        // The variable is declared before assignment so the write delegate can capture it; the
        // delegate runs only after the assignment has completed. A write delegate exists only when
        // the resolved object is a Tag.
        ProcessChannelScriptPoint? point = null;
        point = new ProcessChannelScriptPoint(
            resolvedTag, () => CurrentValue(resolvedTag, dataType), () => resolvedTag != null,
            resolvedTag is Tag writableTag ? () => WriteTag(writableTag, point!, channel.Name) : null,
            binding?.BindsToTag == true, binding?.BindsToVariable == true, channel.Name, channel.EngineeringUnit);
        return new LogicPointHandle(point, () => point.Value, point.State, point.Refresh);
    }

    private static LogicPointHandle? ResolveStatusPoint(IProcessService processService, Guid unitId, string field)
    {
        // The holder bundles the service and unit id so its getters can be passed as parameterless
        // method groups. Unknown field names give null.
        var holder = new ProcessServiceHolder { ProcessService = processService, UnitId = unitId };
        return field switch
        {
            "Status" => CreateReadPoint(holder.GetSessionState),
            "Running" => CreateReadPoint(holder.GetIsRunning),
            "Busy" => CreateReadPoint(holder.GetIsBusy),
            "Verdict" => CreateReadPoint(holder.GetVerdict),
            "Mode" => CreateReadPoint(holder.GetMode),
            "ActiveProcedure" => CreateReadPoint(holder.GetSessionName),
            "SegmentIndex" => CreateReadPoint(holder.GetSegmentIndex),
            "CycleIndex" => CreateReadPoint(holder.GetCycleIndex),
            "CycleCount" => CreateReadPoint(holder.GetCycleCount),
            "Cycle" => CreateReadPoint(holder.GetCycleProgress),
            "FailedCycles" => CreateReadPoint(holder.GetFailedCycleCount),
            "SamplesEvaluated" => CreateReadPoint(holder.GetSamplesEvaluated),
            "SamplesOut" => CreateReadPoint(holder.GetSamplesOut),
            "SamplesUnavailable" => CreateReadPoint(holder.GetSamplesUnavailable),
            "SamplesInvalid" => CreateReadPoint(holder.GetSamplesInvalid),
            "Elapsed" => CreateReadPoint(holder.GetDurationSeconds),
            "StartedAt" => CreateReadPoint(holder.GetStartedAt),
            _ => null,
        };
    }

    /// <summary>
    /// Read-only points have no target, no refresh and a state that is always true.
    /// </summary>
    private static LogicPointHandle CreateReadPoint(Func<object?> read) => new(null, read, () => true, refresh: null);

    private IProcessService? ProcessOrNull => serviceProvider.GetService<IProcessService>();
    private IProcessRunConsole? ConsoleOrNull => serviceProvider.GetService<IProcessRunConsole>();
    /// <summary>
    /// Yields an empty list when no process service is registered, so model lookups simply find
    /// nothing.
    /// </summary>
    private IReadOnlyList<ProcessModel> CachedProcessModels => ProcessOrNull?.GetCachedModels() ?? [];

    private (ProcessModel Model, Unit Unit)? ResolveUnitContext(LogicAddress address)
    {
        // Only two segments are required here because just the model and unit segments are read.
        if (address.Segments.Count < 2) return null;
        var model = FindModelByName(CachedProcessModels, address.Segments[0]);
        var unit = model?.Units.FirstOrDefault(new UnitSegmentMatcher { Address = address }.MatchesUnitName);
        return model != null && unit != null ? (model, unit) : null;
    }

    private static IReadOnlyList<(Guid UnitId, string AxisKey, string DisplayName)> GetUnitIndicators(ProcessModel model, Unit unit)
    {
        // Configured quantity indicators are mapped to output axis keys built by
        // ProductivityAddressKey.Output. With none configured, productivity-enabled procedures are
        // used instead, ordered by name case-insensitively, with the name serving as both axis key
        // and display name.
        var configured = model.QuantityIndicatorsFor(unit);
        if (configured.Count > 0)
        {
            var mapper = new IndicatorMapper { Model = model };
            return [.. configured.Select(mapper.BuildIndicatorTuple)
                .Select(r => (unit.Id, ProductivityAddressKey.Output(r.Item1, r.Item3), r.Item2))];
        }

        return [.. model.Procedures.Where(candidate => candidate.ProductivityEnabled).OrderBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Select(procedure => (unit.Id, procedure.Name, procedure.Name))];
    }

    private static bool TryParsePeriod(string value, out ProductivityPeriod period) =>
        Enum.TryParse(value, ignoreCase: false, out period) && Enum.IsDefined(period);

    private static ProductivityPeriod ParsePeriod(string value) =>
        TryParsePeriod(value, out var period) ? period : default;

    /// <summary>
    /// Returns null when the console, model, unit or staged procedure is missing, or when the
    /// staged id is not in the model.
    /// </summary>
    private Procedure? ResolveStagedProcedure(LogicAddress address)
    {
        var console = ConsoleOrNull;
        if (console == null) return null;
        var model = FindModelByName(CachedProcessModels, address.Segments[0]);
        var unit = model?.Units.FirstOrDefault(new UnitSegmentMatcher { Address = address }.MatchesUnitName);
        if (model == null || unit == null || console.Staged(unit.Id).ProcedureId is not { } procedureId) return null;
        return model.FindProcedure(procedureId);
    }

    private static ProcessModel? FindModelByName(IReadOnlyList<ProcessModel> models, string name) =>
        models.FirstOrDefault(new ProcessNameMatcher { ExpectedName = name }.MatchesModelName);

    private static IEnumerable<string> IconNames => FluentIconCatalog.All.Select(icon => icon.Name);
    private static IEnumerable<string> ColorNames => ColorCatalog.All.Select(color => color.Name);

    /// <summary>
    /// The root lists three categories, one segment lists the names in that category, and deeper or
    /// unknown addresses return no nodes. Images come only from user assets, while colors and icons
    /// combine the built-in catalog names with user assets of the same kind.
    /// </summary>
    private IReadOnlyList<LogicBrowseNode> GetBrowseNodes(LogicAddress address) => address.Segments.Count switch
    {
        0 => [CreateNode("Images", address.Append("Images")), CreateNode("Colors", address.Append("Colors")), CreateNode("Icons", address.Append("Icons"))],
        1 => address.Segments[0] switch
        {
            "Images" => BuildNodes(address, GetAssetsOfKind(UserAssetKind.Image).Select(asset => asset.Name), ApplicationDataType.Image),
            "Colors" => BuildNodes(address, MergeAssetNames(ColorNames, UserAssetKind.Color), ApplicationDataType.Color),
            "Icons" => BuildNodes(address, MergeAssetNames(IconNames, UserAssetKind.Icon), ApplicationDataType.Icon),
            _ => [],
        },
        _ => [],
    };
}
