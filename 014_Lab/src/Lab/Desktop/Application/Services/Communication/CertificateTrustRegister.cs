using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using App.Mqtt;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// The register behind the equipment trust services: every certificate a piece of equipment
/// presented, by scope (a driver, an inbound server, or the OPC UA equipment) and SHA-256
/// fingerprint, with the operator's decision on it. Unknown certificates wait as pending requests
/// (a bounded queue: requests beyond it are dropped and counted); the register is kept in one
/// JSON file in the station's data root.
/// </summary>
internal sealed class CertificateTrustRegister
{
    /// <summary>The most pending requests one scope keeps.</summary>
    internal const int PendingCapacity = 64;

    internal enum TrustState
    {
        Pending,
        Trusted,
        Blocked
    }

    internal sealed class Entry
    {
        public string Scope { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string ApplicationUri { get; set; } = string.Empty;
        public List<string> DomainNames { get; set; } = [];
        public string Endpoint { get; set; } = string.Empty;
        public DateTimeOffset NotBeforeUtc { get; set; }
        public DateTimeOffset NotAfterUtc { get; set; }
        public DateTimeOffset FirstSeenUtc { get; set; }
        public DateTimeOffset LastSeenUtc { get; set; }
        public int AttemptCount { get; set; }
        public TrustState State { get; set; }
        public DateTimeOffset? DecisionUtc { get; set; }
        public string? DecisionBy { get; set; }
    }

    private readonly string _file;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _saving = new(1, 1);
    private readonly Dictionary<(string Scope, string Fingerprint), Entry> _entries = [];
    private readonly Dictionary<string, int> _drops = new(StringComparer.Ordinal);

    public CertificateTrustRegister(string file, TimeProvider? time = null)
    {
        _file = file ?? throw new ArgumentNullException(nameof(file));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Raised after any change of an entry or of a scope's drop count.</summary>
    public event EventHandler? Changed;

    /// <summary>Reads the register's file; a missing file is an empty register.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_file))
            return;

        await using var stream = File.OpenRead(_file);
        var entries = await JsonSerializer.DeserializeAsync<List<Entry>>(stream, cancellationToken: cancellationToken).ConfigureAwait(false) ?? [];
        lock (_gate)
        {
            _entries.Clear();
            foreach (var entry in entries)
                _entries[(entry.Scope, entry.Fingerprint)] = entry;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<Entry> Entries(string scope)
    {
        lock (_gate)
            return _entries.Values.Where(entry => entry.Scope == scope).ToArray();
    }

    public int PendingDrops(string scope)
    {
        lock (_gate)
            return _drops.TryGetValue(scope, out var dropped) ? dropped : 0;
    }

    public bool IsPendingFull(string scope)
    {
        lock (_gate)
            return CountPending(scope) >= PendingCapacity;
    }

    public TrustState? StateOf(string scope, string fingerprint)
    {
        lock (_gate)
            return _entries.TryGetValue((scope, Normalize(fingerprint)), out var entry) ? entry.State : null;
    }

    /// <summary>The newest pending request from this endpoint; null when there is none.</summary>
    public Entry? PendingForEndpoint(string scope, string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return null;

        lock (_gate)
        {
            return _entries.Values
                .Where(entry => entry.Scope == scope && entry.State == TrustState.Pending
                    && string.Equals(entry.Endpoint, endpoint, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(entry => entry.LastSeenUtc)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Records that equipment presented the certificate: a known one counts another attempt, an
    /// unknown one becomes a pending request while the queue has room. Answers the certificate's
    /// state, or null when it was dropped.
    /// </summary>
    public TrustState? Observe(string scope, X509Certificate2 certificate, string? endpoint)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var now = _time.GetUtcNow();
        var fingerprint = Fingerprint(certificate);
        TrustState? state;
        lock (_gate)
        {
            if (_entries.TryGetValue((scope, fingerprint), out var entry))
            {
                entry.AttemptCount = entry.AttemptCount == int.MaxValue ? int.MaxValue : entry.AttemptCount + 1;
                entry.LastSeenUtc = now;
                if (!string.IsNullOrWhiteSpace(endpoint))
                    entry.Endpoint = endpoint;
                state = entry.State;
            }
            else if (CountPending(scope) >= PendingCapacity)
            {
                _drops[scope] = PendingDrops(scope) + 1;
                state = null;
            }
            else
            {
                entry = Describe(scope, certificate, endpoint, now);
                _entries[(scope, fingerprint)] = entry;
                state = TrustState.Pending;
            }
        }

        // Observed during a handshake, so the file is written in the background; a failed write is
        // logged, and the next change writes the whole register again.
        _ = SaveAsync().ContinueWith(
            static save => Lab.Desktop.Application.Diagnostics.AppLog.For(Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Connector, "Equipment trust")
                .Warning(save.Exception, "The equipment trust register could not be saved."),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        Changed?.Invoke(this, EventArgs.Empty);
        return state;
    }

    /// <summary>Reads a certificate file (DER or PEM) and trusts it.</summary>
    public async Task<Entry> ImportAndTrustAsync(string scope, byte[] certificate, string actor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        using var parsed = Parse(certificate);
        var now = _time.GetUtcNow();
        var fingerprint = Fingerprint(parsed);
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue((scope, fingerprint), out entry!))
            {
                entry = Describe(scope, parsed, null, now);
                _entries[(scope, fingerprint)] = entry;
            }

            entry.State = TrustState.Trusted;
            entry.DecisionUtc = now;
            entry.DecisionBy = actor;
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    /// <summary>Sets the operator's decision on a known certificate.</summary>
    public async Task DecideAsync(string scope, string fingerprint, TrustState state, string actor, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue((scope, Normalize(fingerprint)), out var entry))
                throw new InvalidOperationException("The station holds no certificate with this fingerprint.");

            entry.State = state;
            entry.DecisionUtc = _time.GetUtcNow();
            entry.DecisionBy = actor;
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops every pending request of the scope (and its drop count); answers how many were dropped.</summary>
    public async Task<int> DiscardPendingAsync(string scope, CancellationToken cancellationToken = default)
    {
        int discarded;
        lock (_gate)
        {
            var pending = _entries.Where(pair => pair.Key.Scope == scope && pair.Value.State == TrustState.Pending)
                .Select(pair => pair.Key).ToArray();
            foreach (var key in pending)
                _entries.Remove(key);
            _drops.Remove(scope);
            discarded = pending.Length;
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
        return discarded;
    }

    /// <summary>Forgets every certificate of the scope.</summary>
    public async Task ClearAsync(string scope, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            foreach (var key in _entries.Keys.Where(key => key.Scope == scope).ToArray())
                _entries.Remove(key);
            _drops.Remove(scope);
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>SHA-256 over the certificate's DER bytes, as 64 upper-case hex characters.</summary>
    public static string Fingerprint(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData));

    private static string Normalize(string fingerprint) =>
        (fingerprint ?? string.Empty).Replace(":", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();

    private int CountPending(string scope) => _entries.Values.Count(entry => entry.Scope == scope && entry.State == TrustState.Pending);

    private static X509Certificate2 Parse(byte[] bytes)
    {
        var text = System.Text.Encoding.ASCII.GetString(bytes);
        return text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(text)
            : X509CertificateLoader.LoadCertificate(bytes);
    }

    private static Entry Describe(string scope, X509Certificate2 certificate, string? endpoint, DateTimeOffset now)
    {
        // The alternative name's URI entry (an OPC UA application URI) reads "URI:..." or "URL=..."
        // in the extension's text, depending on the platform.
        var applicationUri = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(extension => extension.Format(false).Split([',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(part => part.StartsWith("URI:", StringComparison.OrdinalIgnoreCase) || part.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
            .Select(part => part[4..])
            .FirstOrDefault() ?? string.Empty;
        return new Entry
        {
            Scope = scope,
            Fingerprint = Fingerprint(certificate),
            DisplayName = CertificateNames.GetDisplayName(certificate),
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            ApplicationUri = applicationUri,
            DomainNames = [.. CertificateNames.GetSubjectAlternativeDnsNames(certificate)],
            Endpoint = endpoint ?? string.Empty,
            NotBeforeUtc = new DateTimeOffset(certificate.NotBefore.ToUniversalTime()),
            NotAfterUtc = new DateTimeOffset(certificate.NotAfter.ToUniversalTime()),
            FirstSeenUtc = now,
            LastSeenUtc = now,
            AttemptCount = endpoint is null ? 0 : 1,
            State = TrustState.Pending,
        };
    }

    private async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        await _saving.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Entry[] entries;
            lock (_gate)
                entries = [.. _entries.Values];

            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var temporary = _file + ".tmp";
            await using (var stream = File.Create(temporary))
                await JsonSerializer.SerializeAsync(stream, entries, cancellationToken: cancellationToken).ConfigureAwait(false);
            File.Move(temporary, _file, overwrite: true);
        }
        finally
        {
            _saving.Release();
        }
    }
}
