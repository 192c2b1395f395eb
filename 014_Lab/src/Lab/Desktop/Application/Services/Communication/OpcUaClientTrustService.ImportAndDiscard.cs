/*
 * Handles operator decisions on OPC UA client certificates, disposes the service, reads
 * certificates from a directory store and expires enrollment windows. Discard and import each hold
 * asyncGate for their whole run, so they never overlap each other. The in-memory record
 * collections are read and changed only inside stateLock, while store-directory work happens
 * outside it. Discard snapshots the pending fingerprints, works on the store directories, then
 * drops only the records that succeeded. Import writes the trusted store first, merges the
 * in-memory record, then queues store cleanup, metadata flush and validator reload in that order.
 */
using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Log = Serilog.Log;

namespace Lab.Desktop.Application.Services.Communication;

public sealed partial class OpcUaClientTrustService : IOpcUaClientTrustService, IAsyncDisposable
{
    /// <summary>
    /// Returns how many pending requests were discarded. A single failure does not stop the rest;
    /// cancellation does. For example, with three pending requests where one move throws, the
    /// result is 2 and the failed count is 1.
    /// </summary>
    public async Task<int> DiscardPendingAsync(
        string discardedBy,
        CancellationToken cancellation)
    {
        await asyncGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // The fingerprints are copied out under the lock so the slow directory work below runs
            // without holding it.
            string[] pendingEntries;
            using (stateLock.EnterScope())
            {
                pendingEntries = clientRecords.Values
                    .Where(static entry => entry.Info.State == OpcUaClientTrustState.Pending)
                    .Select(static entry => entry.Info.Fingerprint)
                    .ToArray();
            }

            // With nothing pending, the method returns early, so nothing is persisted and no view
            // change is raised.
            if (pendingEntries.Length == 0)
            {
                return 0;
            }

            var discarded = new List<string>(pendingEntries.Length);
            var failed = 0;
            foreach (var fingerprint in pendingEntries)
            {
                // A fingerprint counts as discarded only if both the pending and rejected
                // directory calls succeed; otherwise its in-memory record stays in place.
                try
                {
                    await MoveRecordAsync(pendingDirectory, fingerprint, cancellation).ConfigureAwait(false);
                    await MoveRecordAsync(rejectedDirectory, fingerprint, cancellation).ConfigureAwait(false);
                    discarded.Add(fingerprint);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    failed++;
                    Log.Warning(
                        exception,
                        "The OPC UA client request {Fingerprint} could not be discarded and remains in the review list.",
                        fingerprint);
                }
            }

            // Only the successful fingerprints are removed, from all four collections, so a failed
            // one still shows for review.
            using (stateLock.EnterScope())
            {
                foreach (var fingerprint in discarded)
                {
                    clientRecords.Remove(fingerprint);
                    observations.Remove(fingerprint);
                    pendingAddClientFingerprints.Remove(fingerprint);
                    identifiedFingerprints.Remove(fingerprint);
                }
            }
            ResetIdleAttempts();

            try
            {
                // CancellationToken.None is used because the in-memory state has already changed;
                // a failure here is only logged and the call still succeeds.
                await PersistAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Warning(
                    exception,
                    "The discarded OPC UA client requests are already off the PKI stores, but the client-access metadata could not be rewritten. It is reconciled on startup.");
            }

            RaiseViewChanged();
            Log.Information(
                "{DiscardedCount} OPC UA client certificate(s) waiting for review were discarded by {Operator}; {FailedCount} could not be removed.",
                discarded.Count,
                NormalizeStatusText(discardedBy),
                failed);
            return discarded.Count;
        }
        finally
        {
            asyncGate.Release();
        }
    }

    /// <summary>
    /// Trusts a certificate given as DER bytes and returns its record info; this path either
    /// returns a value or throws, never null.
    /// </summary>
    public async Task<OpcUaClientCertificateInfo?> ImportAndTrustAsync(
        byte[] certificateDer,
        string operatorName,
        CancellationToken cancellation)
    {
        await asyncGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            using var certificate = ParseCertificate(certificateDer);
            var exportedDer = certificate.Export(X509ContentType.Cert);
            // The fingerprint is computed from the re-exported certificate rather than the
            // caller's bytes, so it matches fingerprints taken elsewhere from Export.
            var fingerprint = ComputeFingerprint(exportedDer);
            var now = timeProvider.GetUtcNow();

            ClientRecord? previous;
            using (stateLock.EnterScope())
            {
                clientRecords.TryGetValue(fingerprint, out previous);
            }

            // An earlier record supplies FirstSeenUtc and AttemptCount; without one, both start
            // fresh at now and 0.
            var entry = CreateRecord(
                certificate,
                exportedDer,
                OpcUaClientTrustState.Trusted,
                previous?.Info.FirstSeenUtc ?? now,
                previous?.Info.AttemptCount ?? 0,
                now,
                NormalizeStatusText(operatorName));

            // Keeps the earlier LastSeenUtc rather than the now that CreateRecord was given.
            if (previous is not null)
            {
                var preservedEntry = entry with
                {
                    Info = entry.Info with
                    {
                        LastSeenUtc = previous.Info.LastSeenUtc,
                    },
                };
                entry = preservedEntry;
            }

            // If writing the trusted store throws, the exception leaves before any in-memory
            // record changes.
            await TrustCertificateAsync(trustedDirectory, certificate, cancellation).ConfigureAwait(false);
            // Remove from every other store so the import converges as
            // trusted AND clears any prior rejection / pending copy.
            if (previous?.Info.State == OpcUaClientTrustState.Blocked)
            {
                await MoveRecordAsync(blockedDirectory, fingerprint, cancellation).ConfigureAwait(false);
            }

            // The record is read again because the lock was released since the first read; counts
            // take the larger value and LastSeenUtc the later one, so 4 here and 6 stored gives 6.
            using (stateLock.EnterScope())
            {
                if (clientRecords.TryGetValue(fingerprint, out var existing))
                {
                    entry = entry with
                    {
                        Info = entry.Info with
                        {
                            AttemptCount = Math.Max(entry.Info.AttemptCount, existing.Info.AttemptCount),
                            LastSeenUtc = LaterOf(entry.Info.LastSeenUtc, existing.Info.LastSeenUtc),
                        },
                    };
                }
                clientRecords[fingerprint] = entry;
                pendingAddClientFingerprints.Remove(fingerprint);
                identifiedFingerprints.Remove(fingerprint);
            }

            ResetIdleAttempts();
            // These follow-up steps run through QueueDecisionAsync with a description and no
            // cancellation, after the record is already trusted in memory.
            await QueueDecisionAsync(
                fingerprint,
                "remove the pending-store copy",
                () => MoveRecordAsync(pendingDirectory, fingerprint, CancellationToken.None)).ConfigureAwait(false);
            await QueueDecisionAsync(
                fingerprint,
                "remove the SDK rejected-store copy",
                () => MoveRecordAsync(rejectedDirectory, fingerprint, CancellationToken.None)).ConfigureAwait(false);
            await QueueDecisionAsync(
                fingerprint,
                "remove the blocked-store copy",
                () => MoveRecordAsync(blockedDirectory, fingerprint, CancellationToken.None)).ConfigureAwait(false);
            await QueueDecisionAsync(fingerprint, "persist client-access metadata", FlushAsync).ConfigureAwait(false);
            await QueueDecisionAsync(fingerprint, "refresh the live certificate validator", ReloadAsync).ConfigureAwait(false);
            Log.Information(
                "OPC UA client certificate {Fingerprint} was imported and trusted by {Operator}.",
                fingerprint,
                entry.Info.DecisionBy);
            RaiseViewChanged();
            return entry.Info;
        }
        finally
        {
            asyncGate.Release();
        }
    }

    /// <summary>
    /// The disposed flag makes repeated calls return at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        CancelEnrollment();
        // Completing the observation writer and cancelling shutdownSource let the worker finish; a
        // cancellation it raises is swallowed.
        observationQueue.Writer.TryComplete();
        await shutdownSource.CancelAsync().ConfigureAwait(false);
        if (workerTask is not null)
        {
            try
            {
                await workerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // The source, gate and telemetry are disposed only after the worker task has been awaited.
        shutdownSource.Dispose();
        asyncGate.Dispose();
        telemetry.Dispose();
    }

    /// <summary>
    /// Opens the store without private keys and returns each certificate as DER bytes, disposing
    /// every enumerated certificate after export; the store is closed even if enumeration throws.
    /// </summary>
    private async Task<IReadOnlyList<byte[]>> LoadCertificatesAsync(string storePath, CancellationToken cancellation)
    {
        using var store = new DirectoryCertificateStore(telemetry);
        store.Open(storePath, noPrivateKeys: true);
        try
        {
            var certificates = await store.EnumerateAsync(cancellation).ConfigureAwait(false);
            var result = new List<byte[]>(certificates.Count);
            foreach (var certificate in certificates)
            {
                using (certificate)
                {
                    result.Add(certificate.Export(X509ContentType.Cert));
                }
            }

            return result;
        }
        finally
        {
            store.Close();
        }
    }

    /// <summary>
    /// Waits authoritativeDuration on timeProvider; cancelling the enrollment token makes it return
    /// without touching state.
    /// </summary>
    private async Task SchedulePersistenceAsync(
        DateTimeOffset deadline,
        TimeSpan authoritativeDuration,
        CancellationTokenSource enrollment)
    {
        try
        {
            await Task.Delay(authoritativeDuration, timeProvider, enrollment.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var expired = false;
        using (stateLock.EnterScope())
        {
            // The window is cleared only if this call's token source and deadline are still
            // current, so an older timer cannot end a newer enrollment.
            if (ReferenceEquals(enrollmentCancellation, enrollment) &&
                enrollmentEndsUtc == deadline)
            {
                enrollmentCancellation = null;
                enrollmentEndsUtc = null;
                expired = true;
            }
        }

        // The token source is disposed after the delay whether or not it was still current.
        enrollment.Dispose();
        if (expired)
        {
            RaiseViewChanged();
        }
    }
}
