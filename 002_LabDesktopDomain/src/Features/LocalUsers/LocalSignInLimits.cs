using System;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// How many PIN attempts a station allows before a pause. Pure, so the policy
/// is decided once, in the domain; the station only measures time and applies
/// the returned values. Held here, not a configuration option: a window an
/// admin could open to unlimited attempts protects nothing.
/// </summary>
public static class LocalSignInLimits
{
    public const int MaxFailures = 5;

    public static readonly TimeSpan FirstLockout = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan LongestLockout = TimeSpan.FromMinutes(15);

    public static readonly TimeSpan FailureMemory = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Each lockout doubles the last (1 → 2 → 4 → 8 → 15 minutes), topping out
    /// at <see cref="LongestLockout"/>. The exponent is clamped so a long run
    /// of lockouts cannot overflow the shift into a bogus pause.
    /// </summary>
    public static TimeSpan Lockout(int consecutiveLockouts)
    {
        // A count of zero or less gets the first lockout. The cap of 8 is far past the point where
        // the result hits the ceiling.
        var exponent = Math.Clamp(consecutiveLockouts - 1, 0, 8);
        var ticks = FirstLockout.Ticks << exponent;

        // Five lockouts give an exponent of 4, which is 16 minutes, so the result is cut to
        // LongestLockout, 15.
        return ticks >= LongestLockout.Ticks
            ? LongestLockout
            : TimeSpan.FromTicks(ticks);
    }
}
