/*
 * Keeps report templates as a whole list, saved one at a time and deleted by Guid, with no lookup
 * of a single template.
 */
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Domain.Repository
{
    public interface IReportTemplateRepository
    {
        Task<IReadOnlyList<ReportTemplate>> GetAllAsync(CancellationToken cancellationToken = default);

        Task SaveAsync(ReportTemplate template, CancellationToken cancellationToken = default);

        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }
}
