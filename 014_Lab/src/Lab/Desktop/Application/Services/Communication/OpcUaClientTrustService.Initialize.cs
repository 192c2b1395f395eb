/*
 * Rebuilds the in-memory client trust table at startup from saved JSON metadata and the pending,
 * trusted and blocked certificate stores. Each certificate's state comes from the store it was
 * found in, while timestamps, attempt counts and decision data come from the metadata when
 * present. Certificates in the own directory are dropped, the stores for other states are
 * reconciled, and only the 100 most recently seen pending records are kept. The result replaces
 * clientRecords under stateLock and is persisted, then a background task starts, all inside
 * asyncGate.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Serilog;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// Reconciles OPC UA client-certificate PKI state into the durable local trust model.
/// </summary>
public sealed partial class OpcUaClientTrustService : IOpcUaClientTrustService, IAsyncDisposable
{
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await asyncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Repeat calls after a successful start do nothing, but if an earlier attempt threw
            // before the flag was set, the whole rebuild runs again.
            if (isWorkerRunning)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(clientAccessFile)!);
            IReadOnlyDictionary<string, ClientMetadata> snapshot = await LoadRecordsAsync(cancellationToken).ConfigureAwait(false);
            Dictionary<string, ClientRecord> entries = new(StringComparer.Ordinal);
            // The stores are scanned as pending, then trusted, then blocked, and each later scan
            // overwrites an entry with the same fingerprint. A certificate found in both trusted
            // and blocked therefore ends up Blocked.
            await ReplaceRecordsAsync(entries, snapshot, pendingDirectory, OpcUaClientTrustState.Pending, cancellationToken).ConfigureAwait(false);
            await ReplaceRecordsAsync(entries, snapshot, GetStorePath(OpcUaClientTrustState.Trusted), OpcUaClientTrustState.Trusted, cancellationToken).ConfigureAwait(false);
            await ReplaceRecordsAsync(entries, snapshot, blockedDirectory, OpcUaClientTrustState.Blocked, cancellationToken).ConfigureAwait(false);

            IReadOnlyList<byte[]> ownCertificates = await LoadCertificatesAsync(ownDirectory, cancellationToken).ConfigureAwait(false);
            HashSet<string> ownFingerprints = ownCertificates.Select(ComputeFingerprint).ToHashSet(StringComparer.Ordinal);
            // Own certificates never stay in the table: each is removed, and MoveRecordAsync is
            // called for every state store and for the rejected directory.
            foreach (string fingerprint in ownFingerprints)
            {
                entries.Remove(fingerprint);
                foreach (string storePath in AllStorePaths)
                    await MoveRecordAsync(storePath, fingerprint, cancellationToken).ConfigureAwait(false);
                await MoveRecordAsync(rejectedDirectory, fingerprint, cancellationToken).ConfigureAwait(false);
            }

            foreach (ClientRecord entry in entries.Values)
            {
                // This local holds the store path for the entry's own state, and MoveRecordAsync
                // is called for every other store.
                string fingerprint = GetStorePath(entry.Info.State);
                foreach (string storePath in AllStorePaths.Where(path => !IsSamePath(path, fingerprint)))
                    await MoveRecordAsync(storePath, entry.Info.Fingerprint, cancellationToken).ConfigureAwait(false);
            }

            // For example, with 130 pending records, the 30 with the oldest LastSeenUtc are
            // dropped from the table and passed to MoveRecordAsync for the pending directory.
            ClientRecord[] excessPending = entries.Values
                .Where(entry => entry.Info.State == OpcUaClientTrustState.Pending)
                .OrderByDescending(entry => entry.Info.LastSeenUtc)
                .Skip(100)
                .ToArray();
            foreach (ClientRecord entry in excessPending)
            {
                entries.Remove(entry.Info.Fingerprint);
                await MoveRecordAsync(pendingDirectory, entry.Info.Fingerprint, cancellationToken).ConfigureAwait(false);
            }

            // Code that takes the same lock sees either the old contents or the complete new
            // table, never a partly filled one.
            lock (stateLock)
            {
                clientRecords.Clear();
                foreach (KeyValuePair<string, ClientRecord> pair in entries)
                    clientRecords.Add(pair.Key, pair.Value);
                isWorkerRunning = true;
            }

            await PersistAsync(cancellationToken).ConfigureAwait(false);
            // Because CancellationToken.None is passed, the caller's token cannot stop the
            // background task from being scheduled.
            workerTask = Task.Run(StopAsync, CancellationToken.None);
        }
        finally
        {
            asyncGate.Release();
        }
    }

    async Task<IReadOnlyDictionary<string, ClientMetadata>> LoadRecordsAsync(CancellationToken cancellationToken)
    {
        // A missing file yields an empty snapshot, so every record is rebuilt from the stores with
        // default values.
        if (!File.Exists(clientAccessFile))
            return new Dictionary<string, ClientMetadata>(StringComparer.Ordinal);
        try
        {
            await using FileStream stream = File.OpenRead(clientAccessFile);
            ClientStoreDocument? document = await JsonSerializer.DeserializeAsync<ClientStoreDocument>(stream, jsonOptions, cancellationToken).ConfigureAwait(false);
            Dictionary<string, ClientMetadata> records = new(StringComparer.Ordinal);
            int invalidCount = 0;
            foreach (ClientMetadata? metadata in document?.Clients ?? [])
            {
                // Null entries and fingerprints that fail normalisation are counted and skipped.
                // If two entries normalise to the same fingerprint, the later one wins.
                if (metadata is null || !TryNormalizeFingerprint(metadata.Fingerprint, out string? fingerprint))
                {
                    invalidCount++;
                    continue;
                }
                records[fingerprint] = metadata;
            }
            if (invalidCount > 0)
                Log.Warning("Ignored {InvalidEntryCount} invalid OPC UA client-access metadata entries; rebuilding those values from the PKI stores.", invalidCount);
            return records;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into an empty snapshot, and
            // exception types outside the filter below also propagate.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "OPC UA client-access metadata could not be read; rebuilding it from the PKI stores.");
            return new Dictionary<string, ClientMetadata>(StringComparer.Ordinal);
        }
    }

    async Task ReplaceRecordsAsync(Dictionary<string, ClientRecord> entries, IReadOnlyDictionary<string, ClientMetadata> clients, string storePath, OpcUaClientTrustState state, CancellationToken cancellationToken)
    {
        IReadOnlyList<byte[]> certificates = await LoadCertificatesAsync(storePath, cancellationToken).ConfigureAwait(false);
        foreach (byte[] rawData in certificates)
        {
            using X509Certificate2 certificate = ParseCertificate(rawData);
            // The fingerprint is computed over the DER export rather than the raw file bytes.
            byte[] exported = certificate.Export(X509ContentType.Cert);
            string fingerprint = ComputeFingerprint(exported);
            clients.TryGetValue(fingerprint, out ClientMetadata? metadata);
            var now = timeProvider.GetUtcNow();
            DateTimeOffset firstSeenUtc = metadata?.FirstSeenUtc ?? now;
            // When metadata is missing, first-seen is now, the attempt count is 1 for Pending and
            // 0 otherwise, there is no decision time, and DecisionBy is empty.
            ClientRecord entry = CreateRecord(certificate, exported, state, firstSeenUtc, metadata?.AttemptCount ?? (state == OpcUaClientTrustState.Pending ? 1 : 0), metadata?.DecisionUtc, metadata?.DecisionBy ?? string.Empty);
            // LastSeenUtc falls back to the first-seen time, so a record with no metadata has
            // equal first-seen and last-seen values.
            entry = entry with { Info = entry.Info with { LastSeenUtc = metadata?.LastSeenUtc ?? firstSeenUtc } };
            entries[fingerprint] = entry;
        }
    }
}
