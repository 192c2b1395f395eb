namespace Lab.Desktop.Application.Services.Communication;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using App.Mqtt;
using Opc.Ua;
using Serilog;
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
    internal static readonly TimeSpan DefaultEnrollmentDuration =
        TimeSpan.FromMinutes(5);

    internal static readonly TimeSpan DefaultObservationPersistenceWindow =
        TimeSpan.FromSeconds(5);

    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private sealed record ClientRecord(
        byte[] RawCertificate,
        OpcUaClientCertificateInfo Info);

    /// <summary>
    /// Tracks connection attempts per certificate; LatestAttemptCount can run ahead of
    /// PersistedAttemptCount until the next persistence time is reached.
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
        /// MinValue makes a new history eligible for persistence immediately.
        /// </summary>
        public DateTimeOffset NextPersistenceUtc { get; set; } = DateTimeOffset.MinValue;

        public bool WorkPending { get; set; }
    }

    private sealed record ObservationSnapshot(
        string Fingerprint,
        byte[] RawCertificate,
        DateTimeOffset FirstSeenUtc,
        DateTimeOffset LastSeenUtc,
        int AttemptCount);

    /// <summary>
    /// The validator reference is copied under the lock and reset outside it, so the validator call
    /// never runs while stateLock is held.
    /// </summary>
    private void ResetValidation()
    {
        CertificateValidationContext? currentValidation;
        lock (stateLock)
        {
            currentValidation = activeValidation;
        }

        // Clears the validator's cache of already-accepted certificates so a changed trust state
        // is re-evaluated on the next connection.
        currentValidation?.Validator.ResetValidatedCertificates();
    }

    /// <summary>
    /// Counts only records in the Pending state; trusted and rejected records are ignored.
    /// </summary>
    private int CountClientRecords() =>
        clientRecords.Values.Count(static entry =>
            entry.Info.State == OpcUaClientTrustState.Pending);

    /// <summary>
    /// The attempt counter is cleared only while fewer than 100 records are pending; at 100 or more
    /// it keeps its value.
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

        // The exchange runs outside stateLock, so the pending count can change between the check
        // and the reset.
        _ = Interlocked.Exchange(ref attemptCounter, 0);
    }

    /// <summary>
    /// If Cancel throws ObjectDisposedException, Dispose is skipped and the exception is swallowed.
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
    /// Throws ArgumentException for a malformed fingerprint and a connector refusal when a
    /// well-formed one has no record.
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

    private string GetStorePath(OpcUaClientTrustState state) =>
        state switch
        {
            OpcUaClientTrustState.Pending => pendingDirectory,
            OpcUaClientTrustState.Trusted => rejectedStorePath,
            OpcUaClientTrustState.Blocked => blockedDirectory,
            _ => throw new ArgumentOutOfRangeException(
                nameof(state),
                state,
                "Unknown client trust state.")
        };

    /// <summary>
    /// Without a mutation boundary the operation runs directly and the cancellation token is not
    /// observed here.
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
        // Falls back to the full subject when the certificate has no simple name.
        string displayName = certificate.GetNameInfo(X509NameType.SimpleName, false);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = certificate.Subject;
        }

        string applicationUri;
        // A certificate whose application URI cannot be read is still registered, with an empty
        // URI rather than a failure.
        try
        {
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
            // Blank entries are removed and duplicates are merged case-insensitively, so "Host"
            // and "host" appear once.
            IEnumerable<string> certificateDomains =
                X509Utils.GetDomainsFromCertificate(certificate) ?? new List<string>();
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

        // Both first-seen and last-seen start at the same timestamp for a new record.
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
        // An empty array is refused as a missing certificate before either loader sees it.
        if (rawCertificate.Length == 0)
        {
            throw new ConnectorRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.OpcUaClientCertificateMissing));
        }

        // Only the ASCII text is checked for a PEM header; without the header the bytes go to the
        // DER/binary loader unchanged.
        string text = Encoding.ASCII.GetString(rawCertificate);
        if (!text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
        {
            return X509CertificateLoader.LoadCertificate(rawCertificate);
        }

        // PEM input is parsed from the decoded text, so bytes outside the ASCII range cannot be
        // part of a valid PEM certificate here.
        return X509Certificate2.CreateFromPem(text.AsSpan());
    }

    /// <summary>
    /// Produces 64 upper-case hex characters, the same form TryNormalizeFingerprint yields, so
    /// computed and user-supplied fingerprints compare equal as dictionary keys.
    /// </summary>
    internal static string ComputeFingerprint(byte[] rawCertificate) =>
        Convert.ToHexString(SHA256.HashData(rawCertificate));

    private static string ComputeFingerprint(ReadOnlySpan<byte> rawCertificate) =>
        Convert.ToHexString(SHA256.HashData(rawCertificate));

    /// <summary>
    /// Caps at int.MaxValue instead of wrapping to a negative count.
    /// </summary>
    private static int IncrementSaturating(int value) =>
        value == int.MaxValue ? int.MaxValue : value + 1;

    private static DateTimeOffset LaterOf(DateTimeOffset first, DateTimeOffset second) =>
        first >= second ? first : second;

    private static string NormalizeFingerprint(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        if (!TryNormalizeFingerprint(fingerprint, out string normalized))
        {
            throw new ArgumentException(
                "An OPC UA client SHA-256 fingerprint must contain 64 hexadecimal digits.",
                nameof(fingerprint));
        }

        return normalized;
    }

    /// <summary>
    /// Every non-hex character, such as spaces or colons, is dropped and letters are upper-cased,
    /// so "ab:cd…" and "ABCD…" normalize to the same key; only exactly 64 hex digits (a SHA-256
    /// digest) pass.
    /// </summary>
    private static bool TryNormalizeFingerprint(string? fingerprint, out string normalized)
    {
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
        // Blank input becomes "Not signed in"; longer text is cut to its first 256 characters.
        string text = string.IsNullOrWhiteSpace(value) ? "Not signed in" : value.Trim();
        return text.Length > 256 ? text.Substring(0, 256) : text;
    }

    /// <summary>
    /// Paths are resolved to full form and compared ignoring case, so "a\\..\\store" and "STORE"
    /// match when they resolve to the same location.
    /// </summary>
    private static bool IsSamePath(string first, string second) =>
        string.Equals(
            Path.GetFullPath(first),
            Path.GetFullPath(second),
            StringComparison.OrdinalIgnoreCase);

    private void RaiseViewChanged()
    {
        // The handler is copied once so observers added or removed during the loop do not affect
        // this pass.
        EventHandler? handler = changedHandler;
        if (handler is null)
        {
            return;
        }

        // Each observer runs separately, so one throwing observer is logged and the rest are still
        // notified.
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
        EventHandler<ClientCertificateObservedEventArgs>? handler = annunciatorHandler;
        if (handler is null)
        {
            return;
        }

        // Annunciators are isolated the same way; a failure is logged and never reaches the caller
        // reporting the observation.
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
    /// Expects an already-normalized fingerprint and does no locking of its own.
    /// </summary>
    private ClientRecord? FindRecord(string fingerprint) =>
        clientRecords.TryGetValue(fingerprint, out ClientRecord? record) ? record : null;

    private Task StopAsync() =>
        RunObservationWorkerAsync(shutdownSource.Token);

    private Task PersistNowAsync() =>
        PersistAsync(CancellationToken.None);

    private Task RefreshNowAsync() =>
        RefreshAsync(CancellationToken.None);

    private Task FlushAsync() =>
        PersistAsync(CancellationToken.None);

    private Task ReloadAsync() =>
        RefreshAsync(CancellationToken.None);
}
