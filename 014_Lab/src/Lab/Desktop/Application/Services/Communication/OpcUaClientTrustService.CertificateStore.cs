/*
 * Keeps a directory-based OPC UA certificate store in step with client trust decisions, and
 * defines the records kept for each client certificate. Certificates are matched by a fingerprint
 * computed from their raw bytes. Adding skips any certificate whose fingerprint is already stored,
 * and removal deletes every stored certificate whose fingerprint matches. Each store operation
 * opens the store, works through one enumeration of it and closes it in a finally block.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Opc.Ua;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Application.Services.Communication;

public sealed partial class OpcUaClientTrustService: IOpcUaClientTrustService, IAsyncDisposable
{
    private sealed record CertificateValidationContext(ApplicationConfiguration Configuration, CertificateValidator Validator);

    /// <summary>
    /// Serialized shape of the client list; a new instance starts at Version 1 with an empty,
    /// non-null client list.
    /// </summary>
    private sealed class ClientStoreDocument
    {
        public int Version { get; set; } = 1;

        public IReadOnlyList<ClientMetadata> Clients { get; set; } = Array.Empty<ClientMetadata>();
    }

    private sealed class ClientMetadata
    {
        public string Fingerprint { get; set; } = string.Empty;

        public DateTimeOffset FirstSeenUtc { get; set; }

        public DateTimeOffset LastSeenUtc { get; set; }

        public int AttemptCount { get; set; }

        public DateTimeOffset? DecisionUtc { get; set; }

        /// <summary>
        /// Declared nullable yet starts as an empty string; FromInfo overwrites it with whatever
        /// the info carries, null included.
        /// </summary>
        public string? DecisionBy { get; set; } = string.Empty;

        /// <summary>
        /// Copies the six fields of the info one to one into a new record.
        /// </summary>
        public static ClientMetadata FromInfo(OpcUaClientCertificateInfo info) =>
            new()
            {
                Fingerprint = info.Fingerprint,
                FirstSeenUtc = info.FirstSeenUtc,
                LastSeenUtc = info.LastSeenUtc,
                AttemptCount = info.AttemptCount,
                DecisionUtc = info.DecisionUtc,
                DecisionBy = info.DecisionBy
            };
    }

    private async Task TrustCertificateAsync(string storePath, X509Certificate2 certificate, CancellationToken cancellationToken)
    {
        using var store = new DirectoryCertificateStore(telemetry);
        store.Open(storePath, true);
        try
        {
            var fingerprint = ComputeFingerprint(certificate.RawData);
            var certificates = await store.EnumerateAsync(cancellationToken).ConfigureAwait(false);
            foreach (var existing in certificates)
            {
                // Disposes each enumerated certificate at the end of its iteration, including when
                // the early return leaves the loop.
                using var guard = existing;
                if (ComputeFingerprint(existing.RawData) == fingerprint)
                {
                    // A matching fingerprint means the certificate is already in the store, so
                    // nothing is added.
                    return;
                }
            }

            await store.AddAsync(certificate, null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            store.Close();
        }
    }

    private async Task MoveRecordAsync(string storePath, string fingerprint, CancellationToken cancellationToken)
    {
        // With no store directory there is nothing to delete, so the store is never opened.
        if (!Directory.Exists(storePath))
        {
            return;
        }

        using var store = new DirectoryCertificateStore(telemetry);
        store.Open(storePath, true);
        try
        {
            var certificates = await store.EnumerateAsync(cancellationToken).ConfigureAwait(false);
            foreach (var certificate in certificates)
            {
                using var guard = certificate;
                if (ComputeFingerprint(certificate.RawData) != fingerprint)
                {
                    continue;
                }

                // The loop keeps going after a delete, so every entry with this fingerprint is
                // removed, not only the first.
                await store.DeleteAsync(certificate.Thumbprint, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            store.Close();
        }
    }
}
