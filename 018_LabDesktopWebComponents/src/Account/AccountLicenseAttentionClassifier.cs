using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace Lab.Desktop.Web.Components.Account;

/// <summary>Reduces the full account standing to the one thing worth a reminder. A client that
/// is not signed in to a current account gets no reminder about its subscription.</summary>
public static class AccountLicenseAttentionClassifier
{
    /// <summary>How far ahead a lapsing period earns a visible reminder.</summary>
    private static readonly TimeSpan EndingSoonWindow = TimeSpan.FromDays(14);

    /// <summary>The year of the release being run right now, for comparing a perpetual grant's
    /// covered year against. Null means the year cannot be read, and the comparison cannot run.</summary>
    public static int? RunningVersionYear => Lab.Desktop.Domain.Features.Licensing.PerpetualCoverage
        .YearOf(AppInfo.Version);

    /// <summary>What needs mentioning for this client, in order: a signed license that does not
    /// cover the running release; this station's own covered year older than the running release;
    /// where coverage is perpetual, the license and seat standing only; then a canceled
    /// subscription; a station without a seat on a live subscription; a license that cannot be
    /// confirmed back; a payment past due; and finally a period ending soon, or ending on an
    /// unknown date, because cancellation was scheduled.</summary>
    public static AccountLicenseAttention Classify(
        AccountState accountState,
        AccountSubscription? subscription,
        Guid stationId,
        DateTimeOffset now,
        LicenseState licenseState,
        SignedLicenseCheck? signedLicense,
        int? runningVersionYear = null)
    {
        // A signed license that names its covered year outranks everything, including the account
        // state. It is shown even to a client that is signed out or has no subscription. If the
        // year is missing, this check does not fire and classification falls through.
        if (signedLicense is { Standing: SignedLicenseStanding.NotCovered, CoveredYear: { } coveredYear })
            return new AccountLicenseAttention(AccountLicenseAttentionKind.PerpetualNotCovered, CoveredYear: coveredYear);
        // Past this point, a subscription reminder needs a signed-in account, online or working
        // from its last answer offline. Any other state, or no subscription at all, stays quiet.
        if (accountState is not (AccountState.SignedIn or AccountState.SignedInOffline) ||
            subscription is null)
            return AccountLicenseAttention.None;

        // A null station list is treated like a station that is not listed. Both leave the station
        // null, and the live-subscription check below reads that as a missing seat.
        var station = subscription.Stations?.FirstOrDefault(station => station.Id == stationId);

        // This station's own covered year is older than the running release. Same purchase,
        // so it names the same covered year.
        if (station is { CoveredYear: { } seatCoveredYear } &&
            runningVersionYear is { } runningYear &&
            runningYear > seatCoveredYear)
            return new AccountLicenseAttention(AccountLicenseAttentionKind.PerpetualNotCovered, CoveredYear: seatCoveredYear);

        // Perpetual coverage, from the signed license or the station's own answer: only the
        // license and the seat matter then, not the subscription's terms.
        if (signedLicense?.PerpetualCoveredYear is not null || station?.CoveredYear is not null)
        {
            // With perpetual coverage, an unlicensed client gets no reminder at all. Subscription
            // status is never consulted on this path.
            if (licenseState != LicenseState.Licensed) return AccountLicenseAttention.None;
            // A perpetual grant with no station entry is given the benefit of the doubt. Only a
            // listed station with Licensed false counts as an unavailable seat.
            if (station is null or { Licensed: true }) return UnconfirmedLicense(signedLicense);
            return new AccountLicenseAttention(AccountLicenseAttentionKind.SeatUnavailable);
        }

        // Status is compared trimmed and lower-cased, so " Past_Due " matches. A null status
        // becomes empty and matches none of the cases, which leads to None.
        var status = subscription.Status?.Trim().ToLowerInvariant() ?? string.Empty;

        // Cancellation is checked before the seat and the license, so a canceled subscription
        // always reads as canceled.
        if (status == "canceled")
            return new AccountLicenseAttention(AccountLicenseAttentionKind.Canceled);

        // On a live subscription, a station without a seat comes first; then a license that
        // cannot be confirmed back.
        var subscriptionLive = status == "active" || status == "past_due";
        // On a live subscription, a station with no seat is reported before a past-due payment.
        if (subscriptionLive && station is null or { Licensed: false })
            return new AccountLicenseAttention(AccountLicenseAttentionKind.SeatUnavailable);
        // A licensed station on a live subscription always returns here. So PaymentPastDue is
        // reached only when the license state is something other than Licensed.
        if (subscriptionLive && licenseState == LicenseState.Licensed)
            return UnconfirmedLicense(signedLicense);
        if (status == "past_due")
            return new AccountLicenseAttention(AccountLicenseAttentionKind.PaymentPastDue);

        // A subscription here has no paused state: a period that runs out simply requires a new
        // period. Cancellation can still be undone right up until that moment.
        if (status == "active" && subscription.CancelAtPeriodEnd)
        {
            // Cancellation is scheduled but the end date is missing. This is still reported,
            // because the end cannot be shown to be far away.
            if (subscription.CurrentPeriodEnd is not { } end)
                return new AccountLicenseAttention(AccountLicenseAttentionKind.EndingDateUnknown);

            // The window is inclusive. With now on the 1st, an end on the 15th at the same time
            // counts as ending soon, and one a second later does not. An end already in the past
            // also counts.
            if (end <= now + EndingSoonWindow)
                return new AccountLicenseAttention(AccountLicenseAttentionKind.EndingSoon, EndAt: end);
        }

        // Also reached by an active subscription that will not cancel, or one cancelling more than
        // 14 days out, and by any status other than active, past_due or canceled.
        return AccountLicenseAttention.None;
    }

    /// <summary>A signed license the most recent check could not confirm back: expired, with the
    /// date it expired on, when the check says so; otherwise not confirmed.</summary>
    private static AccountLicenseAttention UnconfirmedLicense(SignedLicenseCheck? signedLicense) =>
        signedLicense is { Standing: SignedLicenseStanding.Expired, ExpiredOn: { } expiredOn }
            ? new AccountLicenseAttention(AccountLicenseAttentionKind.LicenseExpired, EndAt: expiredOn)
            : new AccountLicenseAttention(AccountLicenseAttentionKind.LicenseNotConfirmed);
}
