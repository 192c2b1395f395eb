using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

/// <summary>
/// Owns the report-template file library (milestone 10).
/// </summary>
public interface IReportTemplateService
{
    /// <summary>Raised after a successful save or delete.</summary>
    event EventHandler? TemplatesChanged;

    /// <summary>
    /// Returns the library's templates; the cached list below answers without awaiting, so it may
    /// lag until this load or a TemplatesChanged event.
    /// </summary>
    Task<IReadOnlyList<ReportTemplate>> GetTemplatesAsync(CancellationToken cancellationToken = default);

    IReadOnlyList<ReportTemplate> GetCachedTemplates();

    /// <summary>
    /// A successful save raises TemplatesChanged, so cached readers refresh after it.
    /// </summary>
    Task SaveTemplateAsync(ReportTemplate template, CancellationToken cancellationToken = default);

    /// <summary>
    /// A successful delete also raises TemplatesChanged.
    /// </summary>
    Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The queues currently installed on this PC, for the model send
    /// field's suggestion list. An empty answer is normal (the field still
    /// accepts any typed name).
    /// </summary>
    Task<IReadOnlyList<string>> GetInstalledPrinterQueuesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The sample rendering's data: the newest finished run of any
    /// procedure that has the selected unit's model, never the current
    /// preview. Null when no such run exists or its file folder is not on
    /// this station right now — the caller falls back to synthetic data
    /// with a visible note.
    /// </summary>
    Task<DaqSession?> GetSampleRunAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the stored print artifact to
    /// <paramref name="printerQueueName"/>.
    /// </summary>
    Task PrintSampleAsync(Guid templateId, string printerQueueName, CancellationToken cancellationToken = default);
}
