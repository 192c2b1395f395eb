using App.Validation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace Lab.Desktop.Application.Licensing;

/// <summary>
/// Whether this station may acquire: the answer the runtime holds, and the one moment a
/// released moves from <see cref="LicenseState.SignedInUnlicensed"/> to <see cref="LicenseState.Licensed"/>.
/// </summary>
/// <remarks>
/// <para>
/// Place-independent. The Backend is where the license is issued and compared against the
/// station register, so this type holds no opinion of any owning organization and reaches no
/// Backend client; the account service and the station identity stand for whatever was signed
/// in.
/// </para>
/// <para>
/// It reads, it never fetches. The license that matters is one this client already holds — on
/// the account record it refreshed at sign-in and on every reopen — and a copy on disk it read
/// itself is never trusted past its own printed instant. The question is checked against the
/// clock when it is asked and again when the license comes to an end, so a state held past its
/// dates is no longer held: whoever reopens the station finds it <see cref="LicenseState.SignedInUnlicensed"/>,
/// the Backend having said nothing.
/// </para>
/// <para>
/// Closed-set behavior: when the signing keys of this build are not recognized, the station
/// reports the same as one whose license failed verification — restricted, the release
/// unchanged. The compiled-in keys are the one place the client decides it trusts; everything
/// it does with what they verified is this file.
/// </para>
/// </remarks>
public sealed class LicenseService : ILicenseService, IDisposable
{
    /// <summary>
    /// The longest the state is trusted between looks at the license's own dates. An hour is
    /// ample precision — the station that reopens at one-second granularity was never right to
    /// begin with, and the Backend settles it at the next refresh — and it bounds a state held
    /// in memory past its dates to that long even on a machine whose timers mean the day.
    /// </summary>
    internal static readonly TimeSpan ExpiryRecheckInterval = TimeSpan.FromHours(1);

    private readonly IAccountService _account;
    private readonly IStationIdentity _station;
    private readonly LicenseVerifier _verifier;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private EventHandler? _changed;
    private ITimer? _recheck;
    private bool _disposed;

    private LicenseState _state;
    private SignedLicenseCheck _signedLicense = SignedLicenseCheck.NotChecked;

    /// <summary>
    /// The desktop always verifies against the compiled-in production keys.
    /// </summary>
    public LicenseService(IAccountService account, IStationIdentity station)
        : this(account, station,
            new LicenseVerifier(TrustedKeys.Accepted,
                PerpetualCoverage.YearOf(AppInfo.Version)),
            TimeProvider.System)
    {
    }

    /// <summary>Builds a license service against the given keys and clock; also used by tests.</summary>
    internal LicenseService(IAccountService account, IStationIdentity station, LicenseVerifier verifier, TimeProvider time)
    {
        _account = account;
        _station = station;
        _verifier = verifier;
        _time = time;

        // Read once before the changes are listened for — the license travels inside the
        // account the sign-in just folded, so the folding itself moves the state  — and then
        // held: it changes when the account, the license or the station does, not with a read.
        lock (_gate)
        {
            // The first state is computed under the gate before the account subscription exists,
            // so an account event cannot run Refresh alongside it. This initial computation raises
            // no Changed.
            _state = Compute();
        }

        _account.Changed += OnAccountChanged;
    }

    /// <inheritdoc />
    public LicenseState State
    {
        get => _state;
        private set => _state = value;
    }

    /// <inheritdoc />
    public SignedLicenseCheck SignedLicense
    {
        get => _signedLicense;
        private set => _signedLicense = value;
    }

    /// <inheritdoc />
    public event EventHandler? Changed
    {
        add
        {
            EventHandler? current = _changed;
            EventHandler? expected;

            do
            {
                expected = current;
                EventHandler? combined = (EventHandler?)Delegate.Combine(expected, value);
                // Each add is combined with the list it read and swapped in only if no other
                // thread replaced that list in the meantime. Otherwise the loop retries with the
                // newer list, so two concurrent subscriptions never drop each other.
                current = Interlocked.CompareExchange(ref _changed, combined, expected);
            }
            while ((object?)current != (object?)expected);
        }
        remove
        {
            EventHandler? current = _changed;
            EventHandler? expected;

            do
            {
                expected = current;
                EventHandler? combined = (EventHandler?)Delegate.Remove(expected, value);
                // Remove uses the same compare-and-retry as add. Removing a handler that was never
                // added leaves the list unchanged and ends the loop on the first pass.
                current = Interlocked.CompareExchange(ref _changed, combined, expected);
            }
            while ((object?)current != (object?)expected);
        }
    }

    /// <summary>
    /// Folds an account change into the state when it moves it. The read belongs to the fold
    /// that saw the condition change, not to the subscriber, so the state is already what the
    /// change made it when <see cref="Changed"/> reaches whoever asks.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e)
    {
        Refresh();
    }

    /// <summary>
    /// Re-reads the state from the account and the station and raises Changed when it moved.
    /// Changed is raised outside the gate so a subscriber reading State cannot deadlock the
    /// service; none that holds a reference can observe the gap, since the state is already
    /// what they would read.
    /// </summary>
    private void Refresh()
    {
        lock (_gate)
        {
            // A timer callback or account event that arrives after Dispose stops here, before it
            // can create a new timer or raise Changed.
            if (_disposed)
            {
                return;
            }

            SignedLicenseCheck previousSignedLicense = SignedLicense;

            LicenseState next = Compute();

            // Compute already wrote the new signed-license result, so the earlier value is taken
            // first; a change in that result alone still raises Changed even when State stays the
            // same.
            if (next == State && SignedLicense == previousSignedLicense)
            {
                return;
            }

            State = next;

        }

        // The handler is read once into a local after the gate is released, so an add or remove
        // that runs meanwhile does not change the list being invoked. A subscriber may then read
        // State without waiting on the gate.
        EventHandler? handler = _changed;

        if (handler is null)
        {
            return;
        }

        handler(this, EventArgs.Empty);
    }

    /// <summary>Computes the state from where the account stands, verifying its license signature.</summary>
    private LicenseState Compute()
    {
        // The expiry handling replaces the timer for what this evaluation sees, so it is not
        // lost to the evaluation it replaces itself from below.
        _recheck?.Dispose();
        // Every evaluation begins with no pending timer. Only a Valid verdict schedules a new one
        // through LingerTillLapse, so a restricted or disconnected state never keeps an old expiry
        // timer alive.
        _recheck = null;

        // The result from the last time the license is looked at; an evaluation that never
        // looks at it does not claim its absence.
        SignedLicense = SignedLicenseCheck.NotChecked;

        // Only SignedIn counts as a session. Every other account state takes the offline path,
        // which relies on the stored license copy alone.
        bool connected = _account.State is AccountState.SignedIn;

        if (!connected)
        {
            return Disconnected();
        }

        // Seeded demo data sets the station state on the account, and the signature over the
        // account document no longer holds of the document it sits in. The demo runs with
        // every feature offered; what still restricts it is the station registry's sense that
        // the account is not licensed at all, which the demo's seeded registry answers.
        if (_account is DemoAccountSession)
        {
            // In a demo session the signature is never checked. The outcome depends only on
            // whether this station id is listed and marked licensed, and an absent subscription or
            // station means Restricted.
            AccountStation? thisStation = _account.Subscription?.Stations
                .FirstOrDefault(s => s.Id == _station.StationId);
            return thisStation is null || !thisStation.Licensed ? LicenseState.SignedInUnlicensed : LicenseState.Licensed;
        }

        // The expiry handling reads the clock once, so the instant the evaluation saw is the
        // one measured against the boundary it scheduled.
        DateTimeOffset now = _time.GetUtcNow();
        // Verification uses the instant read just above, so the remaining time passed to
        // LingerTillLapse is measured from the same moment the verdict was based on.
        LicenseKeyVerdict result = _verifier.VerifyDetailed(_account.StationLicense, _station.StationId, now, out DateTimeOffset expiresAt, out int? plan);

        SignedLicenseCheck check = result switch
        {
            LicenseKeyVerdict.Valid => new SignedLicenseCheck(SignedLicenseStanding.Confirmed, CoveredYear: plan),
            LicenseKeyVerdict.Expired => new SignedLicenseCheck(SignedLicenseStanding.Expired, ExpiredOn: expiresAt),
            LicenseKeyVerdict.NotCovered => new SignedLicenseCheck(SignedLicenseStanding.NotCovered, CoveredYear: plan),
            _ => new SignedLicenseCheck(SignedLicenseStanding.NotConfirmed),
        };

        SignedLicense = check;

        if (result != LicenseKeyVerdict.Valid)
        {
            // Whatever the stored copy was, it is not what it claimed: the released powers
            // remain, and the station identity stands.
            return LicenseState.SignedInUnlicensed;
        }

        // The value expiresAt - now may be tiny or already negative near the boundary;
        // LingerTillLapse clamps it.
        LingerTillLapse(expiresAt - now);

        return LicenseState.Licensed;
    }

    /// <summary>
    /// The state while there is no session to speak from: the station ran offline on the
    /// credentials it kept, and the station license it holds is still good until its printed
    /// end — which may be longer than the credentials that come after it, so an evaluation that
    /// said only "connect" would restrict a terminal that can still tell the truth about itself.
    /// A copy that does not verify, or none at all, leaves nothing to open on; and its expiry
    /// is watched for like any other, so an account with nothing to sign in to still loses the
    /// license the moment its copy lapses — still never before the expiry the copy printed.
    /// </summary>
    private LicenseState Disconnected()
    {
        SignedStationLicense? license = _account.StationLicense;

        if (license is null)
        {
            return LicenseState.Anonymous;
        }

        DateTimeOffset now = _time.GetUtcNow();
        LicenseKeyVerdict result = _verifier.VerifyDetailed(license, _station.StationId, now, out DateTimeOffset expiresAt, out int? plan);

        // A missing plan yields None before the verdict is examined, whatever that verdict was.
        if (plan is null)
        {
            return LicenseState.Anonymous;
        }

        switch (result)
        {
            case LicenseKeyVerdict.Valid:
                SignedLicense = new SignedLicenseCheck(SignedLicenseStanding.Confirmed, CoveredYear: plan);
                // An offline license that verifies is held until its printed expiry, just like an
                // online one, and is rechecked by the same timer.
                LingerTillLapse(expiresAt - now);
                return LicenseState.Licensed;
            case LicenseKeyVerdict.NotCovered:
                SignedLicense = new SignedLicenseCheck(SignedLicenseStanding.NotCovered, CoveredYear: plan);
                // A license that verifies but does not cover this build gives None offline, while
                // online it gives Restricted.
                return LicenseState.Anonymous;
            default:
                return LicenseState.Anonymous;
        }
    }

    /// <summary>
    /// Schedules a re-read at the expiry just computed from: the state computed while the
    /// license was still valid must not outlive it, and an evaluation of an idle station is not
    /// the only occasion that happens. When the expiry is near the clock none the timer can
    /// reach, the interval bounds how long the state is trusted.
    /// </summary>
    private void LingerTillLapse(TimeSpan untilExpiry)
    {
        // The wait is the smaller of the time to expiry and one hour. For example, 3 h 20 min
        // remaining waits one hour, while 10 min remaining waits 10 min and then re-reads.
        TimeSpan wait = untilExpiry < ExpiryRecheckInterval ? untilExpiry : ExpiryRecheckInterval;

        // A wait below zero means the license already lapsed, so the timer fires at once. The
        // infinite period makes it one-shot, and each Refresh schedules the next timer. Passing
        // the instance as state keeps the callback static.
        _recheck = _time.CreateTimer(static state => ((LicenseService)state!).CheckAgainAtLapse(), this, wait < TimeSpan.Zero ? TimeSpan.Zero : wait, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Re-reads the state once the timer set for the expiry fires.</summary>
    private void CheckAgainAtLapse()
    {
        try
        {
            Refresh();
        }
        catch (Exception exception)
        {
            // An exception is logged and swallowed because it would otherwise escape on a timer
            // thread. No new timer is created here, so the state stays as it was until an account
            // change triggers Refresh.
            AppLog.For(LogSource.App).Error(exception, "The station license could not be checked again; the state it had stands until the next change.");
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The account subscription is removed before the disposed flag is set. A fold already in
        // flight either sees the flag and returns, or finishes before the timer is torn down.
        _account.Changed -= OnAccountChanged;

        lock (_gate)
        {
            _disposed = true;
            _recheck?.Dispose();
            _recheck = null;
        }
    }
}
