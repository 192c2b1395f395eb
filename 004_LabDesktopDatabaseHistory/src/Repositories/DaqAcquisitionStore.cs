/*
 * Persists and reads one run's recorded history through a single EF Core context. It covers
 * acquisitions, the session history snapshot, metadata, recipe writes, criterion and occurrence
 * markers, comments, annotations, productivity records, the import receipt, and label, report and
 * database-row artifacts with their send attempts. Every database operation except streaming goes
 * through SerializedAsync, and StreamAcquisitionsAsync and DisposeAsync take the same semaphore
 * themselves, so only one caller uses the context at a time. Writes add, save, then detach their
 * entities, and reads use AsNoTracking with an explicit order. Attempts are inserted by a Begin
 * call in Sending state and finished once by a conditional Complete update.
 */
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History.Repositories;

/// <summary>
/// The database store. One context per instance, one row per acquisition.
/// </summary>
internal sealed class DaqAcquisitionStore(DaqDbContext context)
    : IDaqAcquisitionStore, IAsyncDisposable
{
    /// <summary>
    /// Shared by every operation and disposed by DisposeAsync. A DbContext does not support
    /// concurrent use, so all access to it goes through _mutex.
    /// </summary>
    private readonly DaqDbContext _context = context;
    /// <summary>
    /// A count of one makes it a mutual-exclusion lock. Both SerializedAsync and
    /// StreamAcquisitionsAsync hold it for the whole database exchange.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>
    /// Runs one database operation under the lock and returns its result. Write operations return
    /// true only to fit the generic signature, and their public Task hides that value. On any
    /// exception, including cancellation, the whole change tracker is cleared before rethrowing,
    /// which also detaches entities that earlier successful operations left tracked.
    /// </summary>
    private async Task<T> SerializedAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // The wait sits outside the try. If the token is cancelled while waiting, the exception
        // escapes without a Release for a lock that was never taken and without clearing the
        // tracker.
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            // The operation is awaited inside the try, so asynchronous faults reach the catch
            // rather than escaping through an unobserved task.
            return await operation();
        }
        catch
        {
            // A cancelled or failed save must not leave its staged entity for
            // a later save to insert as a duplicate history record.
            _context.ChangeTracker.Clear();
            throw;
        }
        finally
        {
            // Runs on success and on failure, so a thrown operation does not block every later
            // caller.
            _mutex.Release();
        }
    }

    /// <summary>
    /// Inserts one acquisition row. Because this method is not async, a misaligned row throws
    /// straight from the call, before any Task exists and without taking the lock.
    /// </summary>
    public Task AppendAsync(DaqAcquisition acquisition, CancellationToken cancellationToken = default)
    {
        EnsureAligned(acquisition);

        return SerializedAsync(async () =>
        {
            await _context.Acquisitions.AddAsync(acquisition, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            // Detaching after the save keeps the tracker from growing with every appended row. It
            // also means a later failure's ChangeTracker.Clear cannot affect rows that are already
            // stored.
            _context.Entry(acquisition).State = EntityState.Detached;

            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Inserts an acquisition together with the criterion windows that opened at it. Markers
    /// already stored for the same criterion and cycle are skipped.
    /// </summary>
    public Task AppendAsync(
        DaqAcquisition acquisition,
        IReadOnlyCollection<RunCriterionWindowMarker> openedWindows,
        CancellationToken cancellationToken = default)
    {
        // With no markers this is the plain append, including its alignment check and detach.
        if (openedWindows.Count == 0) return AppendAsync(acquisition, cancellationToken);
        EnsureAligned(acquisition);

        return SerializedAsync(async () =>
        {
            // Marker insertion is idempotent so an I/O retry cannot create a
            // second fact for the same (criterion, cycle).
            var added = new List<RunCriterionWindowMarker>(openedWindows.Count);
            // Each marker's existence is checked against the database with a no-tracking query.
            // Markers staged earlier in this same loop are not part of that check.
            foreach (var marker in openedWindows)
            {
                var exists = await _context.RunCriterionWindowMarkers
                    .AsNoTracking()
                    .AnyAsync(
                        candidate => candidate.SourceCriterionId == marker.SourceCriterionId
                            && candidate.CycleIndex == marker.CycleIndex,
                        cancellationToken);
                // A stored marker is left untouched and is not added to the detach list, because
                // it was never attached.
                if (exists) continue;
                await _context.RunCriterionWindowMarkers.AddAsync(marker, cancellationToken);
                added.Add(marker);
            }

            // The markers and the acquisition are saved by one SaveChangesAsync. EF wraps that
            // call in a transaction, so either all of them are written or none are.
            await _context.Acquisitions.AddAsync(acquisition, cancellationToken);
            try
            {
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                // Detaching runs even when the save fails, before SerializedAsync clears the
                // tracker. Only markers that were attached in the loop are detached.
                _context.Entry(acquisition).State = EntityState.Detached;
                foreach (var marker in added)
                    _context.Entry(marker).State = EntityState.Detached;
            }
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Inserts a batch of acquisitions with a single save.
    /// </summary>
    public Task AppendRangeAsync(
        IReadOnlyCollection<DaqAcquisition> acquisitions,
        CancellationToken cancellationToken = default)
    {
        // An empty batch finishes at once without taking the lock or touching the database.
        if (acquisitions.Count == 0) return Task.CompletedTask;

        // Every row is checked before anything is staged, so one misaligned row rejects the whole
        // batch and nothing is written. The throw happens synchronously from the call.
        foreach (var acquisition in acquisitions)
        {
            EnsureAligned(acquisition);
        }

        return SerializedAsync(async () =>
        {
            // One AddRange and one SaveChangesAsync, so the batch is committed as a unit.
            await _context.Acquisitions.AddRangeAsync(acquisitions, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            foreach (var acquisition in acquisitions)
            {
                _context.Entry(acquisition).State = EntityState.Detached;
            }
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Rejects an acquisition whose IsAligned is false. It is used by all three append paths before
    /// any database work.
    /// </summary>
    private static void EnsureAligned(DaqAcquisition acquisition)
    {
        if (!acquisition.IsAligned)
        {
            throw new InvalidOperationException(
                "An acquisition row must contain exactly one quality for each value slot.");
        }
    }

    /// <summary>
    /// Loads every acquisition into memory. Timestamp orders the rows, and Id breaks ties so rows
    /// with equal timestamps always come back in the same order.
    /// </summary>
    public Task<IReadOnlyList<DaqAcquisition>> GetAcquisitionsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<DaqAcquisition>>(async () => await _context.Acquisitions
            .AsNoTracking()
            .OrderBy(a => a.Timestamp)
            .ThenBy(a => a.Id)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Yields acquisitions one at a time in the same order as GetAcquisitionsAsync, without loading
    /// them all into memory first.
    /// </summary>
    public async IAsyncEnumerable<DaqAcquisition> StreamAcquisitionsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The lock is held for the whole enumeration, not per row. Every other store call,
        // including DisposeAsync, waits until the consumer finishes or disposes the enumerator.
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            IAsyncEnumerable<DaqAcquisition> rows = _context.Acquisitions
                .AsNoTracking()
                .OrderBy(a => a.Timestamp)
                .ThenBy(a => a.Id)
                .AsAsyncEnumerable();
            // The enumerator is disposed when the loop ends or the caller stops early, which
            // closes the underlying data reader before the lock is released.
            await using var enumerator = rows.WithCancellation(cancellationToken).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                var acquisition = enumerator.Current;
                // Cancellation is also checked after each row is read, so a cancelled consumer
                // stops between rows even when MoveNextAsync has already returned one.
                cancellationToken.ThrowIfCancellationRequested();
                yield return acquisition;
            }
        }
        finally
        {
            // Runs when the iterator completes, faults, or is disposed after a break. An
            // enumeration that is neither finished nor disposed keeps the lock.
            _mutex.Release();
        }
    }

    /// <summary>
    /// Replaces the stored history for the incoming SessionId with the given graph. It deletes any
    /// existing history with its groups and channels, then inserts the new one.
    /// </summary>
    public Task SaveHistoryAsync(DaqHistory history, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            // An explicit transaction spans both saves, so readers never see the old history
            // deleted without the new one inserted. Disposing it without a commit rolls both saves
            // back.
            await using var transaction = await _context.Database
                .BeginTransactionAsync(cancellationToken);
            try
            {
                // Groups and channels are loaded together with the parent in one SQL statement and
                // tracked, so they can be removed explicitly.
                var existing = await _context.Histories
                    .AsSingleQuery()
                    .Include(h => h.Groups)
                    .Include(h => h.Channels)
                    .FirstOrDefaultAsync(
                        h => h.SessionId == history.SessionId,
                        cancellationToken);
                if (existing is not null)
                {
                    // Only touch the staged graphs when one exists: with
                    // tracking enabled RemoveRange would otherwise attach
                    // empty collections and turn every later AddAsync of the
                    // parent into a full-graph UPDATE.
                    _context.GroupSnapshots.RemoveRange(existing.Groups);
                    _context.ChannelSnapshots.RemoveRange(existing.Channels);
                    // The deletion is saved before the insert, so old child rows are gone before
                    // rows for the same session are added.
                    _context.Histories.Remove(existing);
                    await _context.SaveChangesAsync(cancellationToken);
                }
                await _context.Histories.AddAsync(history, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
                // Committed only after both saves succeed. Any exception before this point leaves
                // the transaction to be rolled back by await using.
                await transaction.CommitAsync(cancellationToken);
                return true;
            }
            catch
            {
                // Clearing here drops the deleted old graph and the staged new graph. Without it,
                // a later save on the same context would replay those changes.
                _context.ChangeTracker.Clear();
                throw;
            }
        },
        cancellationToken);

    /// <summary>
    /// Returns the first history row the database yields, with channels and groups, or null when
    /// none has been saved. It does not filter by session.
    /// </summary>
    public Task<DaqHistory?> GetHistoryAsync(CancellationToken cancellationToken = default) =>
        SerializedAsync(async () => await _context.Histories
            .AsSingleQuery()
            .AsNoTracking()
            .Include(h => h.Channels)
            .Include(h => h.Groups)
            .FirstOrDefaultAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts metadata values in one save. An empty collection returns at once without the lock or
    /// a database call.
    /// </summary>
    public Task SaveMetadataAsync(
        IReadOnlyCollection<RunMetadataValue> values,
        CancellationToken cancellationToken = default)
    {
        if (values.Count == 0) return Task.CompletedTask;
        return SerializedAsync(async () =>
        {
            await _context.RunMetadataValues.AddRangeAsync(values, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            foreach (var value in values)
            {
                _context.Entry(value).State = EntityState.Detached;
            }
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns all metadata values ordered by their Order field.
    /// </summary>
    public Task<IReadOnlyList<RunMetadataValue>> GetMetadataAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunMetadataValue>>(async () => await _context.RunMetadataValues
            .AsNoTracking()
            .OrderBy(v => v.Order)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts one recipe write and detaches it. No duplicate check is made here, so repeated calls
    /// insert repeated rows.
    /// </summary>
    public Task AppendRecipeWriteAsync(
        RunRecipeWrite write, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            await _context.RunRecipeWrites.AddAsync(write, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            _context.Entry(write).State = EntityState.Detached;
            return true;
        }, cancellationToken);

    /// <summary>
    /// Returns every recipe write ordered by WrittenAt.
    /// </summary>
    public Task<IReadOnlyList<RunRecipeWrite>> GetRecipeWritesAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunRecipeWrite>>(async () => await _context.RunRecipeWrites
            .AsNoTracking()
            .OrderBy(w => w.WrittenAt)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts a criterion result unless one already exists for the same SourceCriterionId and
    /// CycleIndex.
    /// </summary>
    public Task AppendCriterionResultAsync(
        RunCriterionResult result, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            // Closing is idempotent so a database I/O retry cannot insert a
            // second result for the same (criterion, cycle).
            var exists = await _context.RunCriterionResults
                .AsNoTracking()
                .AnyAsync(
                    candidate => candidate.SourceCriterionId == result.SourceCriterionId
                        && candidate.CycleIndex == result.CycleIndex,
                    cancellationToken);
            // A duplicate is reported as success with nothing written, so a retry looks the same
            // to the caller as the first call.
            if (exists) return true;

            await _context.RunCriterionResults.AddAsync(result, cancellationToken);
            try
            {
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                // Detached in finally, so a failed save does not leave the result staged.
                _context.Entry(result).State = EntityState.Detached;
            }
            return true;
        }, cancellationToken);

    public Task<IReadOnlyList<RunCriterionResult>> GetCriterionResultsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunCriterionResult>>(async () => await _context.RunCriterionResults
            .AsNoTracking()
            .OrderBy(r => r.ClosedAt)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts one window marker, skipping it when a marker for the same SourceCriterionId and
    /// CycleIndex exists. This uses the same key as the marker loop in the acquisition append.
    /// </summary>
    public Task AppendCriterionWindowMarkerAsync(
        RunCriterionWindowMarker marker,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            var exists = await _context.RunCriterionWindowMarkers
                .AsNoTracking()
                .AnyAsync(
                    candidate => candidate.SourceCriterionId == marker.SourceCriterionId
                        && candidate.CycleIndex == marker.CycleIndex,
                    cancellationToken);
            if (exists) return true;

            await _context.RunCriterionWindowMarkers.AddAsync(marker, cancellationToken);
            try
            {
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                _context.Entry(marker).State = EntityState.Detached;
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Returns every window marker ordered by OpenedAt.
    /// </summary>
    public Task<IReadOnlyList<RunCriterionWindowMarker>> GetCriterionWindowMarkersAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunCriterionWindowMarker>>(async () => await _context.RunCriterionWindowMarkers
            .AsNoTracking()
            .OrderBy(marker => marker.OpenedAt)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts an occurrence observation marker unless one with the same OccurrenceId and
    /// ObservationId pair is stored. A repeat returns success without writing.
    /// </summary>
    public Task AppendOccurrenceObservationMarkerAsync(
        RunOccurrenceObservationMarker marker,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            var exists = await _context.RunOccurrenceObservationMarkers
                .AsNoTracking()
                .AnyAsync(
                    candidate => candidate.OccurrenceId == marker.OccurrenceId
                        && candidate.ObservationId == marker.ObservationId,
                    cancellationToken);
            if (exists) return true;
            await _context.RunOccurrenceObservationMarkers.AddAsync(marker, cancellationToken);
            try
            {
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                _context.Entry(marker).State = EntityState.Detached;
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Returns every observation marker ordered by Sequence.
    /// </summary>
    public Task<IReadOnlyList<RunOccurrenceObservationMarker>> GetOccurrenceObservationMarkersAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunOccurrenceObservationMarker>>(async () => await _context.RunOccurrenceObservationMarkers
            .AsNoTracking()
            .OrderBy(marker => marker.Sequence)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts an occurrence event keyed only by its Id. An event whose Id is already stored is
    /// treated as written.
    /// </summary>
    public Task AppendOccurrenceEventAsync(
        RunOccurrenceEvent occurrenceEvent,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            var exists = await _context.RunOccurrenceEvents
                .AsNoTracking()
                .AnyAsync(
                    candidate => candidate.Id == occurrenceEvent.Id,
                    cancellationToken);
            if (exists) return true;

            await _context.RunOccurrenceEvents.AddAsync(occurrenceEvent, cancellationToken);
            try
            {
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                _context.Entry(occurrenceEvent).State = EntityState.Detached;
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Orders by At first. Events at the same instant are then ordered by observation start,
    /// observation id, and sequence within that observation.
    /// </summary>
    public Task<IReadOnlyList<RunOccurrenceEvent>> GetOccurrenceEventsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunOccurrenceEvent>>(async () => await _context.RunOccurrenceEvents
            .AsNoTracking()
            .OrderBy(occurrence => occurrence.At)
            .ThenBy(occurrence => occurrence.ObservationStartedAt)
            .ThenBy(occurrence => occurrence.ObservationId)
            .ThenBy(occurrence => occurrence.ObservationSequence)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts one comment and detaches it, with no duplicate check.
    /// </summary>
    public Task AppendCommentAsync(RunComment comment, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            await _context.RunComments.AddAsync(comment, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            _context.Entry(comment).State = EntityState.Detached;
            return true;
        }, cancellationToken);

    /// <summary>
    /// Sets a comment's text and EditedAt. An unknown id throws a ProcessConfigurationException
    /// carrying the CommentMissing refusal rather than returning quietly.
    /// </summary>
    public Task UpdateCommentAsync(
        Guid commentId, string text, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            // This lookup is tracked, because the entity is changed in place and saved as an
            // UPDATE of the changed columns.
            var comment = await _context.RunComments
                .FirstOrDefaultAsync(c => c.Id == commentId, cancellationToken)
                ?? throw new ProcessConfigurationException(
                    ProcedureRefusal.For(
                        ProcedureRefusalReason
                            .CommentMissing));
            comment.Text = text;
            // EditedAt is set by the store in UTC at save time, not supplied by the caller.
            comment.EditedAt = DateTimeOffset.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Removes a comment by id. A missing comment is not an error.
    /// </summary>
    public Task DeleteCommentAsync(Guid commentId, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            var comment = await _context.RunComments
                .FirstOrDefaultAsync(c => c.Id == commentId, cancellationToken);
            // The false result only ends the operation without a save, because the public Task
            // carries no value.
            if (comment is null) return false;
            _context.RunComments.Remove(comment);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }, cancellationToken);

    public Task<IReadOnlyList<RunComment>> GetCommentsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunComment>>(async () => await _context.RunComments
            .AsNoTracking()
            .OrderBy(c => c.At)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts one annotation and detaches it, with no duplicate check.
    /// </summary>
    public Task AppendAnnotationAsync(
        RunAnnotation annotation, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            await _context.RunAnnotations.AddAsync(annotation, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
            _context.Entry(annotation).State = EntityState.Detached;
            return true;
        }, cancellationToken);

    /// <summary>
    /// Removes an annotation by id and does nothing when it is absent, in the same way as
    /// DeleteCommentAsync.
    /// </summary>
    public Task DeleteAnnotationAsync(
        Guid annotationId, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            var annotation = await _context.RunAnnotations
                .FirstOrDefaultAsync(a => a.Id == annotationId, cancellationToken);
            if (annotation is null) return false;
            _context.RunAnnotations.Remove(annotation);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Loads every annotation before sorting.
    /// </summary>
    public Task<IReadOnlyList<RunAnnotation>> GetAnnotationsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunAnnotation>>(async () => (await _context.RunAnnotations
            .AsNoTracking()
            .ToListAsync(cancellationToken))
            // SQLite cannot order by a DateTimeOffset, so the rows are ordered once read.
            .OrderBy(a => a.At)
            .ToList(),
            cancellationToken);

    /// <summary>
    /// Inserts or completes the productivity record for a SessionId and OccurrenceKey pair and
    /// returns the stored instance. A completed record is final: later calls return it unchanged.
    /// </summary>
    public Task<RunProductivityRecord> UpsertProductivityRecordAsync(
        RunProductivityRecord record, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            // IsCompleted and CompletedAt must agree: completed with an instant, or open with
            // none. Any other combination throws before the database is queried.
            if (record.IsCompleted != record.CompletedAt.HasValue)
                throw new InvalidOperationException(
                    "A productivity occurrence must have a completion instant exactly when completed.");
            // Tracked lookup, because an existing row may be updated through SetValues.
            var existing = await _context.RunProductivityRecords
                .FirstOrDefaultAsync(
                    candidate => candidate.SessionId == record.SessionId
                        && candidate.OccurrenceKey == record.OccurrenceKey,
                    cancellationToken);
            // With no stored record, the caller's instance is inserted and is the one returned.
            if (existing is null)
            {
                await _context.RunProductivityRecords.AddAsync(record, cancellationToken);
            }
            else
            {
                // Reads the completion flag as last loaded from or saved to the database, so the
                // decision ignores any in-memory change to the tracked instance.
                var originallyCompleted = _context.Entry(existing)
                    .OriginalValues.GetValue<bool>(nameof(RunProductivityRecord.IsCompleted));
                // A record stored as completed is never changed again, whatever the incoming
                // values say.
                if (originallyCompleted) return existing;
                // An open record does not overwrite another open one. Only a completion updates
                // the stored row, and nothing is saved in either early return.
                if (!record.IsCompleted) return existing;

                // A database identity and the occurrence identity describe the
                // same immutable provenance; never let a caller replace either.
                record.Id = existing.Id;
                record.SessionId = existing.SessionId;
                record.OccurrenceKey = existing.OccurrenceKey;
                record.ModelId = existing.ModelId;
                record.UnitId = existing.UnitId;
                record.ProcedureId = existing.ProcedureId;
                record.ModelName = existing.ModelName;
                record.UnitName = existing.UnitName;
                record.ProcedureName = existing.ProcedureName;
                record.CycleIndex = existing.CycleIndex;
                record.StartedAt = existing.StartedAt;
                // A caller elapsed-only completion input is not a zero
                // production quantity. Preserve the already observed count;
                // an actual zero-output completion remains representable.
                record.Quantity = record.Quantity == 0d ? existing.Quantity : record.Quantity;
                record.OutputUnit = existing.OutputUnit;
                record.ReferenceOutputRatePerHour =
                    existing.ReferenceOutputRatePerHour;
                // Copies the merged values, which are now the caller's record with stored identity
                // fields, onto the tracked entity. The caller's record object is therefore
                // modified by this call.
                _context.Entry(existing).CurrentValues.SetValues(record);
            }
            await _context.SaveChangesAsync(cancellationToken);
            // Returns the tracked existing instance, now holding the merged values, or the newly
            // inserted record.
            return existing ?? record;
        },
        cancellationToken);

    /// <summary>
    /// Returns records ordered by StartedAt, with OccurrenceKey breaking ties.
    /// </summary>
    public Task<IReadOnlyList<RunProductivityRecord>> GetProductivityRecordsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunProductivityRecord>>(async () => await _context.RunProductivityRecords
            .AsNoTracking()
            .OrderBy(record => record.StartedAt)
            .ThenBy(record => record.OccurrenceKey)
            .ToListAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Returns the first import receipt row, or null. This store only reads receipts.
    /// </summary>
    public Task<RunImportReceipt?> GetImportReceiptAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () => await _context.ImportReceipts
            .AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Inserts a label artifact with its values. The artifact must be saved before any print
    /// attempt is recorded for it.
    /// </summary>
    public Task AppendLabelArtifactAsync(
        RunLabelArtifact artifact,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            // Attempts are refused here. They are added only through BeginLabelPrintAttemptAsync
            // after the artifact exists.
            if (artifact.Attempts.Count > 0)
            {
                throw new InvalidOperationException(
                    "A label artifact must be durable before its first print attempt begins.");
            }
            // Each value is pointed at this artifact by key and navigation, so the single save
            // inserts the values with the correct foreign key.
            foreach (var value in artifact.Values)
            {
                value.ArtifactId = artifact.Id;
                value.Artifact = artifact;
            }
            try
            {
                await _context.RunLabelArtifacts.AddAsync(artifact, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                // Values are detached as well as the artifact, because AddAsync attached the whole
                // graph.
                foreach (var value in artifact.Values)
                    _context.Entry(value).State = EntityState.Detached;
                _context.Entry(artifact).State = EntityState.Detached;
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Returns all artifacts with values and attempts. A split query loads each collection in its
    /// own SQL statement instead of one joined result.
    /// </summary>
    public Task<IReadOnlyList<RunLabelArtifact>> GetLabelArtifactsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunLabelArtifact>>(async () =>
        {
            var artifacts = await _context.RunLabelArtifacts
                .AsNoTracking()
                .AsSplitQuery()
                .Include(artifact => artifact.Values)
                .Include(artifact => artifact.Attempts)
                .OrderBy(artifact => artifact.GeneratedAt)
                .ThenBy(artifact => artifact.Id)
                .ToListAsync(cancellationToken);
            // Child collections come back in no defined order, so they are sorted in memory.
            // Values are ordered by Order then Id, and attempts by StartedAt then Id.
            foreach (var artifact in artifacts)
            {
                artifact.Values = artifact.Values
                    .OrderBy(value => value.Order)
                    .ThenBy(value => value.Id)
                    .ToList();
                artifact.Attempts = artifact.Attempts
                    .OrderBy(attempt => attempt.StartedAt)
                    .ThenBy(attempt => attempt.Id)
                    .ToList();
            }
            return artifacts;
        },
        cancellationToken);

    /// <summary>
    /// Records that a print of an existing label artifact has started. The attempt must be in
    /// Sending state with no completion instant.
    /// </summary>
    public Task BeginLabelPrintAttemptAsync(
        Guid artifactId,
        RunLabelPrintAttempt attempt,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            // Only a fresh attempt is accepted. A completed or non-Sending attempt throws before
            // any query runs.
            if (attempt.Status != LabelPrintAttemptStatus.Sending ||
                attempt.CompletedAt is not null)
            {
                throw new InvalidOperationException(
                    "A print attempt must begin in Sending state without a completion instant.");
            }
            // The parent is checked first, so a missing artifact gives this message rather than a
            // foreign-key failure from the save.
            var exists = await _context.RunLabelArtifacts
                .AsNoTracking()
                .AnyAsync(artifact => artifact.Id == artifactId, cancellationToken);
            if (!exists)
                throw new InvalidOperationException("The label artifact no longer exists.");
            attempt.ArtifactId = artifactId;
            // The key alone links the attempt. Clearing the navigation keeps AddAsync from
            // attaching any artifact object the caller set.
            attempt.Artifact = null!;
            try
            {
                await _context.RunLabelPrintAttempts.AddAsync(attempt, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                _context.Entry(attempt).State = EntityState.Detached;
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Moves a Sending attempt to a terminal status exactly once. Completing an attempt that is
    /// already terminal changes nothing and still succeeds.
    /// </summary>
    public Task CompleteLabelPrintAttemptAsync(
        Guid attemptId,
        LabelPrintAttemptStatus status,
        string? error,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            if (status == LabelPrintAttemptStatus.Sending)
                throw new InvalidOperationException(
                    "A print attempt can only complete with a terminal status.");
            // ExecuteUpdateAsync issues one UPDATE directly in the database, bypassing the change
            // tracker. The Status filter makes only the first completion take effect.
            var changed = await _context.RunLabelPrintAttempts
                .Where(attempt => attempt.Id == attemptId && attempt.Status == LabelPrintAttemptStatus.Sending)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(attempt => attempt.Status, status)
                    .SetProperty(attempt => attempt.Error, error)
                    .SetProperty(attempt => attempt.CompletedAt, completedAt),
                    cancellationToken);
            // Zero rows means either that the attempt is already terminal or that it is missing.
            // For example, completing as failed after an earlier completion updates 0 rows; the
            // row still exists, so the call returns without change.
            if (changed == 0)
            {
                var exists = await _context.RunLabelPrintAttempts
                    .AsNoTracking()
                    .AnyAsync(attempt => attempt.Id == attemptId, cancellationToken);
                if (!exists)
                    throw new InvalidOperationException("The label print attempt no longer exists.");
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Inserts a report artifact, including its Content, and detaches it. It refuses an artifact
    /// that already carries attempts.
    /// </summary>
    public Task AppendReportArtifactAsync(
        RunReportArtifact artifact,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            if (artifact.Attempts.Count > 0)
                throw new InvalidOperationException(
                    "A report artifact must be durable before its first print attempt begins.");
            try
            {
                await _context.RunReportArtifacts.AddAsync(artifact, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally { _context.Entry(artifact).State = EntityState.Detached; }
            return true;
        }, cancellationToken);

    /// <summary>
    /// Lists report artifacts without their content. Each one carries its stored byte count and its
    /// attempts sorted by StartedAt then Id.
    /// </summary>
    public Task<IReadOnlyList<RunReportArtifact>> GetReportArtifactsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunReportArtifact>>(async () =>
        {
            // The byte count is computed in the query from Content's length, with 0 when Content
            // is null, and the attempts are projected already ordered.
            var listed = await _context.RunReportArtifacts
                .AsNoTracking()
                .OrderBy(artifact => artifact.GeneratedAt)
                .ThenBy(artifact => artifact.Id)
                .Select(artifact => new
                {
                    Artifact = artifact,
                    KeptBytes = artifact.Content == null ? 0L : (long)artifact.Content.Length,
                    Attempts = artifact.Attempts
                        .OrderBy(attempt => attempt.StartedAt)
                        .ThenBy(attempt => attempt.Id)
                        .ToList(),
                })
                .ToListAsync(cancellationToken);
            // Content is set to null and the byte count kept in KeptByteCount, so the list does
            // not hand document bytes to callers.
            return [.. listed.Select(row =>
            {
                row.Artifact.Content = null;
                row.Artifact.KeptByteCount = row.KeptBytes;
                row.Artifact.Attempts = row.Attempts;
                return row.Artifact;
            })];
        }, cancellationToken);

    /// <summary>
    /// Loads one report artifact with its content and sorted attempts, or returns null when the id
    /// is unknown.
    /// </summary>
    public Task<RunReportArtifact?> GetReportArtifactAsync(
        Guid artifactId, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            var artifact = await _context.RunReportArtifacts
                .AsNoTracking()
                .Include(candidate => candidate.Attempts)
                .FirstOrDefaultAsync(
                    candidate => candidate.Id == artifactId,
                    cancellationToken);
            if (artifact is not null)
            {
                artifact.Attempts = artifact.Attempts
                    .OrderBy(attempt => attempt.StartedAt)
                    .ThenBy(attempt => attempt.Id)
                    .ToList();
            }
            return artifact;
        }, cancellationToken);

    /// <summary>
    /// Starts a report print attempt with the same rules as the label version. It must be Sending
    /// with no completion instant and the artifact must exist, and the navigation is cleared before
    /// insert.
    /// </summary>
    public Task BeginReportPrintAttemptAsync(
        Guid artifactId, RunReportPrintAttempt attempt,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            if (attempt.Status != LabelPrintAttemptStatus.Sending ||
                attempt.CompletedAt is not null)
                throw new InvalidOperationException(
                    "A print attempt must begin in Sending state without a completion instant.");
            var exists = await _context.RunReportArtifacts.AsNoTracking()
                .AnyAsync(artifact => artifact.Id == artifactId, cancellationToken);
            if (!exists)
                throw new InvalidOperationException("The report artifact no longer exists.");
            attempt.ArtifactId = artifactId;
            attempt.Artifact = null!;
            try
            {
                await _context.RunReportPrintAttempts.AddAsync(attempt, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally { _context.Entry(attempt).State = EntityState.Detached; }
            return true;
        }, cancellationToken);

    /// <summary>
    /// Terminal completion of a report print attempt. A second completion updates nothing, and only
    /// a missing attempt throws.
    /// </summary>
    public Task CompleteReportPrintAttemptAsync(
        Guid attemptId, LabelPrintAttemptStatus status, string? error,
        DateTimeOffset completedAt, CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            if (status == LabelPrintAttemptStatus.Sending)
                throw new InvalidOperationException(
                    "A print attempt can only complete with a terminal status.");
            var changed = await _context.RunReportPrintAttempts
                .Where(attempt => attempt.Id == attemptId &&
                    attempt.Status == LabelPrintAttemptStatus.Sending)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(attempt => attempt.Status, status)
                    .SetProperty(attempt => attempt.Error, error)
                    .SetProperty(attempt => attempt.CompletedAt, completedAt),
                    cancellationToken);
            if (changed == 0)
            {
                var exists = await _context.RunReportPrintAttempts.AsNoTracking()
                    .AnyAsync(attempt => attempt.Id == attemptId, cancellationToken);
                if (!exists)
                    throw new InvalidOperationException("The report print attempt no longer exists.");
            }
            return true;
        }, cancellationToken);

    /// <summary>
    /// Inserts a database row with its values, which must happen before any send attempt for it is
    /// recorded.
    /// </summary>
    public Task AppendDatabaseRowAsync(
        RunDatabaseRow row,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            // Attempts are added only through BeginDatabaseRowAttemptAsync once the row is stored.
            if (row.Attempts.Count > 0)
            {
                throw new InvalidOperationException(
                    "A database row must be durable before its first attempt begins.");
            }
            try
            {
                await _context.RunDatabaseRows.AddAsync(row, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                // The values are attached with the row by AddAsync, so they are detached along
                // with it, even when the save fails.
                foreach (var value in row.Values)
                    _context.Entry(value).State = EntityState.Detached;
                _context.Entry(row).State = EntityState.Detached;
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Returns rows ordered by CreatedAt then Id. Values and attempts are loaded by split query and
    /// sorted in memory: values by Order, attempts by StartedAt then Id.
    /// </summary>
    public Task<IReadOnlyList<RunDatabaseRow>> GetDatabaseRowsAsync(
        CancellationToken cancellationToken = default) =>
        SerializedAsync<IReadOnlyList<RunDatabaseRow>>(async () =>
        {
            var rows = await _context.RunDatabaseRows
                .AsNoTracking()
                .AsSplitQuery()
                .Include(row => row.Values)
                .Include(row => row.Attempts)
                .OrderBy(row => row.CreatedAt)
                .ThenBy(row => row.Id)
                .ToListAsync(cancellationToken);
            foreach (var row in rows)
            {
                row.Values = row.Values
                    .OrderBy(value => value.Order)
                    .ToList();
                row.Attempts = row.Attempts
                    .OrderBy(attempt => attempt.StartedAt)
                    .ThenBy(attempt => attempt.Id)
                    .ToList();
            }
            return rows;
        },
        cancellationToken);

    /// <summary>
    /// Starts a send attempt for an existing database row. The attempt must be in Sending state
    /// with no completion instant, and is linked by RowId only.
    /// </summary>
    public Task BeginDatabaseRowAttemptAsync(
        Guid rowId,
        RunDatabaseRowAttempt attempt,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            if (attempt.Status != DatabaseRowAttemptStatus.Sending ||
                attempt.CompletedAt is not null)
            {
                throw new InvalidOperationException(
                    "A database row attempt must begin in Sending state without a completion instant.");
            }
            var exists = await _context.RunDatabaseRows
                .AsNoTracking()
                .AnyAsync(row => row.Id == rowId, cancellationToken);
            if (!exists)
                throw new InvalidOperationException("The database row no longer exists.");
            attempt.RowId = rowId;
            attempt.Row = null!;
            try
            {
                await _context.RunDatabaseRowAttempts.AddAsync(attempt, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                _context.Entry(attempt).State = EntityState.Detached;
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Completes a database row attempt with a terminal status. The UPDATE only touches an attempt
    /// still in Sending, so the first completion wins and a missing attempt throws.
    /// </summary>
    public Task CompleteDatabaseRowAttemptAsync(
        Guid attemptId,
        DatabaseRowAttemptStatus status,
        string? error,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default) =>
        SerializedAsync(async () =>
        {
            if (status == DatabaseRowAttemptStatus.Sending)
            {
                throw new InvalidOperationException(
                    "A database row attempt can only complete with a terminal status.");
            }
            var changed = await _context.RunDatabaseRowAttempts
                .Where(attempt => attempt.Id == attemptId
                    && attempt.Status == DatabaseRowAttemptStatus.Sending)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(attempt => attempt.Status, status)
                    .SetProperty(attempt => attempt.Error, error)
                    .SetProperty(attempt => attempt.CompletedAt, completedAt),
                    cancellationToken);
            if (changed == 0)
            {
                var exists = await _context.RunDatabaseRowAttempts
                    .AsNoTracking()
                    .AnyAsync(attempt => attempt.Id == attemptId, cancellationToken);
                if (!exists)
                    throw new InvalidOperationException("The database row attempt no longer exists.");
            }
            return true;
        },
        cancellationToken);

    /// <summary>
    /// Disposes the context only after any running operation or open stream has released the lock.
    /// There is no timeout or token, so it waits as long as that takes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Taking the lock here keeps the context from being disposed in the middle of a query.
        await _mutex.WaitAsync();
        try
        {
            await _context.DisposeAsync();
        }
        finally
        {
            _mutex.Release();
            // The semaphore is disposed last, after the Release, because releasing a disposed
            // semaphore throws.
            _mutex.Dispose();
        }
    }
}
