/*
 * Keeps one account session for the station: it restores a saved refresh token, runs a browser
 * sign-in through a loopback redirect, renews access tokens, and reads the account's profile,
 * subscription and signed station licence over bearer-authenticated HTTP calls. Each of the async
 * public operations (restore, sign-in, sign-out, subscription refresh, token request) takes the
 * single-slot gate first. The private helpers they call therefore run one at a time and share
 * _loaded, _accessToken and _retainedLicense without further locking. Token renewal yields one of
 * three outcomes: success saves the rotated token, a rejected grant ends the session, and anything
 * else keeps the current state with an error. SetState is the one place that publishes State,
 * Profile, Subscription and LastError and raises Changed, and it starts a daily background refresh
 * the first time a signed-in state is reached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Validation;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Auth;

/// <summary>
/// Signs the station into its account over OpenID Connect and keeps what the account says
/// about the station -- profile, subscription and the signed station licence -- under one
/// lifecycle.
///
/// Restoring reads what an earlier sign-in saved and renews it against the account. Signing
/// in opens the browser on the account's sign-in page and waits on a loopback callback on an
/// automatically assigned free port.
/// </summary>
public sealed class OidcAccountService : IAccountService, IDisposable
{
    /// <summary>
    /// IsPortUnavailable searches a failed LoginResult's Error and ErrorDescription for this text
    /// with an ordinal comparison. A match makes LoginWithFallbackAsync try a new port and makes
    /// LoginFailureMessage pick the port message.
    /// </summary>
    internal const string LoopbackPortUnavailablePrefix = "fentatia_loopback_port_unavailable";

    /// <summary>
    /// Access tokens count as expired this long before their stated expiry, so a token handed out
    /// is not about to lapse mid-call. An expiry of 10:00 means renewal from 09:58 on, both in
    /// HasLiveAccessToken and in RefreshSubscriptionAsync.
    /// </summary>
    private static readonly TimeSpan AccessTokenRefreshBuffer = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Applies to the calls made through _http (profile, subscription, station PUT and DELETE,
    /// discovery, revocation); the OidcClient built in ClientFor is not given this client.
    /// </summary>
    private static readonly TimeSpan StationCallTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Both the first tick and every later tick of the background timer started in SetState come
    /// one interval apart.
    /// </summary>
    private static readonly TimeSpan SubscriptionRefreshInterval = TimeSpan.FromHours(24);

    private readonly IAccountTokenStore _store;
    private readonly IStationIdentity _stationIdentity;
    private readonly AccountOptions _options;
    private readonly IDeveloperContactSettingsService _developerContact;
    private readonly IStringLocalizer<AccountStrings> _text;
    private readonly IActionFeed? _feed;
    /// <summary>
    /// Single entry: only one of the gated public operations runs its body at a time, and later
    /// callers wait in turn.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _http;

    /// <summary>
    /// The saved session: refresh token, authority and cached profile, subscription and licence.
    /// Null means there is no refresh token to renew with, either because the station is signed out
    /// or because a sign-in returned none.
    /// </summary>
    private AccountTokens? _loaded;
    /// <summary>
    /// Kept only in memory; it is never placed in AccountTokens, so a restore always starts with a
    /// renewal.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt;
    /// <summary>
    /// The licence currently known, taken either from the last subscription answer or from the
    /// store.
    /// </summary>
    private SignedStationLicense? _retainedLicense;
    /// <summary>
    /// Owned here rather than taken from the caller, so CancelSignIn and Dispose can stop a sign-in
    /// that is already waiting on the browser.
    /// </summary>
    private CancellationTokenSource? _signInScope;
    /// <summary>
    /// Created at most once; later SetState calls find it set and leave it running.
    /// </summary>
    private Timer? _refreshTimer;
    /// <summary>
    /// Holds the message from the last failed Save until a Save succeeds. SetState falls back to it
    /// when no other error is given, so an unsaved session stays visible.
    /// </summary>
    private string? _saveError;

    public OidcAccountService(
        IAccountTokenStore store,
        IStationIdentity stationIdentity,
        AccountOptions options,
        IDeveloperContactSettingsService developerContact,
        IStringLocalizer<AccountStrings> text,
        IActionFeed? feed = null)
    {
        _store = store;
        _stationIdentity = stationIdentity;
        _options = options;
        _developerContact = developerContact;
        _text = text;
        _feed = feed;
        // Owned by this service and disposed in Dispose.
        _http = new HttpClient { Timeout = StationCallTimeout };
    }

    public AccountState State { get; private set; }
    public AccountProfile? Profile { get; private set; }
    public AccountSubscription? Subscription { get; private set; }

    /// <summary>
    /// This station's licence exactly as the account signed it, or null when none is known.
    /// </summary>
    public SignedStationLicense? StationLicense => _retainedLicense;

    public string? LastError { get; private set; }

    /// <summary>An account session always has the account behind it.</summary>
    public bool IsLocalSession => false;

    public event EventHandler? Changed;

    /// <summary>
    /// Replaces the browser sign-in with a caller-supplied completion, so a test can drive the
    /// sign-in without opening a browser. When null, the normal loopback browser sign-in runs.
    /// </summary>
    internal Func<CancellationToken, Task<LoginResult>>? LoginOverride { get; init; }

    /// <summary>
    /// Three paths: no stored session yields signed out; a session saved for another authority is
    /// discarded; otherwise the saved snapshot is shown and then renewed.
    /// </summary>
    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var tokens = _store.Load();
            if (tokens is null)
            {
                _loaded = null;
                // Even without a session, a retained licence with a covered-year claim is made
                // available through StationLicense.
                _retainedLicense = RetainedStationLicense();
                SetState(AccountState.SignedOut, null, null, null);
                return;
            }
            // The comparison ignores case, so an authority that differs only in letter case counts
            // as the same one.
            if (!string.Equals(tokens.Authority, _options.Authority, StringComparison.OrdinalIgnoreCase))
            {
                // Switching authority instances is signing in to a different account; an old
                // session must never be silently reused against the new one.
                _store.Clear();
                _loaded = null;
                _retainedLicense = tokens.StationLicense ?? RetainedStationLicense();
                // Runs after Clear, so the kept licence is the last thing written to the store.
                PersistRetainedLicense();
                SetState(AccountState.SignedOut, null, null, null);
                return;
            }

            _loaded = tokens;
            _retainedLicense = tokens.StationLicense ?? RetainedStationLicense();
            // Published before any network work, so callers see the saved profile and subscription
            // even if the renewal hangs or fails.
            SetState(AccountState.SignedInOffline, tokens.Profile, tokens.Subscription, null);
            var outcome = await RefreshAccessTokenAsync(tokens, cancellationToken);
            switch (outcome)
            {
                case RefreshOutcome.Success:
                {
                    // Both fetches return null on failure, and the ?? below then keeps the cached
                    // values.
                    var profile = await FetchUserInfoAsync(cancellationToken);
                    var subscription = await FetchSubscriptionAndLicenseAsync(cancellationToken);
                    tokens.Profile = profile ?? tokens.Profile;
                    tokens.Subscription = subscription ?? tokens.Subscription;
                    // Because RefreshAccessTokenAsync set _loaded to these same tokens, a licence
                    // the subscription fetch attached to _loaded is saved here as well.
                    Save(tokens);
                    SetState(AccountState.SignedIn, tokens.Profile, tokens.Subscription, null);
                    break;
                }
                case RefreshOutcome.Rejected:
                    EndRejectedSession();
                    break;
                // A transient failure keeps the restored snapshot in place, degraded.
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception failure)
        {
            // Any other failure is logged and shown as SignedInOffline with whatever profile and
            // subscription are current.
            SetState(AccountState.SignedInOffline, Profile, Subscription, DescribeFailure(failure, "The account session could not be restored."));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The caller's token guards only the wait for the gate. The sign-in itself runs under
    /// _signInScope and stops through CancelSignIn or Dispose. The method returns true only when
    /// tokens arrived and no exception followed.
    /// </summary>
    public async Task<bool> SignInAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        // The previous scope is replaced while the gate is held, so no other sign-in is using it.
        _signInScope?.Dispose();
        _signInScope = new CancellationTokenSource();
        var signInCancellation = _signInScope.Token;
        // Distinguishes a cancellation before any tokens arrived (nothing to undo) from one after
        // (a session to tear down).
        var tokensReceived = false;
        try
        {
            try
            {
                SetState(AccountState.SigningIn, Profile, Subscription, null);
                var result = LoginOverride is not null
                    ? await LoginOverride(signInCancellation)
                    : await LoginWithFallbackAsync(signInCancellation);
                if (result.IsError)
                {
                    // A user cancel maps to null, which leaves the station signed out with no log
                    // entry, no error and no feed report, since Report skips empty text.
                    var idleReason = LoginFailureMessage(result, _text);
                    if (idleReason is not null)
                    {
                        AppLog.For(LogSource.App).Warning("The account sign-in did not complete: {Error} {Description}", result.Error, result.ErrorDescription);
                    }
                    SetState(AccountState.SignedOut, null, null, idleReason);
                    Report(idleReason, critical: true);
                    return false;
                }

                tokensReceived = true;
                _accessToken = result.AccessToken;
                _accessTokenExpiresAt = result.AccessTokenExpiration;
                var profile = new AccountProfile
                {
                    Subject = result.User.FindFirst("sub")?.Value ?? string.Empty,
                    Name = result.User.FindFirst("name")?.Value,
                    Email = result.User.FindFirst("email")?.Value
                };
                string? refreshIssue = null;
                // Without a refresh token, nothing is saved and the session lasts only as long as
                // this access token. The state still becomes SignedIn, with refreshIssue as its
                // error.
                if (string.IsNullOrEmpty(result.RefreshToken))
                {
                    refreshIssue = _text["SignIn_NoRefreshToken"].Value;
                    _loaded = null;
                }
                else
                {
                    _loaded = new AccountTokens
                    {
                        RefreshToken = result.RefreshToken,
                        Authority = _options.Authority,
                        Profile = profile,
                        SavedAtUtc = DateTimeOffset.UtcNow
                    };
                    // Saved before the profile and subscription calls, so a failure in those still
                    // leaves a restorable session.
                    Save(_loaded);
                }
                var userInfoProfile = await FetchUserInfoAsync(signInCancellation);
                profile = userInfoProfile ?? profile;
                var subscription = await FetchSubscriptionAndLicenseAsync(signInCancellation);
                // The second save happens only when something new came back; the subscription is
                // then overwritten with the fetched value, null included.
                if (_loaded is not null && (userInfoProfile is not null || subscription is not null))
                {
                    _loaded.Profile = profile;
                    _loaded.Subscription = subscription;
                    _loaded.SavedAtUtc = DateTimeOffset.UtcNow;
                    Save(_loaded);
                }
                SetState(AccountState.SignedIn, profile, subscription, refreshIssue);
                Report(GreetingFor(profile), critical: false);
                return true;
            }
            catch (OperationCanceledException)
            {
                // A sign-in cancelled after the tokens arrived leaves no session behind.
                if (tokensReceived)
                {
                    // Order matters: revocation reads _loaded and _accessToken, so those are
                    // cleared only afterwards. It runs with CancellationToken.None because the
                    // sign-in token is already cancelled.
                    DropLocalSession();
                    await RevokeSessionAtAccountAsync(CancellationToken.None);
                    _loaded = null;
                    _accessToken = null;
                    _accessTokenExpiresAt = default;
                    _saveError = null;
                    ForgetStationLicense();
                }
                SetState(AccountState.SignedOut, null, null, null);
                return false;
            }
            catch (Exception failure)
            {
                // Every other exception ends the attempt signed out; transport failures get the
                // unreachable-server message.
                AppLog.For(LogSource.App).Warning(failure, "The account sign-in failed.");
                var message = SignInErrorMessage(failure, _text);
                SetState(AccountState.SignedOut, null, null, message);
                Report(message, critical: true);
                return false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Not gated. Outside a running sign-in it cancels a scope that nothing is using, and the next
    /// sign-in replaces that scope.
    /// </summary>
    public void CancelSignIn() => _signInScope?.Cancel();

    /// <summary>
    /// Runs the browser sign-in on an automatically assigned free loopback port and tries a
    /// fresh port once more when the first could not be bound.
    /// </summary>
    private async Task<LoginResult> LoginWithFallbackAsync(CancellationToken cancellationToken)
    {
        // Two attempts at most: a port found free can be taken before the listener binds it.
        LoginResult? result = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var loopbackPort = LoopbackBrowser.GetRandomUnusedPort();
            result = await ClientFor(loopbackPort).LoginAsync(
                new LoginRequest(), cancellationToken);

            if (!IsPortUnavailable(result))
            {
                return result;
            }
        }
        // The loop body always runs at least once, so result is set here.
        return result!;
    }

    /// <summary>
    /// True when the sign-in did not complete only because the loopback prefix it tried
    /// could not be bound.
    /// </summary>
    private static bool IsPortUnavailable(LoginResult result)
        => result.IsError
           && (result.Error?.Contains(LoopbackPortUnavailablePrefix, StringComparison.Ordinal) == true
               || result.ErrorDescription?.Contains(LoopbackPortUnavailablePrefix, StringComparison.Ordinal) == true);

    /// <summary>
    /// Only the store's failure is absorbed; callers reset the in-memory fields themselves.
    /// </summary>
    private void DropLocalSession()
    {
        try
        {
            _store.Clear();
        }
        catch (Exception failure)
        {
            // Signing out regardless is what the user asked for; disk trouble must not veto it.
            AppLog.For(LogSource.App).Warning(
                failure,
                "The stored account session could not be dropped; the station signs out anyway.");
        }
    }

    /// <summary>
    /// Names the email when the profile has one; a blank or missing email gives the plain greeting.
    /// </summary>
    private string GreetingFor(AccountProfile profile)
        => string.IsNullOrWhiteSpace(profile.Email)
            ? _text["Feed_SignedIn"].Value
            : _text["Feed_SignedInAs", profile.Email].Value;

    /// <summary>
    /// Blank text and a missing feed are both ignored, so callers can pass a null failure message
    /// unchecked.
    /// </summary>
    private void Report(string? text, bool critical)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            _feed?.Report(text, critical);
        }
    }

    /// <summary>
    /// The gate wait ignores cancellation, so a sign-out always runs. The caller's token reaches
    /// only the network revocation, whose failures, cancellation included, are absorbed there.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            // Runs first because it needs the access token and the refresh token that the lines
            // below clear.
            await RevokeSessionAtAccountAsync(cancellationToken);
            DropLocalSession();
            _loaded = null;
            _accessToken = null;
            _accessTokenExpiresAt = default;
            _saveError = null;
            // Unlike a rejected session, an explicit sign-out forgets the licence entirely, the
            // retained copy included.
            ForgetStationLicense();
            SetState(AccountState.SignedOut, null, null, null);
            Report(_text["Feed_SignedOut"], critical: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Unregisters this station from the account and revokes the stored refresh token at the
    /// account server. Best-effort: any failure is logged and the local sign-out goes on.
    /// </summary>
    private async Task RevokeSessionAtAccountAsync(CancellationToken cancellationToken)
    {
        // Station unregistration needs only the access token, so it runs even when no refresh
        // token was kept. Revocation needs _loaded.
        try
        {
            await UnregisterStationAsync(cancellationToken);
            var tokens = _loaded;
            if (tokens is null)
            {
                return;
            }
            // The revocation endpoint is discovered on each call; if discovery fails or names no
            // endpoint, only the unregistration took place.
            var discovery = await _http.GetDiscoveryDocumentAsync(_options.Authority, cancellationToken);
            if (discovery.IsError || string.IsNullOrEmpty(discovery.RevocationEndpoint))
            {
                return;
            }
            await _http.RevokeTokenAsync(new TokenRevocationRequest
            {
                Address = discovery.RevocationEndpoint,
                ClientId = _options.ClientId,
                Token = tokens.RefreshToken,
                TokenTypeHint = "refresh_token"
            }, cancellationToken);
        }
        catch (Exception failure)
        {
            AppLog.For(LogSource.App).Warning(failure, "The account server could not be told that this station's session ended; the station signs out anyway.");
        }
    }

    /// <summary>
    /// Sends a DELETE for this station; the response status is not examined. Cancellation escapes
    /// the filter and reaches the caller.
    /// </summary>
    private async Task UnregisterStationAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_accessToken))
        {
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Delete, new Uri(new Uri(_options.Authority), $"/api/v1/me/stations/{_stationIdentity.StationId:D}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using var response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Account unreachable or station unknown -- sign out locally regardless.
        }
    }

    /// <summary>
    /// Registers or updates this station's name and app version at the account; the response is
    /// ignored, and only cancellation escapes.
    /// </summary>
    private async Task UpdateStationAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_accessToken))
        {
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Put, new Uri(new Uri(_options.Authority), $"/api/v1/me/stations/{_stationIdentity.StationId:D}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            var integratorId = _developerContact.Settings.IntegratorId;
            var version = AppInfo.Version;
            // A blank or whitespace-only integrator id counts as none, and the smaller payload
            // without integratorId is sent.
            var json = string.IsNullOrWhiteSpace(integratorId)
                ? JsonSerializer.Serialize(new StationVersionPayload<string, string>(_stationIdentity.StationName, version))
                : JsonSerializer.Serialize(new StationIntegratorPayload<string, string, string>(_stationIdentity.StationName, integratorId, version));
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Renews the access token when needed, then reads the subscription and licence; it is called
    /// by callers and by the daily timer.
    /// </summary>
    public async Task RefreshSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Signed out or mid sign-in: nothing to refresh.
            if (State != AccountState.SignedIn && State != AccountState.SignedInOffline)
            {
                return;
            }
            // The inverse of HasLiveAccessToken: renew when there is no token or it is within two
            // minutes of expiry.
            if (string.IsNullOrEmpty(_accessToken) || DateTimeOffset.UtcNow >= _accessTokenExpiresAt - AccessTokenRefreshBuffer)
            {
                // With no refresh token there is no way to renew, so the expired session is left
                // as it is.
                if (_loaded is null)
                {
                    return;
                }
                var outcome = await RefreshAccessTokenAsync(_loaded, cancellationToken);
                switch (outcome)
                {
                    case RefreshOutcome.Rejected:
                        EndRejectedSession();
                        return;
                    case RefreshOutcome.Transient:
                        return;
                }
            }
            var refreshed = await FetchSubscriptionAndLicenseAsync(cancellationToken);
            if (refreshed is null)
            {
                // A failed read still gives a pending save another chance, so a disk problem can
                // clear without a successful fetch.
                RetryUnsavedSession();
                return;
            }

            if (_loaded is not null)
            {
                _loaded.Subscription = refreshed;
                Save(_loaded);
            }
            // A successful read promotes SignedInOffline to SignedIn and clears the error, unless
            // an unsaved session keeps _saveError showing.
            SetState(AccountState.SignedIn, Profile, refreshed, null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception failure)
        {
            // The error is published without any change to the state.
            LastError = DescribeFailure(failure, "The account subscription could not be refreshed.");
            NotifyChanged();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc cref="IAccountService.CanAuthenticateCalls"/>
    public bool CanAuthenticateCalls
    {
        // Answers without the gate or any network call. A true result does not promise that
        // GetAccessTokenAsync succeeds, since a renewal can still fail.
        get
        {
            var state = State;
            if (state != AccountState.SignedIn && state != AccountState.SignedInOffline)
            {
                return false;
            }
            // A live access token is enough on its own; a loaded session can renew an expired one.
            return HasLiveAccessToken || _loaded is not null;
        }
    }

    /// <summary>
    /// With an expiry of 10:00, this is true until 09:57:59 and false from 09:58:00.
    /// </summary>
    private bool HasLiveAccessToken
        => !string.IsNullOrEmpty(_accessToken)
           && DateTimeOffset.UtcNow < _accessTokenExpiresAt - AccessTokenRefreshBuffer;

    /// <inheritdoc cref="IAccountService.GetAccessTokenAsync"/>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // Gated, so concurrent callers with an expired token wait for one renewal; later callers
        // then find the fresh token live.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var state = State;
            if (state != AccountState.SignedIn && state != AccountState.SignedInOffline)
            {
                return null;
            }
            if (HasLiveAccessToken)
            {
                return _accessToken;
            }
            if (_loaded is null)
            {
                return null;
            }
            var outcome = await RefreshAccessTokenAsync(_loaded, cancellationToken);
            switch (outcome)
            {
                case RefreshOutcome.Success:
                    return _accessToken;
                case RefreshOutcome.Rejected:
                    EndRejectedSession();
                    return null;
                // Transient failure: null, with LastError already set by RefreshAccessTokenAsync.
                default:
                    return null;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation yields null instead of an exception.
            return null;
        }
        catch (Exception failure)
        {
            LastError = DescribeFailure(failure, "An access token for the account could not be obtained.");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Renews through the token endpoint with the stored refresh token. A rotated refresh token
    /// replaces the old one, and the new access token and expiry are kept in memory. Cancellation
    /// propagates to the caller.
    /// </summary>
    private async Task<RefreshOutcome> RefreshAccessTokenAsync(AccountTokens tokens, CancellationToken cancellationToken)
    {
        RefreshTokenResult result;
        try
        {
            // No loopback port: this client has no browser or redirect and serves only the refresh
            // call.
            var client = ClientFor(loopbackPort: null);
            result = await client.RefreshTokenAsync(tokens.RefreshToken, cancellationToken: cancellationToken);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            AppLog.For(LogSource.App).Warning(failure, "The account session could not be renewed.");
            LastError = IsTransportFailure(failure)
                ? _text["Session_ServerUnreachable"].Value
                : _text["Session_NotRenewed"].Value;
            NotifyChanged();
            return RefreshOutcome.Transient;
        }
        if (result.IsError)
        {
            // invalid_grant means the account refuses this refresh token. No error is recorded
            // here; the caller's EndRejectedSession shows the revoked message.
            if (string.Equals(result.Error, "invalid_grant", StringComparison.OrdinalIgnoreCase))
            {
                return RefreshOutcome.Rejected;
            }
            AppLog.For(LogSource.App).Warning("The account session could not be renewed: {Error} {Description}", result.Error, result.ErrorDescription);
            LastError = _text["Session_NotRenewed"].Value;
            NotifyChanged();
            return RefreshOutcome.Transient;
        }
        // When the server returns no new refresh token, the existing one stays valid for reuse.
        if (!string.IsNullOrEmpty(result.RefreshToken))
        {
            tokens.RefreshToken = result.RefreshToken;
        }
        // Makes the passed tokens the live session, which is how a restored snapshot becomes the
        // current one.
        _loaded = tokens;
        tokens.SavedAtUtc = DateTimeOffset.UtcNow;
        // A failed save does not fail the renewal; it only leaves _saveError and LastError set.
        Save(tokens);
        _accessToken = result.AccessToken;
        _accessTokenExpiresAt = result.AccessTokenExpiration;
        return RefreshOutcome.Success;
    }

    /// <summary>
    /// The account no longer accepts this station's session: drop it and sign out.
    /// </summary>
    private void EndRejectedSession()
    {
        // The store is cleared, but a licence with a covered-year claim is rewritten into the
        // retained slot just after.
        DropLocalSession();
        _loaded = null;
        _accessToken = null;
        _accessTokenExpiresAt = default;
        _saveError = null;
        PersistRetainedLicense();
        SetState(AccountState.SignedOut, null, null, _text["Session_Revoked"].Value);
    }

    /// <summary>
    /// A stored licence without a covered-year claim is treated as absent.
    /// </summary>
    private SignedStationLicense? RetainedStationLicense()
    {
        var license = _store.LoadRetainedLicense();
        if (!LicenseVerifier.HasCoveredYearClaim(license))
        {
            return null;
        }
        return license;
    }

    /// <summary>
    /// Keeps the current licence in the retained slot only when it has a covered-year claim;
    /// otherwise the slot is emptied.
    /// </summary>
    private void PersistRetainedLicense()
    {
        if (LicenseVerifier.HasCoveredYearClaim(_retainedLicense))
        {
            _store.SaveRetainedLicense(_retainedLicense);
            return;
        }
        _store.ClearRetainedLicense();
    }

    private void ForgetStationLicense()
    {
        _retainedLicense = null;
        _store.ClearRetainedLicense();
    }

    /// <summary>
    /// Only acts when an earlier save failed and a session still exists to write.
    /// </summary>
    private void RetryUnsavedSession()
    {
        if (_saveError is not null && _loaded is not null)
        {
            Save(_loaded);
        }
    }

    /// <summary>
    /// Returns whether the store accepted the session. On success, a licence carried in the session
    /// makes the separate retained copy redundant, so the retained slot is cleared.
    /// </summary>
    private bool Save(AccountTokens tokens)
    {
        if (_store.Save(tokens))
        {
            if (tokens.StationLicense is not null)
            {
                _store.ClearRetainedLicense();
            }
            if (_saveError is not null)
            {
                // Compares instances, so LastError is cleared only while it still holds this save
                // message and not an error set since.
                if (ReferenceEquals(LastError, _saveError))
                {
                    LastError = null;
                }
                _saveError = null;
                NotifyChanged();
            }
            return true;
        }
        // Left set until a later Save succeeds; RetryUnsavedSession and SetState rely on it.
        _saveError = _text["Session_NotSaved"].Value;
        LastError = _saveError;
        NotifyChanged();
        return false;
    }

    /// <summary>
    /// Reads the account's own profile endpoint. A non-success status returns null quietly, while
    /// an exception also sets LastError. The subject comes from a "subject" field, whereas sign-in
    /// reads the "sub" claim.
    /// </summary>
    private async Task<AccountProfile?> FetchUserInfoAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_accessToken))
        {
            return null;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_options.Authority), "/api/v1/me"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return new AccountProfile
            {
                Subject = root.TryGetProperty("subject", out var subject) ? subject.GetString() ?? string.Empty : string.Empty,
                Name = root.TryGetProperty("name", out var name) ? name.GetString() : null,
                Email = root.TryGetProperty("email", out var email) ? email.GetString() : null
            };
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            LastError = DescribeFailure(failure, "The account profile could not be read.");
            return null;
        }
    }

    /// <summary>
    /// Updates this station's record at the account, then reads the subscription and keeps
    /// the station licence that came with it.
    /// </summary>
    private async Task<AccountSubscription?> FetchSubscriptionAndLicenseAsync(CancellationToken cancellationToken)
    {
        // The station record is updated first; its failure is absorbed and does not stop the read.
        await UpdateStationAsync(cancellationToken);
        var fetched = await FetchSubscriptionAsync(cancellationToken);
        if (fetched is null)
        {
            return null;
        }
        var (subscription, license) = fetched.Value;
        // A licence goes onto the session, to be written by the caller's next Save, or straight to
        // the retained slot when there is no session. An answer without a licence keeps the
        // previous one.
        if (license is not null)
        {
            _retainedLicense = license;
            if (_loaded is not null)
            {
                _loaded.StationLicense = license;
            }
            else
            {
                PersistRetainedLicense();
            }
        }
        return subscription;
    }

    /// <returns>Null when there is no access token, the account refused the call, or the call could not reach the server.</returns>
    private async Task<(AccountSubscription Subscription, SignedStationLicense? License)?> FetchSubscriptionAsync(CancellationToken cancellationToken)
    {
        // Without an access token nothing is sent, and no error is recorded.
        if (string.IsNullOrEmpty(_accessToken))
        {
            return null;
        }
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(new Uri(_options.Authority), $"/api/v1/me/subscription?stationId={_stationIdentity.StationId:D}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var stations = new List<AccountStation>();
            // Stations without a string id that parses as a Guid are skipped. "licensed" is read
            // with GetProperty and GetBoolean, so if it is missing or not a boolean the whole read
            // throws and ends in the catch below.
            if (root.TryGetProperty("stations", out var stationsElement) && stationsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in stationsElement.EnumerateArray())
                {
                    if (entry.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String
                        && idElement.TryGetGuid(out var id))
                    {
                        stations.Add(new AccountStation
                        {
                            Id = id,
                            Name = entry.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null,
                            LastSeenAt = entry.TryGetProperty("lastSeenAt", out var lastSeenElement)
                                         && lastSeenElement.ValueKind == JsonValueKind.String
                                         && lastSeenElement.TryGetDateTimeOffset(out var lastSeen)
                                ? lastSeen
                                : default,
                            Licensed = entry.GetProperty("licensed").GetBoolean(),
                            CoveredYear = ReadNullableInt(entry, "coveredYear")
                        });
                    }
                }
            }
            // A seat needs an object with a Guid id and an integer coveredYear. Otherwise
            // stationId is null when absent, refunded is true only for a literal true, and
            // movesLeft is 0.
            var perpetualSeats = new List<AccountPerpetualSeat>();
            if (root.TryGetProperty("perpetualSeats", out var seatsElement) && seatsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in seatsElement.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.Object
                        && entry.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String
                        && idElement.TryGetGuid(out var id)
                        && ReadNullableInt(entry, "coveredYear") is { } seatYear)
                    {
                        perpetualSeats.Add(new AccountPerpetualSeat
                        {
                            Id = id,
                            CoveredYear = seatYear,
                            StationId = entry.TryGetProperty("stationId", out var stationElement) && stationElement.ValueKind == JsonValueKind.String
                                        && stationElement.TryGetGuid(out var seatStation) ? seatStation : null,
                            Refunded = entry.TryGetProperty("refunded", out var refundedElement) && refundedElement.ValueKind == JsonValueKind.True,
                            MovesLeft = entry.TryGetProperty("movesLeft", out var movesElement) && movesElement.ValueKind == JsonValueKind.Number && movesElement.TryGetInt32(out var movesLeft) ? movesLeft : 0
                        });
                    }
                }
            }
            // Absent fields fall back to "none" for status, null for the text and date fields, 0
            // for the counts and false for cancelAtPeriodEnd.
            var subscription = new AccountSubscription
            {
                Status = root.TryGetProperty("status", out var statusElement) ? statusElement.GetString() ?? "none" : "none",
                Plan = root.TryGetProperty("plan", out var planElement) ? planElement.GetString() : null,
                BillingInterval = root.TryGetProperty("billingInterval", out var intervalElement) ? intervalElement.GetString() : null,
                Quantity = root.TryGetProperty("quantity", out var quantityElement) && quantityElement.ValueKind == JsonValueKind.Number && quantityElement.TryGetInt32(out var quantity) ? quantity : 0,
                CurrentPeriodEnd = root.TryGetProperty("currentPeriodEnd", out var endElement)
                                   && endElement.ValueKind == JsonValueKind.String
                                   && endElement.TryGetDateTimeOffset(out var periodEnd)
                    ? periodEnd
                    : null,
                CancelAtPeriodEnd = root.TryGetProperty("cancelAtPeriodEnd", out var cancelElement) && cancelElement.ValueKind == JsonValueKind.True,
                SeatsUsed = root.TryGetProperty("seatsUsed", out var usedElement) && usedElement.ValueKind == JsonValueKind.Number && usedElement.TryGetInt32(out var used) ? used : 0,
                Stations = stations,
                PerpetualSeats = perpetualSeats,
                RetrievedAt = DateTimeOffset.UtcNow
            };
            // The licence is read from the same answer, so subscription and licence always come
            // from one response.
            return (subscription, ReadStationLicense(root));
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            LastError = DescribeFailure(failure, "The account subscription could not be read.");
            return null;
        }
    }

    /// <summary>
    /// Only a JSON number that fits Int32 counts: 2025 gives 2025, while "2025" as a string or 1.5
    /// gives null.
    /// </summary>
    private static int? ReadNullableInt(JsonElement json, string property)
        => json.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value)
            ? value : null;

    /// <summary>
    /// The station licence inside the answer -- its payload and signatures as the account
    /// wrote them -- or null when the account attached none.
    /// </summary>
    private static SignedStationLicense? ReadStationLicense(JsonElement root)
    {
        // The answer must hold an object with a string payload. Signatures are optional, and
        // malformed entries are skipped, so a licence can come back with no signatures at all.
        if (!root.TryGetProperty("stationLicense", out var license)
            || license.ValueKind != JsonValueKind.Object
            || !license.TryGetProperty("payload", out var payload)
            || payload.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var signatures = new List<StationLicenseSignature>();
        if (license.TryGetProperty("signatures", out var signaturesElement)
            && signaturesElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in signaturesElement.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object
                    && entry.TryGetProperty("kid", out var kidElement) && kidElement.ValueKind == JsonValueKind.String
                    && entry.TryGetProperty("sig", out var sigElement) && sigElement.ValueKind == JsonValueKind.String)
                {
                    signatures.Add(new StationLicenseSignature
                    {
                        Kid = kidElement.GetString() ?? string.Empty,
                        Sig = sigElement.GetString() ?? string.Empty
                    });
                }
            }
        }

        // The payload string is kept exactly as received; nothing here checks it against the
        // signatures.
        return new SignedStationLicense
        {
            Payload = payload.GetString() ?? string.Empty,
            Signatures = signatures
        };
    }

    private OidcClient ClientFor(int? loopbackPort)
    {
        var options = new OidcClientOptions
        {
            Authority = _options.Authority,
            ClientId = _options.ClientId,
            Scope = _options.Scope,
            LoadProfile = false
        };
        if (loopbackPort is { } port)
        {
            options.RedirectUri = $"http://127.0.0.1:{port}/signin";
            options.Browser = new LoopbackBrowser(port, _text, null, OpenBrowser);
        }
        return new OidcClient(options);
    }

    private void OpenBrowser(string url)
    {
        // The started process handle is released at once; a null Process is tolerated.
        Process.Start(LoopbackBrowser.CreateBrowserStartInfo(url, _options))?.Dispose();
    }

    /// <summary>
    /// A port failure takes precedence over the error code. Null means a user cancel, which callers
    /// treat as a silent sign-out.
    /// </summary>
    internal static string? LoginFailureMessage(LoginResult result, IStringLocalizer<AccountStrings> text)
    {
        if (IsPortUnavailable(result))
        {
            return text["SignIn_PortUnavailable"].Value;
        }
        return result.Error switch
        {
            "UserCancel" => null,
            "Timeout" => text["SignIn_TimedOut"].Value,
            "UnknownError" => text["SignIn_BrowserNotOpened"].Value,
            _ => text["SignIn_NotCompleted"].Value
        };
    }

    internal static string SignInErrorMessage(Exception failure, IStringLocalizer<AccountStrings> text)
        => IsTransportFailure(failure) ? text["SignIn_ServerUnreachable"].Value : text["SignIn_NotCompleted"].Value;

    /// <summary>
    /// Transport failures first; then parse and shape errors such as a missing property or a wrong
    /// JSON kind read as an unreadable answer; anything else is a failed check.
    /// </summary>
    internal static string SessionErrorMessage(Exception failure, IStringLocalizer<AccountStrings> text)
    {
        if (IsTransportFailure(failure))
        {
            return text["Session_ServerUnreachable"].Value;
        }
        return failure is JsonException or KeyNotFoundException or InvalidOperationException or FormatException
            ? text["Session_AnswerUnreadable"].Value
            : text["Session_CheckFailed"].Value;
    }

    /// <summary>
    /// True for the failures a network loss or an unreachable server produces, anywhere in
    /// the exception chain.
    /// </summary>
    private static bool IsTransportFailure(Exception failure)
    {
        // Walks the InnerException chain, so an outer exception wrapping a SocketException two
        // levels down still counts as a transport failure.
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or SocketException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Logs the English detail with the exception and returns the localized text meant for
    /// LastError.
    /// </summary>
    private string DescribeFailure(Exception failure, string message)
    {
        AppLog.For(LogSource.App).Warning(failure, message);
        return SessionErrorMessage(failure, _text);
    }

    private void SetState(AccountState state, AccountProfile? profile, AccountSubscription? subscription, string? error)
    {
        State = state;
        Profile = profile;
        Subscription = subscription;
        // Signing out keeps only a licence with a covered-year claim visible through
        // StationLicense.
        if (state == AccountState.SignedOut && !LicenseVerifier.HasCoveredYearClaim(_retainedLicense))
        {
            _retainedLicense = null;
        }
        // An explicit error wins; otherwise a pending save failure stays shown, and with neither,
        // LastError is cleared.
        LastError = error ?? _saveError;
        if ((state == AccountState.SignedIn || state == AccountState.SignedInOffline) && _refreshTimer is null)
        {
            // The callback fires and forgets. Since RefreshSubscriptionAsync takes the gate, a
            // tick that lands during another operation waits for it.
            _refreshTimer = new Timer(static state => _ = ((OidcAccountService)state!).RefreshInBackgroundAsync(), this, SubscriptionRefreshInterval, SubscriptionRefreshInterval);
        }
        NotifyChanged();
    }

    /// <summary>
    /// Absorbs anything RefreshSubscriptionAsync lets escape, such as a failed gate wait, so a
    /// timer tick never leaves a faulted task unobserved.
    /// </summary>
    private async Task RefreshInBackgroundAsync()
    {
        try
        {
            await RefreshSubscriptionAsync(CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Raised synchronously on whichever thread changed the state, timer threads included.
    /// </summary>
    private void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The timer goes first so no new tick starts, and a running sign-in is cancelled before its
    /// scope is disposed.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Dispose();
        _signInScope?.Cancel();
        _signInScope?.Dispose();
        _gate.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Success renewed the token, Rejected means the account refused the refresh token, and
    /// Transient covers every other failure, which keeps the session.
    /// </summary>
    private enum RefreshOutcome
    {
        Success,
        Rejected,
        Transient
    }

    /// <summary>The station as the account registers it: its name and the version it runs.</summary>
    private sealed record StationVersionPayload<TName, TVersion>(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] TName Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] TVersion Version);

    /// <summary>The station as the account registers it, with the integrator that looks after it.</summary>
    private sealed record StationIntegratorPayload<TName, TIntegrator, TVersion>(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] TName Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("integratorId")] TIntegrator IntegratorId,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] TVersion Version);
}
