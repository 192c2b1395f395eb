using System.Threading;
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

/// <summary>
/// Caches whether a driver's prerequisite is installed. A positive answer is kept for good;
/// otherwise the provider is asked again at most once per <see cref="RecheckInterval"/>,
/// in the background.
/// </summary>
internal sealed class PrerequisiteInstallCache
{
    /// <summary>
    /// A failed or negative check is retried no sooner than this after the previous one started.
    /// </summary>
    internal static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(30);

    private readonly IDriverPrerequisiteProvider _provider;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    /// <summary>
    /// Null means no answer yet; once true it never changes, because ShouldCheck stops further
    /// checks.
    /// </summary>
    private bool? _installed;
    private Task<bool?>? _pending;
    private DateTimeOffset _nextCheck = DateTimeOffset.MinValue;

    public PrerequisiteInstallCache(IDriverPrerequisiteProvider provider, TimeProvider? time = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The last known answer, without starting a check.</summary>
    public bool? Installed
    {
        get
        {
            lock (_gate)
            {
                return _installed;
            }
        }
    }

    /// <summary>The last known answer; starts a background check when one is due.</summary>
    public bool? GetInstalledStatus()
    {
        lock (_gate)
        {
            if (ShouldCheck())
            {
                StartCheck();
            }
            return _installed;
        }
    }

    /// <summary>The running check if there is one, a new check when one is due, else the
    /// last known answer.</summary>
    public Task<bool?> GetInstalledStatusAsync()
    {
        lock (_gate)
        {
            var pending = _pending;
            // Callers arriving while a check runs share that task instead of starting a second
            // provider call.
            if (pending is { IsCompleted: false })
            {
                return pending;
            }
            return ShouldCheck() ? StartCheck() : Task.FromResult(_installed);
        }
    }

    private bool ShouldCheck() =>
        _installed != true
        && (_pending is null || _pending.IsCompleted)
        && _time.GetUtcNow() >= _nextCheck;

    private Task<bool?> StartCheck()
    {
        // The next due time is set when the check starts, not when it ends, so a slow provider
        // call does not push the interval further out.
        _nextCheck = _time.GetUtcNow() + RecheckInterval;
        var task = Task.Run(() => CheckAsync());
        _pending = task;
        return task;
    }

    private async Task<bool?> CheckAsync()
    {
        bool? result;
        try
        {
            // CancellationToken.None lets the check finish even if the caller has stopped waiting;
            // its result is still cached.
            result = await _provider.IsPrerequisiteInstalledAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure leaves the last known answer in place rather than clearing it.
            result = null;
        }

        lock (_gate)
        {
            // Only a definite answer overwrites the cache; a null result returns whatever was
            // known before.
            if (result.HasValue)
            {
                _installed = result;
            }
            return _installed;
        }
    }
}
