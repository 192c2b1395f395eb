/*
 * Fetches the public profile of the integrator named in the developer-contact settings from the
 * account server, and keeps the last good answer in a JSON file under the data root. RefreshAsync
 * is the only path that changes state, and it runs one call at a time behind a semaphore. It reads
 * the file, publishes Loading, then settles on Ok, NotFound, None or StaleOffline through Set. Set
 * swaps the profile and status together under a lock and raises Changed, so readers of Profile and
 * Status never see one without the other.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Domain.Features.Integrators;
using Lab.Desktop.Domain.Features.Integrators.Abstractions;
using Lab.Desktop.Domain.Features.Integrators.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Serilog;

namespace Lab.Desktop.Application.Services.Integrators;

/// <summary>
/// The public profile of the integrator the station's developer contact names, fetched from the
/// account server and kept on disk, so an offline refresh still shows the profile it last had.
/// </summary>
public sealed class IntegratorProfileService : IIntegratorProfileService
{
    /// <summary>
    /// Applies only to the HttpClient made here; an injected client keeps its own timeout.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Web defaults read camelCase names case-insensitively; indentation only shapes the cache
    /// file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly AccountOptions _options;
    private readonly IDeveloperContactSettingsService _developerContact;
    private readonly string _cacheFile;
    private readonly HttpClient _http;
    /// <summary>
    /// Lets one refresh run at a time, so two fetches cannot interleave their cache writes and
    /// status changes.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards the profile and status pair, and is never held across an await.
    /// </summary>
    private readonly Lock _gate = new();
    private IntegratorProfile? _profile;
    private IntegratorProfileStatus _status;

    public IntegratorProfileService(AccountOptions options, IDeveloperContactSettingsService developerContact, IAppPaths paths,
        HttpClient? httpClient = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _developerContact = developerContact ?? throw new ArgumentNullException(nameof(developerContact));
        ArgumentNullException.ThrowIfNull(paths);
        _cacheFile = Path.Combine(paths.DataRoot, "integrator-profile.json");
        _http = httpClient ?? new HttpClient { Timeout = RequestTimeout };
    }

    public IntegratorProfile? Profile
    {
        get { lock (_gate) return _profile; }
    }

    public IntegratorProfileStatus Status
    {
        get { lock (_gate) return _status; }
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Fetches the profile of the configured integrator: Ok with the fetched profile, NotFound when the
    /// account server knows no such integrator, StaleOffline (keeping the profile last fetched for the
    /// same integrator) when it cannot be reached; None when no integrator is configured.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancellation while waiting throws without releasing
        // a slot that was never taken.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Trimmed first, so a whitespace-only id counts as none configured.
            var integratorId = _developerContact.Settings.IntegratorId?.Trim();
            if (string.IsNullOrEmpty(integratorId))
            {
                TryDeleteCache();
                Set(null, IntegratorProfileStatus.None);
                return;
            }

            // The profile kept for this same integrator shows while loading and when the server cannot be reached.
            var stored = ReadCache();
            // A cache written for another integrator is ignored, so changing the id starts from no
            // profile.
            var cached = stored is not null && stored.IntegratorId == integratorId ? stored.ToProfile() : null;
            Set(cached, IntegratorProfileStatus.Loading);

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    new Uri(new Uri(_options.Authority), $"/api/v1/integrators/{Uri.EscapeDataString(integratorId)}"));
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Removing the cache here stops a later offline refresh from bringing back the
                // unknown integrator's profile.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    TryDeleteCache();
                    Set(null, IntegratorProfileStatus.NotFound);
                    return;
                }

                // Any other failing status throws HttpRequestException, which ends as StaleOffline
                // below.
                response.EnsureSuccessStatusCode();
                var answer = await response.Content.ReadFromJsonAsync<CachedProfile>(JsonOptions, cancellationToken).ConfigureAwait(false);
                if (answer is null || string.IsNullOrWhiteSpace(answer.DisplayName))
                    throw new InvalidDataException("The account server answered without an integrator profile.");

                // The configured id and a local time stamp overwrite whatever the answer carried
                // for them.
                var fetched = answer with { IntegratorId = integratorId, FetchedAt = DateTimeOffset.UtcNow };
                WriteCache(fetched);
                Set(fetched.ToProfile(), IntegratorProfileStatus.Ok);
            }
            catch (Exception failure) when (failure is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException
                                            && !cancellationToken.IsCancellationRequested)
            {
                Log.Warning(failure, "The integrator profile {IntegratorId} could not be refreshed; the last one fetched is kept.", integratorId);
                Set(cached, IntegratorProfileStatus.StaleOffline);
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void Set(IntegratorProfile? profile, IntegratorProfileStatus status)
    {
        lock (_gate)
        {
            _profile = profile;
            _status = status;
        }

        // Raised after the lock is released, so handlers run without it held.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing, unreadable or malformed file yields null and is treated as no cache.
    /// </summary>
    private CachedProfile? ReadCache()
    {
        try
        {
            return File.Exists(_cacheFile)
                ? JsonSerializer.Deserialize<CachedProfile>(File.ReadAllText(_cacheFile), JsonOptions)
                : null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A failed write is only logged, and the fetched profile is still shown as Ok.
    /// </summary>
    private void WriteCache(CachedProfile profile)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile)!);
            File.WriteAllText(_cacheFile, JsonSerializer.Serialize(profile, JsonOptions));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Log.Warning(failure, "The integrator profile could not be kept on disk.");
        }
    }

    /// <summary>
    /// File.Delete does not throw when the file is absent, so this is also fine when nothing was
    /// kept.
    /// </summary>
    private void TryDeleteCache()
    {
        try
        {
            File.Delete(_cacheFile);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Log.Warning(failure, "The integrator profile kept on disk could not be removed.");
        }
    }

    /// <summary>The profile as the account server answers it and as it is kept on disk.</summary>
    private sealed record CachedProfile(string? IntegratorId, string DisplayName, string? Email, string? Phone, string? Website, DateTimeOffset FetchedAt)
    {
        /// <summary>
        /// The integrator id stays in the cache only; the shown profile leaves it out.
        /// </summary>
        public IntegratorProfile ToProfile() => new()
        {
            DisplayName = DisplayName,
            Email = Email,
            Phone = Phone,
            Website = Website,
            FetchedAt = FetchedAt,
        };
    }
}
