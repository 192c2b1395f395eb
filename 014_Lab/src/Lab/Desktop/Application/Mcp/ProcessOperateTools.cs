/*
 * Exposes two MCP tools over the procedure service. process_start resolves the model, procedure
 * and unit by display name and applies the unit's running and blocking checks before anything
 * starts. It then starts a run attributed to RunActor.Agent. process_report loads a run by id,
 * optionally resolves one report template by trimmed, case-insensitive name, and has the procedure
 * service render the report. Both tools turn failures into McpToolSupport.Error results rather
 * than throwing, while cancellation still propagates to the caller.
 */
using System.ComponentModel;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using ModelContextProtocol.Server;
using AppLog = Lab.Desktop.Application.Diagnostics.AppLog;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The operate half of the procedure MCP toolset: starting a procedure run on a unit, and rendering
/// a run's report. Every run an agent starts is attributed to the agent.
/// </summary>
[McpServerToolType]
public sealed class ProcessOperateTools
{
    private readonly IProcessService procedures;
    private readonly IReportTemplateService reportTemplates;

    public ProcessOperateTools(IProcessService procedures, IReportTemplateService reportTemplates)
    {
        // Both services are required, so neither field is ever null inside the tools.
        ArgumentNullException.ThrowIfNull(procedures);
        ArgumentNullException.ThrowIfNull(reportTemplates);
        this.procedures = procedures;
        this.reportTemplates = reportTemplates;
    }

    [McpServerTool(Name = "process_start", OpenWorld = false)]
    [Description(
        "Starts a procedure run on a unit, the way the operator's Start does: the unit must be idle and not held by " +
        "its stop interlock, and the procedure's required metadata must be given. Identify the model, the procedure " +
        "and the unit by display name (process_models lists them). The run is attributed to the agent. Returns the " +
        "new run's id, name and state; process_run reads it, unit_status follows it live.")]
    public async Task<object> ProcessStart(
        [Description("Model display name.")]
        string model,
        [Description("Procedure display name within the model.")]
        string procedure,
        [Description("Unit display name within the model.")]
        string unit,
        [Description("Run metadata by field name, e.g. {\"Serial number\": \"A-17\"}. Required fields must be given.")]
        Dictionary<string, string>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        var models = await procedures.GetModelsAsync(cancellationToken).ConfigureAwait(false);
        // Resolution is chained: the procedure and unit are searched only within the model found
        // here, and each failed lookup returns its own prepared error.
        if (!ProcessMcpSupport.TryFindModel(models, model, out var foundModel, out var modelError))
        {
            return modelError!;
        }

        if (!ProcessMcpSupport.TryFindProcedure(foundModel, procedure, out var foundProcedure, out var procedureError))
        {
            return procedureError!;
        }

        if (!ProcessMcpSupport.TryFindUnit(foundModel, unit, out var foundUnit, out var unitError))
        {
            return unitError!;
        }

        // The same refusals the operator sees are given before anything starts.
        if (procedures.IsUnitRunning(foundUnit.Id))
        {
            // A running unit may have no findable session; the message then omits the run id,
            // otherwise it reads like "already running (run <id>)".
            var active = procedures.FindActiveSession(foundUnit.Id);
            return McpToolSupport.Error(
                $"Unit '{foundUnit.Name}' is already running{(active is null ? "" : $" (run {active.Id})")}.",
                "Wait for the run to end, or read it with unit_status.");
        }

        // A null or empty reason lets the start proceed; any non-empty text, even whitespace,
        // refuses it and is shown to the agent.
        if (procedures.GetUnitExecutionBlockReason(foundUnit.Id) is { Length: > 0 } blocked)
        {
            return McpToolSupport.Error(
                $"Unit '{foundUnit.Name}' cannot start: {blocked}",
                "Clear the cause first (a fired stop interlock is rearmed by the operator).");
        }

        try
        {
            // The metadata dictionary is passed through unchecked, possibly null, so
            // required-field checks happen inside StartRunAsync and surface through the catch
            // below.
            var session = await procedures
                .StartRunAsync(foundProcedure.Id, foundUnit.Id, metadata, RunActor.Agent, cancellationToken)
                .ConfigureAwait(false);
            AppLog.For(LogSource.Agent).Information(
                "MCP process_start: procedure {Procedure} started on unit {Unit} as run {Run}",
                foundProcedure.Name, foundUnit.Name, session.Id);
            // State is sent as its enum name so the result stays a plain string for the agent.
            return new
            {
                started = true,
                runId = session.Id,
                name = session.Name,
                state = session.State.ToString(),
                model = foundModel.Name,
                procedure = foundProcedure.Name,
                unit = foundUnit.Name,
                startedAt = session.StartedAt,
            };
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException escape to the caller, so only real start
            // failures become this error.
            return McpToolSupport.Error(
                $"Starting '{foundProcedure.Name}' on unit '{foundUnit.Name}' failed: {failure.Message}",
                "Check the procedure's required metadata and the unit's wiring with process_models and unit_status.");
        }
    }

    [McpServerTool(Name = "process_report", OpenWorld = false)]
    [Description(
        "Renders a run's report as a PDF in the station's reports folder and returns its path. The run is identified " +
        "by its id (process_runs lists them). Pass 'template' (a report template's display name) to choose the " +
        "template; omit it for the template the run's procedure names.")]
    public async Task<object> ProcessReport(
        [Description("Run (session) id, as returned by process_runs.")]
        Guid runId,
        [Description("Report template display name (case-insensitive). Omit for the procedure's own template.")]
        string? template = null,
        CancellationToken cancellationToken = default)
    {
        var session = await procedures.FindSessionAsync(runId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return McpToolSupport.Error($"No run with id {runId}.", "Call process_runs to list the run ids.");
        }

        // templateId stays null when template is null, empty or whitespace, and
        // GenerateReportAsync then receives null.
        Guid? templateId = null;
        if (!string.IsNullOrWhiteSpace(template))
        {
            var templates = await reportTemplates.GetTemplatesAsync(cancellationToken).ConfigureAwait(false);
            // Both sides are trimmed and compared ignoring case: " Final Report " matches a
            // template named "final report". A template with a null name never matches.
            var matches = templates
                .Where(item => string.Equals(item.Name?.Trim(), template.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0)
            {
                return McpToolSupport.Error(
                    $"No report template named '{template}'.",
                    "process_models lists the report-template library.");
            }

            // Two templates that match after trimming and case folding make the choice ambiguous,
            // so the tool refuses instead of picking one.
            if (matches.Count > 1)
            {
                return McpToolSupport.Error(
                    $"More than one report template is named '{template}'.",
                    "Rename one of them, then retry.");
            }

            templateId = matches[0].Id;
        }

        try
        {
            // The session already loaded above is passed as an object, so the run is not looked up
            // again by id.
            var path = await procedures.GenerateReportAsync(session, templateId, cancellationToken).ConfigureAwait(false);
            AppLog.For(LogSource.Agent).Information("MCP process_report: report of run {Run} written", session.Id);
            return new { runId = session.Id, path };
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter; any other rendering failure, such as a
            // procedure without a template, lands here.
            return McpToolSupport.Error(
                $"The report of run {session.Id} could not be rendered: {failure.Message}",
                "Check that the procedure names a report template, or pass one.");
        }
    }
}
