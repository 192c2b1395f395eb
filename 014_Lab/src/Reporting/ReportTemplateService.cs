/*
 * Keeps a cached list of report templates in step with the repository and prints sample reports.
 * Every repository access opens its own async service scope and resolves the repository from it.
 * Saving and sample printing run through the gate's station-mutation path, and deleting runs
 * through its optimistic path. Both writes reload the whole list into the cache and then raise
 * TemplatesChanged. Reading the list also refreshes the cache, but raises the event only on the
 * first load. Sample printing pairs a stored template with a finished acquisition run and hands
 * both to the report composer.
 */
using Admission;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Reporting;

/// <summary>
/// Reads and writes the saved report templates. The latest list is cached; after
/// the first load and after each successful write the fresh list is published and
/// <see cref="TemplatesChanged" /> fires.
/// </summary>
internal sealed class ReportTemplateService : IReportTemplateService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ConfigurationMutationGate configurationMutations;
    private readonly ReportComposer reports;
    private readonly IStringLocalizer<ProcessStrings> text;
    /// <summary>
    /// Starts empty, so GetCachedTemplates returns an empty list until a load or write replaces it.
    /// This class only ever swaps in a whole new list.
    /// </summary>
    private volatile IReadOnlyList<ReportTemplate> templates = Array.Empty<ReportTemplate>();
    /// <summary>
    /// Set by any load or write; GetTemplatesAsync uses it to raise TemplatesChanged on the first
    /// load only.
    /// </summary>
    private bool hasLoaded;

    public ReportTemplateService(
        IServiceScopeFactory scopeFactory,
        ConfigurationMutationGate configurationMutations,
        ReportComposer reports,
        IStringLocalizer<ProcessStrings> text)
    {
        // Only the localizer is null-checked; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(text);
        this.scopeFactory = scopeFactory;
        this.configurationMutations = configurationMutations;
        this.reports = reports;
        this.text = text;
    }

    /// <inheritdoc />
    public event EventHandler? TemplatesChanged;

    /// <inheritdoc />
    public async Task<IReadOnlyList<ReportTemplate>> GetTemplatesAsync(
        CancellationToken cancellationToken = default)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        IReportTemplateRepository repository =
            scope.ServiceProvider.GetRequiredService<IReportTemplateRepository>();
        IReadOnlyList<ReportTemplate> loaded = await repository.GetAllAsync(cancellationToken);
        templates = loaded;
        // The cache is refreshed on every call, but after the first load, later reads update it
        // without raising the event.
        if (!hasLoaded)
        {
            hasLoaded = true;
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        return templates;
    }

    /// <inheritdoc />
    public IReadOnlyList<ReportTemplate> GetCachedTemplates()
    {
        return templates;
    }

    /// <inheritdoc />
    public async Task SaveTemplateAsync(
        ReportTemplate template,
        CancellationToken cancellationToken = default)
    {
        await configurationMutations.RunStationMutationAsync(
            () => SaveAndReloadAsync(template, cancellationToken),
            cancellationToken);
    }

    private async Task SaveAndReloadAsync(
        ReportTemplate template,
        CancellationToken cancellationToken)
    {
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            IReportTemplateRepository repository =
                scope.ServiceProvider.GetRequiredService<IReportTemplateRepository>();
            // The new name is checked against the stored list, not the cache, passed as (Id, Name)
            // pairs next to the template's own id and name. If validation throws, nothing is saved
            // and no event fires.
            IReadOnlyList<ReportTemplate> existing = await repository.GetAllAsync(cancellationToken);
            ValidationRules.ValidateReportLayoutName(
                template.Id,
                template.Name,
                existing.Select(candidate => (candidate.Id, candidate.Name)));
            await repository.SaveAsync(template, cancellationToken);
            // The list is reread after the save rather than patched, so the cache reflects what
            // the repository returns.
            templates = await repository.GetAllAsync(cancellationToken);
        }

        // The event is raised after the scope has been disposed, so handlers run only once this
        // call's repository scope is closed.
        hasLoaded = true;
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task ReloadTemplatesAsync(CancellationToken cancellationToken)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        IReportTemplateRepository repository =
            scope.ServiceProvider.GetRequiredService<IReportTemplateRepository>();
        templates = await repository.GetAllAsync(cancellationToken);
        hasLoaded = true;
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return configurationMutations.RunOptimisticAsync(
            () => DeleteAndReloadAsync(id, cancellationToken),
            cancellationToken);
    }

    private async Task DeleteAndReloadAsync(Guid id, CancellationToken cancellationToken)
    {
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            IReportTemplateRepository repository =
                scope.ServiceProvider.GetRequiredService<IReportTemplateRepository>();
            await repository.DeleteAsync(id, cancellationToken);
            // As with saving, the cache is rebuilt from a fresh read after the delete, and the
            // event follows the scope's disposal.
            templates = await repository.GetAllAsync(cancellationToken);
        }

        hasLoaded = true;
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetInstalledPrinterQueuesAsync(
        CancellationToken cancellationToken = default)
    {
        // Discovery is delegated, with the composer's printer lookup and the localizer passed in
        // for it to use.
        return PrinterQueueDiscovery.GetInstalledQueuesAsync(
            reports.GetInstalledPrintersAsync, text, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<DaqSession?> GetSampleRunAsync(CancellationToken cancellationToken = default)
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        IDaqSessionRepository repository =
            scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();
        // Asks for at most one run in Completed or Aborted state. With none stored, FirstOrDefault
        // yields null, which callers must handle.
        DaqSessionPage recent = await repository.QueryAsync(
            new DaqSessionQuery
            {
                States = [DaqSessionState.Completed, DaqSessionState.Aborted],
                Limit = 1,
            },
            cancellationToken);
        return recent.Runs.FirstOrDefault();
    }

    /// <inheritdoc />
    public Task PrintSampleAsync(
        Guid templateId,
        string printerQueueName,
        CancellationToken cancellationToken = default)
    {
        return configurationMutations.RunStationMutationAsync(
            () => PrintSampleCoreAsync(templateId, printerQueueName, cancellationToken),
            cancellationToken);
    }

    private async Task PrintSampleCoreAsync(
        Guid templateId,
        string printerQueueName,
        CancellationToken cancellationToken)
    {
        ReportTemplate template;
        // The template is read from the repository rather than the cache. The scope is closed
        // before the run lookup, which opens its own scope.
        await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
        {
            IReportTemplateRepository repository =
                scope.ServiceProvider.GetRequiredService<IReportTemplateRepository>();
            IReadOnlyList<ReportTemplate> all = await repository.GetAllAsync(cancellationToken);
            template = all.FirstOrDefault(candidate => candidate.Id == templateId)
                ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                    ProcedureRefusalReason.ReportTemplateMissing));
        }

        // Both refusals throw before any export, so nothing reaches the printer unless the
        // template and a finished run both exist.
        DaqSession session = await GetSampleRunAsync(cancellationToken)
            ?? throw new ProcessConfigurationException(ProcedureRefusal.For(
                ProcedureRefusalReason.NoFinishedRunForSample));
        await reports.ExportReportAsync(session, template, printerQueueName, cancellationToken);
    }
}
