using System.Collections.Concurrent;
using Lab.Desktop.Domain.Features.LocalUsers;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.LocalUsers;

/// <summary>In-memory password-guess throttle: five failures against one user — or one client
/// endpoint — then a growing wait for that key.</summary>
public sealed class LocalSignInThrottle
{
    // Past this many tracked keys the failure sweep drops expired entries.
    private const int SweepThreshold = 64;

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, ThrottleEntry> _states = new(StringComparer.Ordinal);

    public LocalSignInThrottle(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>How long the caller must wait before trying: the longest wait across the keys,
    /// so a client locked out on one account cannot probe the next.</summary>
    public TimeSpan Wait(IReadOnlyList<string> keys)
    {
        var now = _time.GetUtcNow();

        lock (_gate)
        {
            var wait = TimeSpan.Zero;
            foreach (var key in keys)
            {
                // A key already open has OpensAt at or before now, giving a zero or negative
                // difference that never raises the wait.
                if (_states.TryGetValue(key, out var state) && state.OpensAt - now > wait)
                    wait = state.OpensAt - now;
            }

            return wait;
        }
    }

    /// <summary>Counts a failure; at five failures a key locks out for its
    /// lockout wait. Returns the longest wait now owed.</summary>
    public TimeSpan RecordFailure(IReadOnlyList<string> keys)
    {
        var now = _time.GetUtcNow();

        lock (_gate)
        {
            // Pruning runs only on failures, so the dictionary grows only while failures keep
            // arriving.
            Prune(now);

            var wait = TimeSpan.Zero;
            foreach (var key in keys)
            {
                if (!_states.TryGetValue(key, out var state))
                {
                    state = new ThrottleEntry();
                    _states[key] = state;
                }

                // A key that stayed quiet past the memory window forgives its earlier strikes.
                if (now >= state.OpensAt && now - state.LastFailure > LocalSignInLimits.FailureMemory)
                {
                    state.Failures = 0;
                    state.Lockouts = 0;
                }

                state.LastFailure = now;
                state.Failures++;

                if (state.Failures >= 5)
                {
                    // Failures restart at zero after each lockout while Lockouts keeps counting,
                    // so the next five failures earn a longer wait.
                    state.Failures = 0;
                    state.Lockouts++;
                    // The wait is derived from how many lockouts this key has had; Lockouts is 1
                    // for the first lockout.
                    state.OpensAt = now + LocalSignInLimits.Lockout(state.Lockouts);
                }

                if (state.OpensAt - now > wait)
                    wait = state.OpensAt - now;
            }

            return wait;
        }
    }

    /// <summary>A good password forgives the keys' record.</summary>
    public void RecordSuccess(IReadOnlyList<string> keys)
    {
        lock (_gate)
        {
            foreach (var key in keys)
                _states.Remove(key);
        }
    }

    private void Prune(DateTimeOffset now)
    {
        if (_states.Count <= SweepThreshold)
            return;

        // The entries are copied first because removing from a Dictionary while enumerating it
        // throws.
        foreach (var (key, state) in _states.ToArray())
        {
            if (now >= state.OpensAt && now - state.LastFailure > LocalSignInLimits.FailureMemory)
                _states.Remove(key);
        }
    }

    private sealed class ThrottleEntry
    {
        public int Failures { get; set; }

        public int Lockouts { get; set; }

        public DateTimeOffset LastFailure { get; set; }

        public DateTimeOffset OpensAt { get; set; }
    }
}
