/*
 * Answers read-only MCP tool calls about procedure models, recorded runs and live unit status by
 * reshaping domain objects into anonymous objects returned as tool results. process_models sends
 * each model through ProjectModel, which calls the command helpers for logic-action, device and
 * column names. process_runs and process_run send sessions through ProjectSession, whose model,
 * procedure and unit names come from a NameLookup built fresh by BuildNameLookupAsync on each
 * call. process_run collects the run record with many reads from the procedure service. It takes
 * occurrence evidence from that service when it also implements IOccurrenceEpisodeReader, and
 * otherwise rebuilds the episodes locally. The logic runtime and communication service are
 * optional, and without them the action and device names come back null.
 */
using System.ComponentModel;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.Extensions.Localization;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The read half of the procedure MCP toolset: the models and their wiring, unit live status and the complete
/// run record (frozen snapshot, judged criteria, occurrence events and episodes, recipe writes, operator
/// comments, report/label artifacts with their print attempts, database rows and, on request, the datalog
/// row count and time range).
/// </summary>
[McpServerToolType]
public sealed class ProcessReadTools
{
    /// <summary>
    /// Maps from ids to names, built for a single tool call and then discarded. Session rows store
    /// the procedure and unit by id, and this class turns those ids into the names an agent passes
    /// back to other tools.
    /// </summary>
    private sealed class NameLookup
    {
        /// <summary>Session procedure id → (model name, procedure name).</summary>
        public Dictionary<Guid, (string Model, string Procedure)> Procedures { get; } = [];

        /// <summary>Session unit id → unit name, across every model.</summary>
        public Dictionary<Guid, string> Units { get; } = [];

        /// <summary>
        /// Looks up the procedure and unit names separately. A session whose procedure id is in no
        /// current model gets a null model and procedure name, yet it can still resolve its unit
        /// name, and the reverse also holds.
        /// </summary>
        public void Resolve(DaqSession session, out string modelName, out string procedureName, out string unitName)
        {
            if (Procedures.TryGetValue(session.ProcedureId, out var ids))
            {
                modelName = ids.Model;
                procedureName = ids.Procedure;
            }
            else
            {
                modelName = null;
                procedureName = null;
            }

            // The pattern match handles both a session with no unit id and a unit id that is in no
            // current model; either case yields a null unit name instead of throwing.
            unitName = session.UnitId is { } unitId && Units.TryGetValue(unitId, out var name)
                ? name
                : null;
        }
    }

    /// <summary>
    /// The service behind every model, session and run-record read, and also behind the live value
    /// reads in unit_status.
    /// </summary>
    private readonly IProcessService procedures;
    /// <summary>
    /// Optional and possibly null. Every use either goes through ?. or passes a null resolver
    /// delegate to the diagnostics, so logic action names come back null when no runtime is
    /// registered.
    /// </summary>
    private readonly ILogicRuntime logicActions;
    /// <summary>
    /// Optional and possibly null. FindDevice reads through ?. here, so DatabaseRow device names
    /// come back null when no communication service is registered.
    /// </summary>
    private readonly ICommunicationService communication;
    private readonly IReportTemplateService reportTemplates;
    /// <summary>
    /// Localizes the run failure sentences built in ProjectSession and the action diagnostics built
    /// in ProjectModel.
    /// </summary>
    private readonly IStringLocalizer<ProcessStrings> text;
    /// <summary>
    /// The same object as procedures, seen through a second interface, or null when the service
    /// doesn't implement it. A null here makes ProcessRun read events and markers separately and
    /// build the episodes itself.
    /// </summary>
    private readonly IOccurrenceEpisodeReader occurrenceEpisodes;

    /// <summary>
    /// Only text is null-checked. The logic runtime and communication service default to null, and
    /// the rest of the class treats that as "no names available" rather than as an error.
    /// </summary>
    public ProcessReadTools(
        IProcessService procedures,
        IReportTemplateService reportTemplates,
        IStringLocalizer<ProcessStrings> text,
        ILogicRuntime logicActions = null,
        ICommunicationService communication = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        this.procedures = procedures;
        this.reportTemplates = reportTemplates;
        this.text = text;
        // Uses an as-cast, so a service without the episode reader gives null here instead of an
        // exception. ProcessRun checks this field to choose its occurrence path.
        occurrenceEpisodes = procedures as IOccurrenceEpisodeReader;
        this.logicActions = logicActions;
        this.communication = communication;
    }

    /// <summary>
    /// The Connector device with one id, or nothing when there is no such device or no communication service.
    /// </summary>
    private Device FindDevice(Guid id) => communication?.Connector.Devices.FirstOrDefault(device => device.Id == id);

    /// <summary>The device name under one Database row command, or nothing when it has no usable device.</summary>
    private string DatabaseDeviceName(ProcessActionCommand command)
        => command.Kind == ProcessActionKind.DatabaseRow && command.DatabaseDeviceId is { } id
            ? FindDevice(id)?.Name
            : null;

    /// <summary>The raw device id under one Database row command, or nothing at all.</summary>
    private static string DatabaseDeviceId(ProcessActionCommand command)
        => command.Kind == ProcessActionKind.DatabaseRow && command.DatabaseDeviceId is { } id ? id.ToString() : null;

    /// <summary>
    /// The typed columns of one Database row command in authored order: each column of the table, its type,
    /// whether the table requires it, and its source with the source's name or text when it has one (None
    /// for a column left to the database default, FixedText with its text). Nothing for any other command.
    /// </summary>
    private static object[] DatabaseColumns(ProcessModel model, ProcessActionCommand command)
        => command.Kind != ProcessActionKind.DatabaseRow
            ? null
            : command.OrderedDatabaseColumns.Select(column =>
            {
                // A Metadata column names its source field by looking up the id among the model's
                // metadata fields. The name is null when the column has no source id or no field
                // matches, and that null then stands beside a source of "Metadata".
                var fieldName = column.SourceKind == DatabaseColumnSourceKind.Metadata && column.SourceId is { } fieldId
                    ? model.MetadataFields.FirstOrDefault(field => field.Id == fieldId)?.Name
                    : null;

                // A criterion can live in any evaluation of the model, so every evaluation's
                // criteria are flattened and the first one with a matching id is taken.
                // IsCriterionSource accepts each of the Criterion* source kinds at once.
                var criterionName = DatabaseRowValueResolver.IsCriterionSource(column.SourceKind) && column.SourceId is { } criterionId
                    ? model.Evaluations.SelectMany(evaluation => evaluation.Criteria).FirstOrDefault(criterion => criterion.Id == criterionId)?.Name
                    : null;

                // A FixedText column with null text reports an empty string. Every FixedText
                // column therefore carries a non-null fixedText, while columns of every other kind
                // carry null, so a reader can tell "empty text" apart from "not a text column".
                var fixedText = column.SourceKind == DatabaseColumnSourceKind.FixedText
                    ? column.FixedText ?? string.Empty
                    : null;

                // The cast to object gives the lambda one return type, so the projection ends as
                // the object[] the method's signature declares.
                return (object)new
                {
                    column = column.Column,
                    type = column.TypeName,
                    required = column.Required,
                    source = column.SourceKind.ToString(),
                    metadataField = fieldName,
                    criterion = criterionName,
                    fixedText
                };
            }).ToArray();

    /// <summary>The logic action name under one command, or nothing when it has none or its action was deleted.</summary>
    private string LogicActionName(ProcessActionCommand command)
        => command.Kind == ProcessActionKind.LogicAction && command.LogicActionId is { } id
           && logicActions?.ResolveActionById(id) is { } action
            ? action.Name
            : null;

    /// <summary>
    /// The raw logic action id under one command, or nothing at all: a null id with a null name is a command
    /// with no action picked, a null name with an id is a picked action that was deleted since.
    /// </summary>
    private static string LogicActionId(ProcessActionCommand command)
        => command.Kind == ProcessActionKind.LogicAction && command.LogicActionId is { } id ? id.ToString() : null;

    /// <summary>The action a logic action reference names now, or nothing when it was deleted.</summary>
    private ActionDefinition ResolveLogicAction(Guid id) => logicActions?.ResolveActionById(id);

    /// <summary>
    /// The Description text is what an agent reads to learn the tool. The orderings it promises
    /// (names case-insensitive, units, groups, commands and channels in configured order) are the
    /// ones ProjectModel applies, so a change to either one needs the same change in the other.
    /// </summary>
    [McpServerTool(Name = "process_models", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description(
        "Lists the procedure models with their channels, shared groups, units (with the resolved per-channel wiring " +
        "and whether the unit is running), procedures (recipe/evaluation/report references, metadata fields, datalog " +
        "channels, cycling), the model's panels (the named operating panels its units are run through, the icon-library " +
        "name drawn beside each one and which of them stand on the View page) and the model's recipes, evaluations and occurrences, plus the global " +
        "report-template library. Each action group lists its commands with what they emit (Label, Report, LogicAction or " +
        "DatabaseRow) and when; a LogicAction command carries logicAction (the Logic action's name) and logicActionId: a " +
        "null name with an id is an action that was deleted, and a null id is a command with no action picked yet. A " +
        "DatabaseRow command carries databaseDevice and databaseDeviceId (the Connector device of the Database driver " +
        "it writes through, read the same way), databaseTable, and databaseColumns: each column of the table with its " +
        "type, whether the table requires it, and its source (a LastRun field, Metadata with its metadataField, a " +
        "Criterion* point with its criterion, FixedText with its fixedText, or None for a column left to the database). " +
        "Pass 'model' to " +
        "restrict to one model by name. This is the map an agent reads before process_start, process_snapshot, " +
        "process_evaluate or process_recipe_apply. Models, procedures, datalogs, recipes, evaluations, occurrences " +
        "and report templates come in name order (case-insensitive), the order the Process tree shows; units, action " +
        "groups, commands and channels keep their own configured order.")]
    public async Task<object> ProcessModels(
        [Description("Restrict to one model by display name (case-insensitive). Omit for all models.")]
        string model = null,
        CancellationToken cancellationToken = default)
    {
        // Loads both lists before any filtering. The report-template list is returned in full even
        // when the result is limited to one model.
        var models = await procedures.GetModelsAsync(cancellationToken).ConfigureAwait(false);
        var templates = await reportTemplates.GetTemplatesAsync(cancellationToken).ConfigureAwait(false);

        // A model argument that is blank or only whitespace counts as omitted and returns every
        // model.
        if (!string.IsNullOrWhiteSpace(model))
        {
            // A name that matches no model makes TryFindModel return a ready-made error object.
            // The tool hands that object back as its result instead of throwing, so the agent sees
            // the message.
            if (!ProcessMcpSupport.TryFindModel(models, model, out var found, out var error))
            {
                return error;
            }

            // Replaces the full list with a one-element collection, so the ordering and projection
            // below run unchanged over a single model.
            models = [found];
        }

        // Models are ordered by name with OrdinalIgnoreCase, so "alpha" sorts before "Beta"
        // whatever the case. Template names use the same comparer.
        return new
        {
            models = models
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .Select(ProjectModel)
                .ToArray(),
            reportTemplates = templates
                .OrderBy(template => template.Name, StringComparer.OrdinalIgnoreCase)
                .Select(template => new { name = template.Name })
                .ToArray()
        };
    }

    /// <summary>
    /// The state, failure cause and startedByKind values listed in the Description are the enum
    /// names that ProjectSession writes with ToString.
    /// </summary>
    [McpServerTool(Name = "process_runs", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Lists procedure runs (sessions), most recent first: the run id (the key for process_run and the operate tools), name, state (Running/Held/Saving/Completed/Aborted/Failed), verdict (Ok/Nok/Indeterminate/None), for a Failed run why it failed (failureCause RunFileWrite/Sampling/Heartbeat/RecipeEngine/CycleTiming/Start/Resume/InterruptedSave/Finalization, and failureReason, the sentence the run record shows; both null when the run did not fail or failed before causes were recorded; the technical detail is in the journal), the model/unit/procedure it ran, who started it (startedByKind Station/User/Automation/Agent, with the operator name frozen at Start), timing and cycle progress. Set activeOnly to only the live runs; 'search' finds a run by a part of its name or of any metadata value it was started with (a serial number, a lot), case-insensitive, the same search as the Histories filter box; 'limit' caps the count (default 50). With a search, metadataSearched=false means the station is still indexing the metadata values of runs recorded before this version, and until it finishes those runs match by name only.")]
    public async Task<object> ProcessRuns(
        [Description("Return only running or held runs.")]
        bool? activeOnly = null,
        [Description("Maximum number of runs to return, most recent first (default 50).")]
        int? limit = null,
        [Description("Text to find, case-insensitive, in the run name or in any metadata value the run was started with (for example a serial number). Omit to list every run.")]
        string search = null,
        CancellationToken cancellationToken = default)
    {
        // Only activeOnly == true restricts the query to Running and Held; false and null both
        // pass an empty state set. The limit is clamped to 1–500, so a null limit gives 50, 0
        // gives 1 and 1000 gives 500.
        var page = await procedures.GetSessionPageAsync(new DaqSessionQuery
        {
            TextSearch = search,
            States = activeOnly == true ? [DaqSessionState.Running, DaqSessionState.Held] : [],
            Limit = Math.Clamp(limit ?? 50, 1, 500)
        }, cancellationToken).ConfigureAwait(false);
        // Built after the page is read, from the models as they stand now. A run whose procedure
        // has since left every model therefore reports null names.
        var names = await BuildNameLookupAsync(cancellationToken).ConfigureAwait(false);

        // A local function that captures the lookup and the localizer, so Select can project each
        // session with a single argument.
        object project(DaqSession session) => ProjectSession(session, names, text);
        var runs = page.Runs.Select(project).ToArray();

        // metadataSearched appears only when a search was given, since without a search the flag
        // has nothing to report. The object cast lets the two anonymous shapes share one
        // conditional expression. matchedCount is the number of runs on this page, at most the
        // clamped limit, while totalCount is what the page itself reports.
        return string.IsNullOrWhiteSpace(search)
            ? (object)new { totalCount = page.TotalCount, matchedCount = page.Runs.Count, runs }
            : new { totalCount = page.TotalCount, matchedCount = page.Runs.Count, runs, metadataSearched = !page.MetadataPending };
    }

    /// <summary>
    /// The Description lists every section of the result below. Its explanation of the database row
    /// status repeats the comment at the status field, so a change to either one needs the same
    /// change in the other.
    /// </summary>
    [McpServerTool(Name = "process_run", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Reads one run's complete record by its id (from process_runs): the frozen history snapshot (model/unit/procedure names, revision, verdict), operator metadata, judged criteria results, including evaluated/out/unavailable/invalid sample counts and affected channels, derived occurrence episodes with active/signal-unavailable durations, durable observation-session boundaries, and raw occurrence events with definition/observation identity and their frozen judging configuration, as-executed recipe writes, operator comments, the frozen report and external-label artifacts with their print attempts (queue, status and any error), and the factory-database rows the run's Database row commands wrote or tried to write (action group, trigger, device, table, the frozen column values, and every attempt with its time, status and the database's reason; status is the latest attempt's: Written = row written, Refused = row not written, Sending = write uncertain, never resent on its own; null = never sent) — everything the run file holds. Set sampleStats to also load the datalog row count and time range (heavier on long runs); process_samples reads the recorded samples themselves.")]
    public async Task<object> ProcessRun(
        [Description("Run (session) id, as returned by process_runs.")]
        Guid runId,
        [Description("Also compute the datalog row count and first/last timestamp (loads all rows).")]
        bool? sampleStats = null,
        CancellationToken cancellationToken = default)
    {
        // An unknown id returns an error object that tells the agent to call process_runs, and
        // every later read is skipped.
        var session = await procedures.FindSessionAsync(runId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return McpToolSupport.Error($"No run with id {runId}.", "Call process_runs to list the run ids.");
        }

        // The lookup, history, metadata and criterion reads run one after another on the same
        // session. history may be null, and the projection below turns that into a null history
        // section.
        var names = await BuildNameLookupAsync(cancellationToken).ConfigureAwait(false);
        var history = await procedures.GetHistoryAsync(session, cancellationToken).ConfigureAwait(false);
        var metadata = await procedures.GetRunMetadataAsync(session, cancellationToken).ConfigureAwait(false);
        var criteria = await procedures.GetCriterionResultsAsync(session, cancellationToken).ConfigureAwait(false);
        // Captured once so that episode status and durations that may still change are measured
        // against one moment, whichever of the two paths below builds them.
        var now = DateTimeOffset.UtcNow;
        IReadOnlyList<RunOccurrenceEvent> occurrenceEvents;
        IReadOnlyList<RunOccurrenceObservationMarker> occurrenceObservationSessions;
        IReadOnlyList<OccurrenceEpisode> occurrenceEpisodes;
        // Two paths lead to the same three lists. The service's own evidence reader is used when
        // it exists; otherwise the events and markers are read and the episodes are built here.
        if (this.occurrenceEpisodes is not null)
        {
            // A single call returns the events, the observation sessions and the episodes
            // together, each built by the service.
            var evidence = await this.occurrenceEpisodes
                .GetOccurrenceEvidenceAsync(session, now, cancellationToken)
                .ConfigureAwait(false);
            occurrenceEvents = evidence.Events;
            occurrenceObservationSessions = evidence.ObservationSessions;
            occurrenceEpisodes = evidence.Episodes;
        }
        else
        {
            // The fallback path reads events and markers with two separate calls. It then builds
            // the episodes with the shared now and with the run's FinishedAt as the observation
            // end. That end is null when there is no history or it has no finish time.
            occurrenceEvents = await procedures.GetOccurrenceEventsAsync(session, cancellationToken).ConfigureAwait(false);
            occurrenceObservationSessions = await procedures
                .GetOccurrenceObservationMarkersAsync(session, cancellationToken)
                .ConfigureAwait(false);
            occurrenceEpisodes = OccurrenceEpisodeBuilder.BuildRun(
                occurrenceEvents,
                occurrenceObservationSessions,
                new OccurrenceEpisodeBuildOptions { Now = now, ObservationEndedAt = history?.FinishedAt });
        }

        // The remaining sections of the run record are read one after another. Each is projected
        // below in the order the service returns it, without being sorted again.
        var recipeWrites = await procedures.GetRecipeWritesAsync(session, cancellationToken).ConfigureAwait(false);
        var comments = await procedures.GetCommentsAsync(session, cancellationToken).ConfigureAwait(false);
        var reportArtifacts = await procedures.GetReportArtifactsAsync(session, cancellationToken).ConfigureAwait(false);
        var labelArtifacts = await procedures.GetLabelArtifactsAsync(session, cancellationToken).ConfigureAwait(false);
        var databaseRows = await procedures.GetDatabaseRowsAsync(session, cancellationToken).ConfigureAwait(false);

        // Null unless sampleStats is exactly true, since the read loads every acquisition row. The
        // first and last timestamps come from the first and last rows as returned. With zero rows
        // the count is 0 and both timestamps are null.
        object sampleInfo = null;
        if (sampleStats == true)
        {
            var rows = await procedures.GetAcquisitionsAsync(session, cancellationToken).ConfigureAwait(false);
            sampleInfo = new
            {
                sampleCount = rows.Count,
                firstSampleAt = rows.Count > 0 ? (DateTimeOffset?)rows[0].Timestamp : null,
                lastSampleAt = rows.Count > 0 ? (DateTimeOffset?)rows[^1].Timestamp : null
            };
        }

        // The run section reuses ProjectSession, so it matches a process_runs entry for the same
        // id. The history section is the snapshot frozen with the run, and it can differ from the
        // current model.
        return new
        {
            run = ProjectSession(session, names, text),
            history = history is null ? null : new
            {
                model = history.ModelName,
                modelRevision = history.ModelRevision,
                unit = history.UnitName,
                procedure = history.ProcedureName,
                verdict = history.Verdict.ToString(),
                terminationReason = history.TerminationReason == RunTerminationReason.None
                    ? null
                    : history.TerminationReason.ToString(),
                startedBy = history.StartedBy.Display,
                stoppedBy = history.StoppedBy?.Display,
                intervalMs = history.IntervalMs,
                startedAt = history.StartedAt,
                finishedAt = history.FinishedAt,
                savedAt = history.SavedAt,
                channels = history.Channels
                    .OrderBy(c => c.ChannelIndex)
                    .Select(c => c.Name)
                    .ToArray()
            },
            metadata = metadata.Select(values => new { name = values.Name, value = values.Value }).ToArray(),
            criteria = criteria.Select(result => new
            {
                criterion = result.CriterionName,
                channel = result.ChannelName,
                limits = result.Limits,
                severity = result.Severity.ToString(),
                outcome = result.Outcome.ToString(),
                cycle = result.CycleNumber,
                samplesEvaluated = result.SamplesEvaluated,
                samplesOut = result.SamplesOut,
                samplesUnavailable = result.SamplesUnavailable,
                samplesInvalid = result.SamplesInvalid,
                affectedChannels = result.AffectedChannelNames.ToArray(),
                worstExcursion = McpToolSupport.JsonSafeValue(result.WorstExcursion),
                error = result.Error,
                closedAt = result.ClosedAt
            }).ToArray(),
            occurrenceEpisodes = occurrenceEpisodes.Select(episode =>
            {
                // An episode with no activation or clearing event gets a null event id for it.
                // ActiveDuration and UnavailableDuration are nullable TimeSpans turned into
                // fractional milliseconds, so a missing duration is null rather than 0, and 1.5
                // seconds reads as 1500.
                return new
                {
                    occurrenceId = episode.OccurrenceId,
                    observationId = episode.ObservationId,
                    activationEventId = episode.Activation?.EventId,
                    clearingEventId = episode.Clearing?.EventId,
                    occurrence = episode.OccurrenceName,
                    severity = episode.Severity.ToString(),
                    message = episode.Message,
                    startedAt = episode.StartedAt,
                    endedAt = episode.EndedAt,
                    status = episode.Status.ToString(),
                    activeDurationMs = episode.ActiveDuration?.TotalMilliseconds,
                    unavailableDurationMs = episode.UnavailableDuration?.TotalMilliseconds,
                    // Signal-unavailable is NOT an alarm: an episode with hadSignalLoss or
                    // hasIncompleteSignalCoverage was where and for how long a referenced signal lacked a
                    // fresh valid sample while the observation ran. The alarm's own window is activeDurationMs
                    // alone.
                    hadSignalLoss = episode.HadSignalLoss,
                    hasIncompleteSignalCoverage = episode.HasIncompleteSignalCoverage,
                    isCurrentlyUnavailable = episode.IsCurrentlyUnavailable,
                    // True while the end shown here may still move.
                    isDurationProvisional = episode.IsDurationProvisional
                };
            }).ToArray(),
            occurrenceObservationSessions = occurrenceObservationSessions.Select(sessionMarker => new
            {
                id = sessionMarker.Id,
                sequence = sessionMarker.Sequence,
                occurrenceId = sessionMarker.OccurrenceId,
                observationId = sessionMarker.ObservationId,
                observationStartedAt = sessionMarker.ObservationStartedAt,
                observationReason = sessionMarker.ObservationReason.ToString()
            }).ToArray(),
            occurrenceEvents = occurrenceEvents.Select(o => new
            {
                id = o.Id,
                occurrenceId = o.OccurrenceId,
                observationId = o.ObservationId,
                observationSequence = o.ObservationSequence,
                observationStartedAt = o.ObservationStartedAt,
                observationReason = o.ObservationReason.ToString(),
                occurrence = o.OccurrenceName,
                kind = o.Kind.ToString(),
                severity = o.Severity.ToString(),
                message = o.Message,
                condition = o.Condition,
                onDelayMs = o.OnDelayMs,
                offDelayMs = o.OffDelayMs,
                referencedChannelIds = o.ReferencedChannelIds.ToArray(),
                at = o.At
            }).ToArray(),
            recipeWrites = recipeWrites.Select(w => new
            {
                channel = w.ChannelName,
                target = w.TargetKey,
                value = McpToolSupport.JsonSafeValue(w.Value),
                succeeded = w.Succeeded,
                superseded = w.Superseded,
                error = w.Error,
                writtenAt = w.WrittenAt
            }).ToArray(),
            comments = comments.Select(c => new
            {
                id = c.Id,
                text = c.Text,
                at = c.At,
                isPostRun = c.IsPostRun,
                editedAt = c.EditedAt,
                author = c.Author?.Display
            }).ToArray(),
            reportArtifacts = reportArtifacts.Select(a => new
            {
                id = a.Id,
                action = a.ActionName,
                template = a.TemplateName,
                reportFileName = a.ReportFileName,
                trigger = a.Trigger.ToString(),
                generatedAt = a.GeneratedAt,
                printAttempts = a.Attempts.Select(attempt => new
                {
                    status = attempt.Status.ToString(),
                    queue = attempt.PrinterQueueName,
                    startedAt = attempt.StartedAt,
                    completedAt = attempt.CompletedAt,
                    error = attempt.Error
                }).ToArray()
            }).ToArray(),
            labelArtifacts = labelArtifacts.Select(a => new
            {
                id = a.Id,
                action = a.ActionName,
                template = a.TemplateName,
                trigger = a.Trigger.ToString(),
                generatedAt = a.GeneratedAt,
                generationError = a.GenerationError,
                // The value each marker resolved to and the source it came from.
                resolvedValues = a.Values.Select(v => new
                {
                    marker = v.Marker,
                    value = v.Value,
                    source = v.SourceDescription
                }).ToArray(),
                printAttempts = a.Attempts.Select(attempt => new
                {
                    status = attempt.Status.ToString(),
                    queue = attempt.PrinterQueueName,
                    startedAt = attempt.StartedAt,
                    completedAt = attempt.CompletedAt,
                    error = attempt.Error
                }).ToArray()
            }).ToArray(),
            databaseRows = databaseRows.Select(row => new
            {
                id = row.Id,
                action = row.ActionName,
                trigger = row.Trigger.ToString(),
                deviceId = row.DeviceId,
                device = row.DeviceName,
                table = row.TableName,
                createdAt = row.CreatedAt,
                // status is the most recent attempt's: Written = the row is in the table, Refused = it is
                // not, Sending = the write is uncertain and never resent on its own, null = never sent.
                // Every attempt keeps its own status in attempts.
                status = row.LatestAttempt?.Status.ToString(),
                values = row.OrderedValues.Select(v => new
                {
                    column = v.Column,
                    source = v.Kind.ToString(),
                    value = v.Value
                }).ToArray(),
                attempts = row.OrderedAttempts.Select(attempt => new
                {
                    status = attempt.Status.ToString(),
                    startedAt = attempt.StartedAt,
                    completedAt = attempt.CompletedAt,
                    error = attempt.Error
                }).ToArray()
            }).ToArray(),
            sampleInfo
        };
    }

    /// <summary>
    /// Unlike the other three tools it has no Idempotent flag, since its answer includes live
    /// values read when the tool is called.
    /// </summary>
    [McpServerTool(Name = "unit_status", ReadOnly = true, OpenWorld = false)]
    [Description("Reports a unit's live status: whether it is running (and the active run's id/state/verdict if so) plus the current live engineering value behind each of the unit's channels — read without recording (monitor mode), so an agent can verify wiring and live values before or during a run. Identify the unit by model + unit name.")]
    public async Task<object> UnitStatus(
        [Description("Model display name.")]
        string model,
        [Description("Unit display name within the model.")]
        string unit,
        CancellationToken cancellationToken = default)
    {
        // The model is found by name first and the unit is then found within that model only.
        // Whichever lookup fails returns its own error object.
        if (!ProcessMcpSupport.TryFindModel(await procedures.GetModelsAsync(cancellationToken).ConfigureAwait(false), model, out var foundModel, out var modelError))
        {
            return modelError;
        }

        if (!ProcessMcpSupport.TryFindUnit(foundModel, unit, out var foundUnit, out var unitError))
        {
            return unitError;
        }

        // Read separately from isRunning below, so the two are taken at slightly different moments
        // and describe the unit independently.
        var activeRun = procedures.FindActiveSession(foundUnit.Id);
        // Walks every channel in the model's configured order and resolves each one's wiring for
        // this unit. Only readable roles get a live value; the rest report null.
        var channels = foundModel.OrderedChannels
            .Select(channel =>
            {
                // The binding is resolved per channel and per unit, so two units of the same model
                // can show different wiring for the same channel.
                var binding = foundModel.ResolveBinding(channel, foundUnit);
                return new
                {
                    name = channel.Name,
                    role = channel.Role.ToString(),
                    dataType = channel.DataType.ToString(),
                    engineeringUnit = channel.EngineeringUnit,
                    wiring = ProcessMcpSupport.DescribeBinding(binding),
                    // The live value flows through the read service (monitor mode — nothing is recorded).
                    liveValue = McpToolSupport.JsonSafeValue(
                        channel.Role.IsReadable() ? procedures.ReadBoundValue(binding, channel.DataType) : null)
                };
            })
            .ToArray();

        // For a cyclic run, cycle is shown counting from 1: CurrentCycleIndex 2 with a CycleCount
        // of 5 reads "3/5". It is null for a run that does not cycle.
        return new
        {
            model = foundModel.Name,
            unit = foundUnit.Name,
            isRunning = procedures.IsUnitRunning(foundUnit.Id),
            activeRun = activeRun is null ? null : new
            {
                id = activeRun.Id,
                name = activeRun.Name,
                state = activeRun.State.ToString(),
                verdict = activeRun.Verdict.ToString(),
                startedAt = activeRun.StartedAt,
                cycle = activeRun.IsCyclic ? $"{activeRun.CurrentCycleIndex + 1}/{activeRun.CycleCount}" : null
            },
            channels
        };
    }

    /// <summary>
    /// Each action group appears twice: once under actions with full command details, and once per
    /// procedure through ActionsFor, with shorter commands plus diagnostics. The diagnostics get
    /// the logic and device resolvers only when those services exist, and null otherwise. Temporal
    /// procedures report DurationMs and EffectiveCycleCount; other modes report 0 and 1. Datalog
    /// channels whose id matches no model channel are dropped. Units sort by Order, and most of the
    /// other lists sort by name ignoring case.
    /// </summary>
    private object ProjectModel(ProcessModel model)
        => new
        {
            name = model.Name,
            revision = model.Revision,
            notes = model.Notes,
            channels = model.OrderedChannels
                .Select(c => new
                {
                    name = c.Name,
                    alias = c.Alias,
                    allowUnitAlias = c.AllowUnitAlias,
                    role = c.Role.ToString(),
                    dataType = c.DataType.ToString(),
                    engineeringUnit = c.EngineeringUnit,
                    color = c.ColorHex,
                    chartGroup = c.ChartGroup
                })
                .ToArray(),
            // The model's panels: the screens its units are run through, as the operator sees the View
            // page. icon is the icon-library name drawn beside the panel.
            views = model.OrderedViews()
                .Select(view => new
                {
                    name = view.Name,
                    icon = view.Icon,
                    showOnHome = view.ShowOnHome,
                    cards = view.EnabledCards(null).Select(c => c.Card.Value.ToString()).ToArray(),
                    screenCards = view.Cards.Count(c => c.Enabled && c.IsScreen)
                })
                .ToArray(),
            units = model.Units
                .OrderBy(b => b.Order)
                .Select(b => new
                {
                    name = b.Name,
                    isRunning = procedures.IsUnitRunning(b.Id),
                    wiring = model.OrderedChannels.Select(c => new
                    {
                        channel = c.Name,
                        binding = ProcessMcpSupport.DescribeBinding(model.ResolveBinding(c, b))
                    }).ToArray()
                })
                .ToArray(),
            actions = model.OrderedActions
                .Select(action => new
                {
                    name = action.Name,
                    commands = action.OrderedCommands.Select(command => new
                    {
                        kind = command.Kind.ToString(),
                        trigger = command.Trigger.ToString(),
                        report = command.Kind == ProcessActionKind.Report && command.ReportTemplateId is { } templateId ? FindTemplateName(templateId) : null,
                        autoPrint = command.Kind == ProcessActionKind.Report ? command.AutoPrint : (bool?)null,
                        freezeInRun = command.Kind == ProcessActionKind.Report ? command.FreezeInRun : (bool?)null,
                        mappingCount = command.Kind == ProcessActionKind.Label ? command.Mappings.Count : (int?)null,
                        // A LogicAction command's action by name and by id: an id with no name is an
                        // action that was deleted, a null id is a command with no action picked.
                        logicAction = LogicActionName(command),
                        logicActionId = LogicActionId(command),
                        // A DatabaseRow command's device by name and by id, its table, and its typed columns:
                        // each column with its table type, whether the table requires it, and its source with
                        // the source's name or the FixedText text (None for a column the database defaults).
                        databaseDevice = DatabaseDeviceName(command),
                        databaseDeviceId = DatabaseDeviceId(command),
                        databaseTable = command.Kind == ProcessActionKind.DatabaseRow ? command.DatabaseTable : null,
                        databaseColumns = DatabaseColumns(model, command)
                    }).ToArray(),
                    // The procedures that use this action group, in name order.
                    procedures = model.Procedures
                        .Where(procedure => procedure.Actions.Any(selection => selection.ActionId == action.Id))
                        .Select(procedure => procedure.Name)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                })
                .ToArray(),
            procedures = model.Procedures
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .Select(a => new
                {
                    name = a.Name,
                    notes = a.Notes,
                    recipe = a.RecipeId is { } recipeId ? model.FindRecipe(recipeId)?.Name : null,
                    evaluation = a.EvaluationId is { } evaluationId ? model.FindEvaluation(evaluationId)?.Name : null,
                    actions = model.ActionsFor(a)
                        .Select(action => new
                        {
                            name = action.Name,
                            commands = action.OrderedCommands.Select(command => new
                            {
                                kind = command.Kind.ToString(),
                                trigger = command.Trigger.ToString(),
                                logicAction = LogicActionName(command),
                                logicActionId = LogicActionId(command),
                                databaseDevice = DatabaseDeviceName(command),
                                databaseDeviceId = DatabaseDeviceId(command),
                                databaseTable = command.Kind == ProcessActionKind.DatabaseRow ? command.DatabaseTable : null
                            }).ToArray(),
                            diagnostics = ProcedureActionSelection.Diagnostics(model, a, action, text, logicActions is null ? null : ResolveLogicAction, communication is null ? null : FindDevice)
                        })
                        .ToArray(),
                    mode = a.Mode.ToString(),
                    selectionAlias = a.AliasSetId is { } aliasSetId
                        ? model.AliasSets.FirstOrDefault(s => s.Id == aliasSetId)?.Name
                        : null,
                    abortOnNok = a.AbortOnNokSeverity?.ToString(),
                    cycleDurationMs = a.Mode == ProcessMode.Temporal ? a.DurationMs : 0,
                    cycleCount = a.Mode == ProcessMode.Temporal ? a.EffectiveCycleCount : 1,
                    datalog = a.DatalogId is { } datalogId ? model.FindDatalog(datalogId)?.Name : null,
                    metadataFields = a.OrderedMetadataFields
                        .Select(f => new { name = f.Name, kind = f.Kind.ToString(), required = f.Required })
                        .ToArray()
                })
                .ToArray(),
            datalogs = model.Datalogs
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new
                {
                    name = d.Name,
                    intervalMs = d.IntervalMs,
                    channels = d.OrderedChannels
                        .Select(c => model.FindChannel(c.ChannelId)?.Name)
                        .Where(name => name is not null)
                        .ToArray()
                })
                .ToArray(),
            recipes = model.Recipes
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .Select(r => new { name = r.Name, kind = r.Kind.ToString() })
                .ToArray(),
            evaluations = model.Evaluations
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => new { name = e.Name })
                .ToArray(),
            occurrences = model.Occurrences
                .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .Select(o => new
                {
                    name = o.Name,
                    severity = o.Severity.ToString(),
                    armedMode = o.ArmedMode.ToString(),
                    enabled = o.Enabled
                })
                .ToArray()
        };

    /// <summary>
    /// Reads the template service's cached list, not the list that ProcessModels fetched. The name
    /// is null when no cached template has the id.
    /// </summary>
    private string FindTemplateName(Guid templateId)
        => reportTemplates.GetCachedTemplates().FirstOrDefault(t => t.Id == templateId)?.Name;

    /// <summary>The run as its agents read it, with procedure/unit names resolved against the lookup.</summary>
    private static object ProjectSession(DaqSession session, NameLookup names, IStringLocalizer text)
    {
        // Fills in the names from the lookup; any that cannot be resolved stay null in the
        // projection.
        names.Resolve(session, out var modelName, out var procedureName, out var unitName);
        // durationSeconds truncates through the long cast, so 59.9 seconds reads 59. failureReason
        // is the localized sentence for FailureCause and is null whenever no cause was recorded.
        // cycle and failedCycleCount are null for a run that does not cycle.
        return new
        {
            id = session.Id,
            name = session.Name,
            state = session.State.ToString(),
            verdict = session.Verdict.ToString(),
            terminationReason = session.TerminationReason == RunTerminationReason.None
                ? null
                : session.TerminationReason.ToString(),
            failureCause = session.FailureCause?.ToString(),
            failureReason = session.FailureCause is { } cause ? RunFailureCauseText.For(cause, text) : null,
            isActive = session.IsActive,
            startedByKind = session.StartedByKind.ToString(),
            startedBy = session.StartedBy.Display,
            model = modelName,
            procedure = procedureName,
            unit = unitName,
            startedAt = session.StartedAt,
            finishedAt = session.FinishedAt,
            durationSeconds = (long)session.Duration.TotalSeconds,
            cycle = session.IsCyclic
                ? $"{session.CurrentCycleIndex + 1}/{session.CycleCount}"
                : null,
            failedCycleCount = session.IsCyclic ? (int?)session.FailedCycleCount : null
        };
    }

    /// <summary>
    /// Builds the id→name lookup once per call. Session rows name their procedure and unit by id only, so
    /// every tool that lists runs needs this to answer with names an agent can act on.
    /// </summary>
    private async Task<NameLookup> BuildNameLookupAsync(CancellationToken cancellationToken)
    {
        // Fetches the models with its own read, separate from any other GetModelsAsync call made
        // in the same tool call.
        var models = await procedures.GetModelsAsync(cancellationToken).ConfigureAwait(false);
        var lookup = new NameLookup();
        // Maps every procedure and unit of every model into one flat pair of maps, because a
        // session carries only ids and not its model.
        foreach (var model in models)
        {
            foreach (var procedure in model.Procedures)
            {
                // Uses indexer assignment rather than Add, so a duplicate id overwrites the
                // earlier entry instead of throwing, and the last model read wins.
                lookup.Procedures[procedure.Id] = (model.Name, procedure.Name);
            }

            foreach (var unit in model.Units)
            {
                // Unit ids are handled the same way: a unit id found in two models resolves to the
                // name from the model read last.
                lookup.Units[unit.Id] = unit.Name;
            }
        }

        // The lookup reflects the models at this moment, and callers use it only for the current
        // call.
        return lookup;
    }
}
