/*
 * Serves read-only queries over a DAQ session: publishing a report and listing its acquisitions,
 * annotations and comments. Each list query first looks up a live store in acquisitionStores by
 * session id and reads it in place. Otherwise it opens the session's database file through
 * daqStoreFactory, reads it, and disposes that store. Report generation instead requires that no
 * live store exists and that the session is inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {

        public async Task<string> GenerateReportAsync(DaqSession session, Guid? reportTemplateId, CancellationToken cancellationToken)
        {
            // Either condition blocks publishing, so a session that still has a registered store
            // is refused even when IsActive is false.
            if (acquisitionStores.ContainsKey(session.Id) || session.IsActive)
            {
                throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.SessionDeleteRunActive));
            }

            // An explicit template id takes precedence; otherwise the id is resolved from the
            // session's procedure and may still be null.
            Guid? templateId = reportTemplateId ?? await ResolveTemplateIdAsync(session.ProcedureId, cancellationToken);

            ReportTemplate loaded = templateId.HasValue
                ? await LoadReportTemplateAsync(templateId.GetValueOrDefault(), cancellationToken)
                : null;

            // Falls back to ReportTemplate.Default both when no id was found and when loading
            // returned null.
            ReportTemplate template = loaded ?? ReportTemplate.Default;
            return await reportService.PublishAsync(session, template, null, null, cancellationToken);
        }

        public async Task<IReadOnlyList<DaqAcquisition>> GetAcquisitionsAsync(DaqSession session, CancellationToken cancellationToken)
        {
            // The live store stays registered in acquisitionStores, so it is read here but not
            // disposed.
            if (acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore liveStore))
            {
                return await liveStore.GetAcquisitionsAsync(cancellationToken);
            }

            // await using disposes this temporary store once the read completes, even if the read
            // throws.
            await using IDaqAcquisitionStore store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);
            return await store.GetAcquisitionsAsync(cancellationToken);
        }

        public async Task<IReadOnlyList<RunAnnotation>> GetAnnotationsAsync(DaqSession session, CancellationToken cancellationToken)
        {
            // Same live-first lookup as GetAcquisitionsAsync.
            if (acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore liveStore))
            {
                return await liveStore.GetAnnotationsAsync(cancellationToken);
            }

            await using IDaqAcquisitionStore store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);
            return await store.GetAnnotationsAsync(cancellationToken);
        }

        public async Task<IReadOnlyList<RunComment>> GetCommentsAsync(DaqSession session, CancellationToken cancellationToken)
        {
            if (acquisitionStores.TryGetValue(session.Id, out IDaqAcquisitionStore liveStore))
            {
                return await liveStore.GetCommentsAsync(cancellationToken);
            }

            // Opened on every call, so repeated calls each open the database file again.
            await using IDaqAcquisitionStore store = await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);
            return await store.GetCommentsAsync(cancellationToken);
        }
    }
}
