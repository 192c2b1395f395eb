/*
 * Keeps an in-memory map of OPC UA client certificates, keyed by the uppercase hex SHA-256 of
 * their DER bytes, each in a Pending, Trusted or Blocked state, and answers whether a session
 * certificate is trusted. Refused certificates come in through RecordRejectedCertificate, which
 * updates the record under stateLock and marks an AttemptHistory as having work. The fingerprint
 * is then either queued at once on a single-reader channel or deferred to the next persistence
 * window. The worker loop drains that channel, writes pending certificates to the pending store
 * and rewrites the JSON metadata file. Operator decisions run through an optional station mutation
 * boundary, and an Add Client window tracks which new clients arrived while it was open. View and
 * annunciation events are raised outside the lock.
 */
namespace Lab.Desktop.Application.Services.Communication;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using App.Validation;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Domain.Repository;
using App.Mqtt;
using Opc.Ua;
using Serilog;
using Log = Serilog.Log;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;

/// <summary>
/// Persists and applies the station OPC UA client-certificate trust store.
/// </summary>
public sealed partial class OpcUaClientTrustService : IOpcUaClientTrustService, IAsyncDisposable
{
    /// <summary>
    /// Window length for callers that do not pick their own; BeginEnrollment itself accepts any
    /// positive duration.
    /// </summary>
    internal static readonly TimeSpan DefaultEnrollmentDuration =
        TimeSpan.FromMinutes(5);

    /// <summary>
    /// Minimum gap between two writes for the same client. After the worker persists a client, its
    /// next write is pushed this far ahead, so a burst of reconnects within five seconds ends in
    /// one deferred write instead of one per attempt.
    /// </summary>
    internal static readonly TimeSpan DefaultObservationPersistenceWindow =
        TimeSpan.FromSeconds(5);

    /// <summary>How many client requests wait for review at most; a further new client is dropped and counted.</summary>
    private const int PendingCapacity = 100;

    /// <summary>
    /// Supplies every "now" used here: enrollment deadlines, first and last seen times, and
    /// persistence scheduling.
    /// </summary>
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// When null, mutations run directly; otherwise trust, block and revoke each go through
    /// RunStationMutationAsync.
    /// </summary>
    private readonly IStationMutationBoundary? mutationBoundary;
    private readonly ConsoleTelemetry telemetry = new(null);
    /// <summary>
    /// Guards the dictionaries and sets below, the enrollment fields and both event delegates; no
    /// await happens while it is held.
    /// </summary>
    private readonly Lock stateLock = new();
    private readonly SemaphoreSlim asyncGate = new(1, 1);
    /// <summary>
    /// Serializes writers of the client-access file, because every writer goes through the same
    /// .tmp path.
    /// </summary>
    private readonly SemaphoreSlim persistGate = new(1, 1);
    /// <summary>
    /// Its token drives the worker loop started by StopAsync.
    /// </summary>
    private readonly CancellationTokenSource shutdownSource = new();
    /// <summary>
    /// Carries only fingerprints. The worker reads the current AttemptHistory when it dequeues, so
    /// what it writes is whatever is latest at that moment. SingleReader matches the one worker
    /// loop.
    /// </summary>
    private readonly Channel<string> observationQueue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Keyed by normalized fingerprint; ordinal comparison is enough because normalization
    /// uppercases every digit.
    /// </summary>
    private readonly Dictionary<string, ClientRecord> clientRecords = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-client write bookkeeping, kept apart from clientRecords; an entry is created at the
    /// client's first rejected attempt seen here.
    /// </summary>
    private readonly Dictionary<string, AttemptHistory> observations = new(StringComparer.Ordinal);
    /// <summary>
    /// New clients first seen while Add Client was open and not yet confirmed or dismissed;
    /// CancelEnrollment clears the whole set.
    /// </summary>
    private readonly HashSet<string> pendingAddClientFingerprints = new(StringComparer.Ordinal);
    /// <summary>
    /// Fingerprints the operator confirmed; WasIdentifiedDuringAddClient reads them, and
    /// CancelEnrollment leaves them in place.
    /// </summary>
    private readonly HashSet<string> identifiedFingerprints = new(StringComparer.Ordinal);

    // The stores live where the server's configuration names them (pki/... under the connector's
    // working directory): the SDK's trusted peer store holds the clients the operator trusts, its
    // rejected store what the SDK refused, and the station keeps its own pending and blocked stores.
    private readonly string clientAccessFile;
    private readonly string ownDirectory;
    private readonly string trustedDirectory;
    private readonly string rejectedDirectory;
    private readonly string pendingDirectory;
    private readonly string blockedDirectory;

    /// <summary>
    /// Bound by ConfigureValidation and read by ResetValidation.
    /// </summary>
    private CertificateValidationContext? activeValidation;
    /// <summary>
    /// Belongs to the current window. Each BeginEnrollment replaces it, cancelling and disposing
    /// the previous one.
    /// </summary>
    private CancellationTokenSource? enrollmentCancellation;
    /// <summary>
    /// A deadline that has passed still counts as stored, which is why readers compare it against
    /// the clock instead of testing for null.
    /// </summary>
    private DateTimeOffset? enrollmentEndsUtc;
    private EventHandler? changedHandler;
    private EventHandler<ClientCertificateObservedEventArgs>? annunciatorHandler;
    /// <summary>
    /// Counts new clients dropped while the review list was full; it saturates at int.MaxValue and
    /// ResetIdleAttempts sets it back to zero.
    /// </summary>
    private int attemptCounter;
    private bool isWorkerRunning;
    private Task? workerTask;
    /// <summary>
    /// Read without the lock by IsTrustedCertificate and RecordRejectedCertificate, hence volatile.
    /// </summary>
    private volatile bool disposed;

    public OpcUaClientTrustService(IAppPaths paths, IStationMutationBoundary? mutationBoundary = null, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        this.mutationBoundary = mutationBoundary;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        string pki = Path.Combine(paths.DataRoot, "ua", "pki");
        clientAccessFile = Path.Combine(paths.DataRoot, "trust", "opcua-clients.json");
        ownDirectory = Path.Combine(pki, "own");
        trustedDirectory = Path.Combine(pki, "trusted");
        rejectedDirectory = Path.Combine(pki, "rejected");
        pendingDirectory = Path.Combine(pki, "pending");
        blockedDirectory = Path.Combine(pki, "blocked");
    }

    /// <summary>
    /// Subscribing under stateLock keeps concurrent subscriptions from losing each other.
    /// RaiseViewChanged reads the field once, and because delegates are immutable it invokes a
    /// consistent snapshot.
    /// </summary>
    public event EventHandler? Changed
    {
        add { lock (stateLock) changedHandler += value; }
        remove { lock (stateLock) changedHandler -= value; }
    }

    /// <summary>Raised for each connection attempt of an untrusted client, after its record is updated.</summary>
    internal event EventHandler<ClientCertificateObservedEventArgs>? ClientObserved
    {
        add { lock (stateLock) annunciatorHandler += value; }
        remove { lock (stateLock) annunciatorHandler -= value; }
    }

    public IReadOnlyList<OpcUaClientCertificateInfo> Clients
    {
        get
        {
            // Copies into an array under the lock, so callers can enumerate while records change;
            // the order is dictionary order, not sorted.
            lock (stateLock)
                return clientRecords.Values.Select(static record => record.Info).ToArray();
        }
    }

    public bool IsEnrollmentActive
    {
        get
        {
            // Evaluated against the clock on each read, so it turns false once the deadline passes
            // even if CancelEnrollment was never called.
            lock (stateLock)
                return enrollmentEndsUtc is { } ends && ends > timeProvider.GetUtcNow();
        }
    }

    public DateTimeOffset? EnrollmentEndsUtc
    {
        get
        {
            // Unlike IsEnrollmentActive, this returns the deadline even after it has passed.
            lock (stateLock)
                return enrollmentEndsUtc;
        }
    }

    public IReadOnlyList<OpcUaClientCertificateInfo> AddClientIdentityChecks
    {
        get
        {
            // Drops fingerprints whose record is gone or no longer Pending, so a client decided
            // elsewhere vanishes from this list while it may remain in the set. The newest
            // LastSeenUtc comes first.
            lock (stateLock)
                return pendingAddClientFingerprints
                    .Select(FindRecord)
                    .Where(static record => record is { Info.State: OpcUaClientTrustState.Pending })
                    .Select(static record => record!.Info)
                    .OrderByDescending(static info => info.LastSeenUtc)
                    .ToArray();
        }
    }

    public bool IsPendingReviewFull
    {
        get
        {
            // Only Pending records take review slots; trusted and blocked clients never make the
            // list full. For example, 100 pending clients plus 40 trusted ones reads as full.
            lock (stateLock)
                return CountClientRecords() >= PendingCapacity;
        }
    }

    /// <summary>New clients dropped since the review list filled up; cleared once it has room again.</summary>
    public int PendingCapacityDrops => Volatile.Read(ref attemptCounter);

    /// <summary>Opens the Add Client window for <paramref name="duration"/>; an open window is replaced.</summary>
    public void BeginEnrollment(TimeSpan duration)
    {
        ThrowIfDisposed();
        // A zero or negative duration is rejected before any state changes.
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration), duration, "The enrollment window must be positive.");
        var enrollment = new CancellationTokenSource();
        CancellationTokenSource? previous;
        DateTimeOffset deadline;
        // The swap happens under the lock, but the old source is cancelled after it is released,
        // because cancellation callbacks run synchronously on this thread.
        // pendingAddClientFingerprints is kept when a window is replaced.
        lock (stateLock)
        {
            previous = enrollmentCancellation;
            // For example, a 5-minute window started at 10:00:00 UTC ends at 10:05:00.
            deadline = timeProvider.GetUtcNow() + duration;
            enrollmentCancellation = enrollment;
            enrollmentEndsUtc = deadline;
        }

        CancelAndDispose(previous);
        _ = SchedulePersistenceAsync(deadline, duration, enrollment);
        RaiseViewChanged();
    }

    /// <summary>Closes the Add Client window; its identity checks are left unanswered.</summary>
    public void CancelEnrollment()
    {
        CancellationTokenSource? enrollment;
        lock (stateLock)
        {
            enrollment = enrollmentCancellation;
            // Returns without raising Changed when no window was ever opened. A lapsed but
            // uncancelled window still passes, so its set is cleared.
            if (enrollment is null && enrollmentEndsUtc is null)
                return;
            enrollmentCancellation = null;
            enrollmentEndsUtc = null;
            pendingAddClientFingerprints.Clear();
        }

        CancelAndDispose(enrollment);
        RaiseViewChanged();
    }

    /// <summary>The operator recognised the pending client that arrived during Add Client as the one being added.</summary>
    public void ConfirmAddClientIdentity(string fingerprint)
    {
        // RequireRecord throws ArgumentException for a malformed fingerprint and
        // ConnectorRefusalException for an unknown one.
        ClientRecord record = RequireRecord(fingerprint);
        lock (stateLock)
        {
            // Because of the short-circuit, the set is touched only for a Pending record; on
            // refusal the set is left unchanged.
            if (record.Info.State != OpcUaClientTrustState.Pending || !pendingAddClientFingerprints.Remove(record.Info.Fingerprint))
                throw new InvalidOperationException("Only a client that arrived during Add Client can be confirmed.");
            identifiedFingerprints.Add(record.Info.Fingerprint);
        }

        RaiseViewChanged();
    }

    /// <summary>The operator did not recognise the client; it stays pending as an unknown client.</summary>
    public void DismissAddClientIdentity(string fingerprint)
    {
        ClientRecord record = RequireRecord(fingerprint);
        lock (stateLock)
        {
            // Not being in the set is a silent no-op with no Changed event; the record itself is
            // never altered, so it stays pending.
            if (!pendingAddClientFingerprints.Remove(record.Info.Fingerprint))
                return;
        }

        RaiseViewChanged();
    }

    /// <summary>Whether the pending client was confirmed by the operator while Add Client was open.</summary>
    internal bool WasIdentifiedDuringAddClient(string fingerprint)
    {
        // Lenient on purpose: a malformed fingerprint answers false instead of throwing.
        if (!TryNormalizeFingerprint(fingerprint, out string normalized))
            return false;
        lock (stateLock)
            return identifiedFingerprints.Contains(normalized);
    }

    /// <summary>
    /// Trust and Block pass the same first state and differ only in the second. Revoke passes
    /// Trusted then Blocked, with revoked set to true.
    /// </summary>
    public Task TrustAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
        RunMutationAsync(() => ApplyDecisionAsync(fingerprint, OpcUaClientTrustState.Pending, OpcUaClientTrustState.Trusted, actor, revoked: false, cancellationToken), cancellationToken);

    public Task BlockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
        RunMutationAsync(() => ApplyDecisionAsync(fingerprint, OpcUaClientTrustState.Pending, OpcUaClientTrustState.Blocked, actor, revoked: false, cancellationToken), cancellationToken);

    /// <summary>Withdraws trust from a client: it is blocked and its live sessions are closed.</summary>
    public Task RevokeAsync(string fingerprint, string actor, CancellationToken cancellationToken = default) =>
        RunMutationAsync(() => ApplyDecisionAsync(fingerprint, OpcUaClientTrustState.Trusted, OpcUaClientTrustState.Blocked, actor, revoked: true, cancellationToken), cancellationToken);

    /// <summary>Whether a session may be opened with this client application certificate: only a trusted one may.</summary>
    public bool IsTrustedCertificate(X509Certificate2? certificate)
    {
        // A disposed service answers false, so it refuses every session.
        if (certificate is null || disposed)
            return false;
        // RawData holds the DER encoding, the same bytes RecordRejectedCertificate hashes, so both
        // paths produce the same key. An unknown fingerprint yields null, which compares unequal
        // to Trusted.
        string fingerprint = ComputeFingerprint(certificate.RawData);
        lock (stateLock)
            return FindRecord(fingerprint)?.Info.State == OpcUaClientTrustState.Trusted;
    }

    /// <summary>Binds the live validator of the running server, refreshed after each decision.</summary>
    public void ConfigureValidation(ApplicationConfiguration configuration, CertificateValidator validator)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(validator);
        // Replaces any earlier binding; the last call wins.
        lock (stateLock)
            activeValidation = new CertificateValidationContext(configuration, validator);
    }

    /// <summary>Releases the validator bound by <see cref="ConfigureValidation"/>, if it is still that one.</summary>
    public void ClearValidation(CertificateValidator validator)
    {
        lock (stateLock)
        {
            // Compares by reference, so a server stopping after a newer one has bound its
            // validator cannot clear the newer binding.
            if (activeValidation is not null && ReferenceEquals(activeValidation.Validator, validator))
                activeValidation = null;
        }
    }

    /// <summary>
    /// Records a client certificate the server refused as untrusted: a new client becomes a pending
    /// request (dropped and counted while the review list is full), a known one counts an attempt.
    /// The record is written to the stores in the background, at most once per persistence window.
    /// </summary>
    public void RecordRejectedCertificate(X509Certificate2 certificate)
    {
        // Null input and calls after disposal are ignored without error.
        if (certificate is null || disposed)
            return;

        byte[] raw = certificate.Export(X509ContentType.Cert);
        string fingerprint = ComputeFingerprint(raw);
        DateTimeOffset now = timeProvider.GetUtcNow();
        ClientCertificateObservedEventArgs observed;
        DateTimeOffset? persistAt = null;
        lock (stateLock)
        {
            // Uses the same now as the record timestamps, so a client arriving exactly at the
            // deadline is not counted as during Add Client.
            bool duringAdd = enrollmentEndsUtc is { } ends && ends > now;
            ClientRecord? record = FindRecord(fingerprint);
            bool first = record is null;
            if (record is null)
            {
                // The capacity check applies only to unknown clients; attempts from known clients
                // are still counted when the list is full.
                if (CountClientRecords() >= PendingCapacity)
                {
                    Interlocked.Exchange(ref attemptCounter, IncrementSaturating(attemptCounter));
                    Log.Warning("The OPC UA client review list is full; the new client {Fingerprint} was not added.", fingerprint);
                    return;
                }

                // A new client starts with one attempt, no decision time and an empty decidedBy.
                record = CreateRecord(certificate, raw, OpcUaClientTrustState.Pending, now, 1, null, string.Empty);
                if (duringAdd)
                    pendingAddClientFingerprints.Add(fingerprint);
            }
            else
            {
                record = record with
                {
                    Info = record.Info with
                    {
                        AttemptCount = IncrementSaturating(record.Info.AttemptCount),
                        LastSeenUtc = LaterOf(record.Info.LastSeenUtc, now),
                    },
                };
            }

            clientRecords[fingerprint] = record;
            if (!observations.TryGetValue(fingerprint, out AttemptHistory? history))
            {
                // A new client starts with zero persisted attempts. A known client with no history
                // yet is treated as already persisted up to its current count.
                history = new AttemptHistory(raw, record.Info.FirstSeenUtc, now, record.Info.AttemptCount, first ? 0 : record.Info.AttemptCount);
                observations[fingerprint] = history;
            }

            history.RawCertificate = raw;
            history.LastSeenUtc = record.Info.LastSeenUtc;
            history.LatestAttemptCount = record.Info.AttemptCount;
            // Only the first attempt since the last write schedules work. Later attempts before
            // the worker finishes just refresh the history the worker will read.
            if (!history.WorkPending)
            {
                history.WorkPending = true;
                // A fresh history has NextPersistenceUtc at MinValue, so its first write is due at
                // once. For example, after a write at 10:00:00 the next is due at 10:00:05; an
                // attempt at 10:00:02 is deferred to 10:00:05, and one at 10:00:03 only updates
                // the history.
                persistAt = history.NextPersistenceUtc;
            }

            // The third argument is true only for a brand-new client seen while Add Client is
            // open.
            observed = new ClientCertificateObservedEventArgs(record.Info, first, first && duringAdd);
        }

        // Scheduling and both events run after the lock is released, so handlers may call back
        // into this service.
        if (persistAt is { } due)
        {
            if (due <= now)
                EnqueueObservation(fingerprint);
            else
                _ = PersistObservationAsync(fingerprint, due);
        }

        RaiseAnnunciation(observed);
        RaiseViewChanged();
    }

    /// <summary>
    /// The result of TryWrite is ignored; on an unbounded channel it fails only once the writer has
    /// been completed.
    /// </summary>
    private void EnqueueObservation(string fingerprint) => observationQueue.Writer.TryWrite(fingerprint);

    /// <summary>Writes the observed clients to the stores and the metadata file until shutdown.</summary>
    private async Task RunObservationWorkerAsync(CancellationToken cancellationToken)
    {
        await foreach (string fingerprint in observationQueue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            ObservationSnapshot? snapshot = null;
            OpcUaClientTrustState? state = null;
            lock (stateLock)
            {
                // The snapshot is taken under the lock so the slow file work below runs without
                // holding it. A fingerprint whose history has gone is skipped.
                if (observations.TryGetValue(fingerprint, out AttemptHistory? history))
                {
                    snapshot = new ObservationSnapshot(fingerprint, history.RawCertificate, history.FirstSeenUtc, history.LastSeenUtc, history.LatestAttemptCount);
                    state = FindRecord(fingerprint)?.Info.State;
                }
            }

            if (snapshot is null)
                continue;

            // Only clients still Pending are written to the pending store; a client decided since
            // it was queued gets a metadata write only.
            if (state == OpcUaClientTrustState.Pending)
            {
                await RunDecisionAsync(fingerprint, "write the request to the pending store", async () =>
                {
                    using X509Certificate2 certificate = ParseCertificate(snapshot.RawCertificate);
                    await TrustCertificateAsync(pendingDirectory, certificate, cancellationToken).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }

            // Rewrites the whole metadata file, covering every record and not just this client.
            await RunDecisionAsync(fingerprint, "persist client-access metadata", PersistNowAsync).ConfigureAwait(false);
            lock (stateLock)
            {
                // WorkPending clears only after the write, so the next attempt schedules a fresh
                // write no earlier than one window from now.
                if (observations.TryGetValue(fingerprint, out AttemptHistory? history))
                {
                    history.PersistedAttemptCount = snapshot.AttemptCount;
                    history.NextPersistenceUtc = timeProvider.GetUtcNow() + DefaultObservationPersistenceWindow;
                    history.WorkPending = false;
                }
            }
        }
    }

    /// <summary>Removes the SDK's rejected-store copy of a decided client.</summary>
    private Task RemovePendingAsync(string fingerprint, CancellationToken cancellationToken) =>
        MoveRecordAsync(rejectedDirectory, fingerprint, cancellationToken);

    /// <summary>Writes the metadata of every record (first/last seen, attempts, decision) to the client-access file.</summary>
    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        ClientStoreDocument document;
        lock (stateLock)
        {
            // The snapshot is taken under stateLock before waiting on persistGate; sorting by
            // fingerprint keeps the file's order stable between writes.
            document = new ClientStoreDocument
            {
                Clients = clientRecords.Values
                    .Select(static record => ClientMetadata.FromInfo(record.Info))
                    .OrderBy(static metadata => metadata.Fingerprint, StringComparer.Ordinal)
                    .ToArray(),
            };
        }

        await persistGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Creates the trust directory on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(clientAccessFile)!);
            // Writing to a temporary file and then moving it over the target means readers see
            // either the old file or the complete new one.
            string temporary = clientAccessFile + ".tmp";
            await using (FileStream stream = File.Create(temporary))
                await JsonSerializer.SerializeAsync(stream, document, jsonOptions, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, clientAccessFile, overwrite: true);
        }
        finally
        {
            persistGate.Release();
        }
    }

    /// <summary>
    /// Indented output is easier to read by hand; case-insensitive names affect reading only.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Immutable; every change builds a new record with `with` and stores it back into
    /// clientRecords.
    /// </summary>
    private sealed record ClientRecord(
        byte[] RawCertificate,
        OpcUaClientCertificateInfo Info);

    /// <summary>
    /// Mutable per-client write state, changed only under stateLock.
    /// </summary>
    private sealed class AttemptHistory(
        byte[] rawCertificate,
        DateTimeOffset firstSeenUtc,
        DateTimeOffset lastSeenUtc,
        int latestAttemptCount,
        int persistedAttemptCount)
    {
        public byte[] RawCertificate { get; set; } = rawCertificate;

        public DateTimeOffset FirstSeenUtc { get; } = firstSeenUtc;

        public DateTimeOffset LastSeenUtc { get; set; } = lastSeenUtc;

        public int LatestAttemptCount { get; set; } = latestAttemptCount;

        public int PersistedAttemptCount { get; set; } = persistedAttemptCount;

        /// <summary>
        /// MinValue means no write has happened yet, so the first one is due immediately.
        /// </summary>
        public DateTimeOffset NextPersistenceUtc { get; set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// True from the moment a write is scheduled until the worker finishes it.
        /// </summary>
        public bool WorkPending { get; set; }
    }

    /// <summary>
    /// A copy of the history fields the worker needs, so it can do file I/O without the lock.
    /// </summary>
    private sealed record ObservationSnapshot(
        string Fingerprint,
        byte[] RawCertificate,
        DateTimeOffset FirstSeenUtc,
        DateTimeOffset LastSeenUtc,
        int AttemptCount);

    /// <summary>
    /// Reads the binding under the lock but calls the SDK outside it; with no validator bound,
    /// nothing happens.
    /// </summary>
    private void ResetValidation()
    {
        CertificateValidationContext? currentValidation;
        lock (stateLock)
        {
            currentValidation = activeValidation;
        }

        currentValidation?.Validator.ResetValidatedCertificates();
    }

    /// <summary>
    /// The caller must hold stateLock. Only Pending records count toward the review limit.
    /// </summary>
    private int CountClientRecords() =>
        clientRecords.Values.Count(static entry =>
            entry.Info.State == OpcUaClientTrustState.Pending);

    /// <summary>
    /// Zeroes the drop counter only when the review list has room again; while it is full, the
    /// count is kept.
    /// </summary>
    private void ResetIdleAttempts()
    {
        lock (stateLock)
        {
            if (CountClientRecords() >= 100)
            {
                return;
            }
        }

        _ = Interlocked.Exchange(ref attemptCounter, 0);
    }

    /// <summary>
    /// A null source is a no-op; an ObjectDisposedException from a source that was already disposed
    /// is swallowed.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? source)
    {
        if (source is null)
        {
            return;
        }

        try
        {
            source.Cancel();
            source.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Normalizes first, so "ab:cd:…" and "ABCD…" find the same record.
    /// </summary>
    private ClientRecord RequireRecord(string fingerprint)
    {
        string normalized = NormalizeFingerprint(fingerprint);
        lock (stateLock)
        {
            if (!clientRecords.TryGetValue(normalized, out ClientRecord? record))
            {
                throw new ConnectorRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.OpcUaClientCertificateNotFound));
            }

            return record;
        }
    }

    /// <summary>
    /// Maps each decision state to its directory; any other value throws.
    /// </summary>
    private string GetStorePath(OpcUaClientTrustState state) =>
        state switch
        {
            OpcUaClientTrustState.Pending => pendingDirectory,
            OpcUaClientTrustState.Trusted => trustedDirectory,
            OpcUaClientTrustState.Blocked => blockedDirectory,
            _ => throw new ArgumentOutOfRangeException(
                nameof(state),
                state,
                "Unknown client trust state.")
        };

    /// <summary>
    /// Both overloads use the boundary when one was injected, and otherwise run the operation
    /// directly.
    /// </summary>
    private Task RunMutationAsync(
        Func<Task> operation,
        CancellationToken cancellationToken) =>
        mutationBoundary is null
            ? operation()
            : mutationBoundary.RunStationMutationAsync(operation, cancellationToken);

    private Task<T> RunMutationAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken) =>
        mutationBoundary is null
            ? operation()
            : mutationBoundary.RunStationMutationAsync(operation, cancellationToken);

    private static ClientRecord CreateRecord(
        X509Certificate2 certificate,
        byte[] rawCertificate,
        OpcUaClientTrustState state,
        DateTimeOffset seenUtc,
        int attemptCount,
        DateTimeOffset? decisionAtUtc,
        string? decisionBy)
    {
        // Uses the certificate's simple name and falls back to the full Subject when that is
        // blank.
        string displayName = certificate.GetNameInfo(X509NameType.SimpleName, false);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = certificate.Subject;
        }

        string applicationUri;
        try
        {
            // SDK parsing errors are swallowed, so a certificate with a malformed extension is
            // still recorded, with an empty URI.
            applicationUri = X509Utils.GetApplicationUrisFromCertificate(certificate)?
                .FirstOrDefault() ?? string.Empty;
        }
        catch
        {
            applicationUri = string.Empty;
        }

        IReadOnlyList<string> domains;
        try
        {
            IEnumerable<string> certificateDomains =
                X509Utils.GetDomainsFromCertificate(certificate) ?? new List<string>();
            // Blank entries are dropped and duplicates are removed ignoring case; for example,
            // "plc.local" and "PLC.LOCAL" keep only the first.
            domains = Array.AsReadOnly(
                certificateDomains
                    .Where(static domain => !string.IsNullOrWhiteSpace(domain))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray());
        }
        catch
        {
            domains = Array.Empty<string>();
        }

        // The fingerprint is recomputed from the stored bytes, and first and last seen both start
        // at seenUtc.
        return new ClientRecord(
            rawCertificate,
            new OpcUaClientCertificateInfo(
                ComputeFingerprint(rawCertificate),
                displayName,
                certificate.Subject,
                certificate.Issuer,
                applicationUri,
                domains,
                certificate.NotBefore.ToUniversalTime(),
                certificate.NotAfter.ToUniversalTime(),
                seenUtc,
                seenUtc,
                attemptCount,
                state,
                decisionAtUtc,
                decisionBy));
    }

    private static X509Certificate2 ParseCertificate(byte[] rawCertificate)
    {
        // Empty bytes are refused before any parsing.
        if (rawCertificate.Length == 0)
        {
            throw new ConnectorRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.OpcUaClientCertificateMissing));
        }

        // Decodes as ASCII only to look for a PEM header; anything without one is loaded as DER.
        string text = Encoding.ASCII.GetString(rawCertificate);
        if (!text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
        {
            return X509CertificateLoader.LoadCertificate(rawCertificate);
        }

        return X509Certificate2.CreateFromPem(text.AsSpan());
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, which ToHexString turns into 64 uppercase hex characters, the form
    /// TryNormalizeFingerprint produces.
    /// </summary>
    internal static string ComputeFingerprint(byte[] rawCertificate) =>
        Convert.ToHexString(SHA256.HashData(rawCertificate));

    private static string ComputeFingerprint(ReadOnlySpan<byte> rawCertificate) =>
        Convert.ToHexString(SHA256.HashData(rawCertificate));

    /// <summary>
    /// Saturates, so a client at int.MaxValue attempts stays there instead of wrapping negative.
    /// </summary>
    private static int IncrementSaturating(int value) =>
        value == int.MaxValue ? int.MaxValue : value + 1;

    /// <summary>
    /// On a tie, the first argument is returned.
    /// </summary>
    private static DateTimeOffset LaterOf(DateTimeOffset first, DateTimeOffset second) =>
        first >= second ? first : second;

    private static string NormalizeFingerprint(string fingerprint)
    {
        // Null or blank input throws before normalization is attempted.
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        if (!TryNormalizeFingerprint(fingerprint, out string normalized))
        {
            throw new ArgumentException(
                "An OPC UA client SHA-256 fingerprint must contain 64 hexadecimal digits.",
                nameof(fingerprint));
        }

        return normalized;
    }

    private static bool TryNormalizeFingerprint(string? fingerprint, out string normalized)
    {
        // Drops every non-hex character and uppercases the rest. For example, 32 colon-separated
        // lowercase pairs become 64 uppercase digits and pass. Any other input passes only if
        // exactly 64 hex digits remain.
        normalized = string.IsNullOrWhiteSpace(fingerprint)
            ? string.Empty
            : new string(fingerprint
                .Where(Uri.IsHexDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
        return normalized.Length == 64;
    }

    private static string NormalizeStatusText(string? value)
    {
        // Blank input becomes "Not signed in"; otherwise the text is trimmed and cut to 256
        // characters, so a 300-character value keeps its first 256.
        string text = string.IsNullOrWhiteSpace(value) ? "Not signed in" : value.Trim();
        return text.Length > 256 ? text.Substring(0, 256) : text;
    }

    /// <summary>
    /// Resolves both paths to full form and compares them ignoring case.
    /// </summary>
    private static bool IsSamePath(string first, string second) =>
        string.Equals(
            Path.GetFullPath(first),
            Path.GetFullPath(second),
            StringComparison.OrdinalIgnoreCase);

    private void RaiseViewChanged()
    {
        // Reads the delegate without the lock; each observer is called on its own, so one that
        // throws is logged and the rest still run.
        EventHandler? handler = changedHandler;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler observer in handler.GetInvocationList())
        {
            try
            {
                observer(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                Log.Warning(
                    exception,
                    "An OPC UA client-trust observer failed while refreshing its view.");
            }
        }
    }

    private void RaiseAnnunciation(ClientCertificateObservedEventArgs eventArgs)
    {
        // Same isolation as RaiseViewChanged: a failing annunciator is logged and the others still
        // receive the event.
        EventHandler<ClientCertificateObservedEventArgs>? handler = annunciatorHandler;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler<ClientCertificateObservedEventArgs> annunciator in handler.GetInvocationList())
        {
            try
            {
                annunciator(this, eventArgs);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "An OPC UA client-trust annunciator failed.");
            }
        }
    }

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(disposed, this);

    /// <summary>
    /// Expects a normalized fingerprint, and the caller must hold stateLock.
    /// </summary>
    private ClientRecord? FindRecord(string fingerprint) =>
        clientRecords.TryGetValue(fingerprint, out ClientRecord? record) ? record : null;

    /// <summary>
    /// The returned task runs the worker loop until the shutdown token is cancelled or the channel
    /// is completed.
    /// </summary>
    private Task StopAsync() =>
        RunObservationWorkerAsync(shutdownSource.Token);

    /// <summary>
    /// Uncancellable, so a metadata write the worker has started is not cut short by shutdown.
    /// </summary>
    private Task PersistNowAsync() =>
        PersistAsync(CancellationToken.None);

    private Task RefreshNowAsync() =>
        RefreshAsync(CancellationToken.None);

    private Task FlushAsync() =>
        PersistAsync(CancellationToken.None);

    private Task ReloadAsync() =>
        RefreshAsync(CancellationToken.None);
}
