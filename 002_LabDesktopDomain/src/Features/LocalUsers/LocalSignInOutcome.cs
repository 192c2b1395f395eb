using System;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// What one PIN attempt decided, returned together so the caller tells an
/// accepted PIN from a refused or locked-out one on a single read.
/// </summary>
public readonly record struct LocalSignInOutcome(bool Succeeded, TimeSpan RetryAfter)
{
    /// <summary>The PIN matched.</summary>
    public static LocalSignInOutcome Accepted { get; } = new(true, TimeSpan.Zero);

    /// <summary>The PIN was wrong but there is no pause to wait. <see cref="RetryAfter"/> is zero.</summary>
    public static LocalSignInOutcome Refused { get; } = new(false, TimeSpan.Zero);

    /// <summary>
    /// A zero or negative pause becomes zero. Locked(TimeSpan.Zero) therefore equals Refused, and
    /// IsLockedOut is false.
    /// </summary>
    public static LocalSignInOutcome Locked(TimeSpan retryAfter) =>
        new(false, retryAfter > TimeSpan.Zero ? retryAfter : TimeSpan.Zero);

    /// <summary>True when the caller must show the countdown rather than try again.</summary>
    public bool IsLockedOut => !Succeeded && RetryAfter > TimeSpan.Zero;
}
