/*
 * Manages label templates and run labels. Templates are loaded, saved and deleted, and
 * TemplatesChanged signals edits. Test prints fill a template from a value dictionary and send it
 * to a printer queue. For each session, artifacts can be listed, reprinted or generated
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

public interface IProcessLabelService
{
    event EventHandler? TemplatesChanged;

    Task<IReadOnlyList<LabelTemplate>> GetTemplatesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The synchronous counterpart of GetTemplatesAsync, returning a list without awaiting.
    /// </summary>
    IReadOnlyList<LabelTemplate> GetCachedTemplates();

    Task SaveTemplateAsync(
        LabelTemplate template, CancellationToken cancellationToken = default);

    Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> GetInstalledPrinterQueuesAsync(
        CancellationToken cancellationToken = default);

    Task PrintTestAsync(
        Guid templateId,
        IReadOnlyDictionary<string, string> values,
        string printerQueueName,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunLabelArtifact>> GetArtifactsAsync(
        DaqSession session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reprints a stored artifact chosen by id and returns a print attempt record.
    /// </summary>
    Task<RunLabelPrintAttempt> ReprintAsync(
        DaqSession session, Guid artifactId, string printerQueueName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload takes a template id and confirmed field mappings; the next takes only a
    /// nullable command id.
    /// </summary>
    Task<RunLabelArtifact> GenerateHistoricalArtifactAsync(
        DaqSession session, Guid templateId,
        IReadOnlyCollection<LabelFieldMapping> confirmedMappings,
        CancellationToken cancellationToken = default);

    Task<RunLabelArtifact> GenerateHistoricalArtifactAsync(
        DaqSession session, Guid? commandId,
        CancellationToken cancellationToken = default);
}
