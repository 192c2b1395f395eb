/*
 * Handles occurrence recording and deletions of annotations and comments for the process service.
 * A run's recorder is built from its procedure context, and an `OccurrenceRecorder` feeds its
 * events and condition errors back to this service. Deletions use the acquisition store already
 * registered for a live session if there is one. Otherwise they open the session's database file
 * for that one call and dispose it afterwards.
 */
using Admission;

using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace ProcessRuntime
{
    internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
    {
        /// <summary>
        ///     Starts the occurrence recorder for a run. Returns null when the
        ///     run has no judges. If starting fails, the recorder is stopped
        ///     once before the failure propagates.
        /// </summary>
        private async Task<ActiveRecorder?> ObserveOccurrenceAsync(
            DaqSession session,
            ProcedureContext context,
            IDaqAcquisitionStore store,
            OccurrenceObservationReason reason,
            CancellationToken cancellationToken)
        {
            // Binds this service, the run context and the session so its two methods can serve as
            // the recorder's event and condition-error callbacks.
            var occurrenceRecorder =
                new OccurrenceRecorder
                 {
                    Owner = this,
                    RunContext = context,
                    Session = session
                };

            var recorder =
                new ActiveRecorder(
                    context.Model,
                    context.Procedure,
                    context.Datalog,
                    context.Unit,
                    reason,
                    store,
                    occurrenceRecorder.RecordOccurrenceEvent,
                    occurrenceRecorder.ReportConditionError);

            // A recorder without judges has not started anything, so it is dropped without any
            // cleanup.
            if (!recorder.HasJudges)
             {
                return null;
            }

            try
             {
                await recorder.RecordObservationSessionsAsync(cancellationToken).ConfigureAwait(false);

                return recorder;
            }
            catch (Exception)
             {
                // Uses `CancellationToken.None` so cleanup still waits for completion when the
                // caller's token is already cancelled, which may be what caused the failure.
                await recorder.WaitForCompletionAsync(CancellationToken.None).ConfigureAwait(false);

                throw;
            }
        }

        /// <summary>
        /// Lazy iterator: `processModels` is read only when the caller enumerates. A unit found in
        /// several models yields occurrences from each of them, all paired with the same `unitId`.
        /// </summary>
        private IEnumerable<(Guid OccurrenceId, Guid UnitId)> ArmedOccurrencesForUnit(
            Guid unitId)
        {
            foreach (var model in this.processModels)
             {
                if (model.FindUnit(unitId) is null)
                {
                    continue;
                }

                // Only occurrences that are both enabled and armed in `Always` mode count.
                foreach (var occurrence in model.Occurrences
                             .Where(o => o.ArmedMode == OccurrenceArmedMode.Always && o.Enabled))
                 {
                    yield return (occurrence.Id, unitId);
                }
            }
        }

        private async Task DeleteAnnotationCoreAsync(
            DaqSession session,
            Guid annotationId,
            CancellationToken cancellationToken)
        {
            // A store registered for a live session is reused and not disposed here, since it
            // stays owned by the acquisition.
            if (this.acquisitionStores.TryGetValue(session.Id, out var activeStore))
             {
                await activeStore.DeleteAnnotationAsync(
                    annotationId,
                    cancellationToken);

                return;
            }

            // `await using` closes this temporary store once the delete finishes or throws.
            await using var store =
                await this.daqStoreFactory.OpenAsync(
                    session.DatabaseFileName,
                    cancellationToken);

            await store.DeleteAnnotationAsync(
                annotationId,
                cancellationToken);
        }

        private async Task DeleteCommentCoreAsync(
            DaqSession session,
            Guid commentId,
            CancellationToken cancellationToken)
        {
            // Same live-store-first rule as annotation deletion.
            if (this.acquisitionStores.TryGetValue(session.Id, out var activeStore))
             {
                await activeStore.DeleteCommentAsync(
                    commentId,
                    cancellationToken);

                return;
            }

            await using var store =
                await this.daqStoreFactory.OpenAsync(
                    session.DatabaseFileName,
                    cancellationToken);

            await store.DeleteCommentAsync(
                commentId,
                cancellationToken);
        }
    }
}
