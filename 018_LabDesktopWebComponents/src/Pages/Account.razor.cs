/*
 * Renders the authorized /account page: account identity, subscription and license state,
 * developer contact settings and a feedback form, each in its own scroll section. The page is
 * built by hand in BuildRenderTree, where small helpers (RenderSection, RenderCard, RenderBanner,
 * RenderText, RenderSiteButton) take a base sequence number and use a fixed run of numbers above
 * it. Almost everything shown is a computed property read live from injected services, so a render
 * always reflects current service state. OnInitialized either redirects away on a host that does
 * not offer the page or subscribes to the services' change events. Click handlers re-check
 * permissions and the station lock before acting, and sign-out asks through a ConfirmDialog whose
 * reference is captured during rendering.
 */
using System.Globalization;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Integrators;
using Lab.Desktop.Domain.Features.Integrators.Abstractions;
using Lab.Desktop.Domain.Features.Integrators.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.Licensing.Primitives;
using Lab.Desktop.Web.Components.Account;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// Authorization only gates who reaches the route; whether the host offers the page at all is
/// decided separately by OfferedOnHost.
/// </summary>
[Authorize]
[Layout(typeof(AppShell))]
[Route("/account")]
public class Account : ObservingComponent
{
    // The sign-out confirmation; captured from the render tree, null until the first render.
    private ConfirmDialog? _confirm;

    // Lets the user stop waiting on an in-flight sign-out; cancelled on dispose.
    private CancellationTokenSource? _signOutCts;

    // True while the sign-out call has control, whatever the outcome (reset in its finally
    // block); swaps the button label and shows the stop-waiting button.
    private bool _signingOut;

    /// <summary>
    /// Computed once when the type initializes, so every render reuses the same glyph strings.
    /// </summary>
    private static readonly string PersonGlyph = G(0xED85);
    private static readonly string StationGlyph = G(0xE67F);
    private static readonly string OpenSiteGlyph = G(0xECC8);

    // Subscribing to the limiter lets the license cards update the moment the posture changes
    // instead of waiting for an unrelated re-render; Dispose detaches.
    private IRuntimeLimiter? _observedLimiter;

    // The last posture this page rendered: the limiter event also fires on unrelated runtime
    // observations, so we re-render only when what we show (state + signed license) changed.
    private (LicenseState State, SignedLicenseCheck? Signed) _licenseSeen;

    // Where a host that does not offer this page sends the visitor instead.
    internal const string StationRoute = "/view";

    /// <summary>
    /// Blazor assigns every [Inject] property after construction and before OnInitialized; the
    /// null! initializers only quiet nullable warnings, so none of these can be read from a
    /// constructor.
    /// </summary>
    [Inject] private IAccountService AccountSvc { get; set; } = null!;
    [Inject] private AccountOptions AccountSite { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private CircuitOrigin Origin { get; set; } = null!;
    [Inject] private ILocalUserSession Session { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IStationIdentity Station { get; set; } = null!;
    [Inject] private IRuntimeLimiter Limiter { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IDeveloperContactSettingsService DeveloperContact { get; set; } = null!;
    [Inject] private IIntegratorProfileService IntegratorProfileSvc { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private IStringLocalizer<AccountStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private WebHostOptions Host { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    // A visitor showcase host does not offer the account page.
    internal static bool OfferedOnHost(WebHostOptions host) => !host.IsVisitorShowcase;

    /// <summary>
    /// Checked in OnInitialized, OnAfterRender and BuildRenderTree, so a host that does not offer
    /// the page subscribes to nothing, starts no refresh and renders nothing while its redirect
    /// completes.
    /// </summary>
    private bool OfferedByHost => OfferedOnHost(Host);

    // Turns an icon font code point into its glyph string; static so field initializers can use it.
    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    protected override void OnInitialized()
    {
        // Redirect first: a host that does not offer this page never subscribes to anything.
        if (!OfferedByHost)
        {
            // replace: true overwrites the /account history entry, so going Back does not land
            // here and redirect again; forceLoad: false keeps the navigation inside the running
            // app.
            Nav.NavigateTo(StationRoute, forceLoad: false, replace: true);
            // Returning here leaves _observedLimiter null, so Dispose has no limiter handler of
            // its own to detach.
            return;
        }

        // Re-render whenever the sign-in model, the local session, the gate, the developer
        // settings, the station lock or the integrator profile changes out of band.
        Observe(h => AccountSvc.Changed += h, h => AccountSvc.Changed -= h);
        Observe(h => Session.Changed += h, h => Session.Changed -= h);
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        Observe(h => DeveloperContact.Changed += h, h => DeveloperContact.Changed -= h);
        Observe(h => StationMutations.Changed += h, h => StationMutations.Changed -= h);
        Observe(h => IntegratorProfileSvc.Changed += h, h => IntegratorProfileSvc.Changed -= h);

        // The snapshot is taken before subscribing so the first event compares against what is
        // about to render; without it the default tuple would differ from any real posture and the
        // first unrelated event would force a re-render.
        _licenseSeen = (Limiter.LicenseState, Limiter.SignedLicense);
        // Attached directly instead of through Observe so the handler can filter events before
        // asking for a render.
        Limiter.Changed += OnLicensePostureChanged;
        // Keeps the exact instance that was subscribed, so Dispose detaches from the same object
        // and knows a subscription exists.
        _observedLimiter = Limiter;
    }

    /// <summary>
    /// Tuple == compares element by element, so a change to either the license state or the signed
    /// license counts as a change.
    /// </summary>
    private void OnLicensePostureChanged(object? sender, EventArgs e)
    {
        // Read live from the limiter at event time, not from the event arguments.
        var now = (Limiter.LicenseState, Limiter.SignedLicense);
        // Only a change to what we show re-renders.
        if (now == _licenseSeen)
            return;
        // Recorded before the render is queued, so a burst of events carrying the same posture
        // produces a single re-render.
        _licenseSeen = now;
        // The event may arrive off the renderer's dispatcher; InvokeAsync marshals StateHasChanged
        // onto it, and the returned task is deliberately discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Refreshes start only after the first render so the page paints at once from whatever the
    /// services already hold; refreshed data appears on a later render.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // The host check keeps a redirected page from starting network refreshes.
        if (firstRender && OfferedByHost)
        {
            // Neither task is awaited, so OnAfterRender returns immediately and the two refreshes
            // run side by side.
            _ = AccountSvc.RefreshSubscriptionAsync();
            _ = IntegratorProfileSvc.RefreshAsync();
        }
    }

    private AccountState State => AccountSvc.State;
    private bool IsSignedOut => State == AccountState.SignedOut;
    private bool IsSigningIn => State == AccountState.SigningIn;
    /// <summary>
    /// Offline sign-in counts as signed in, so the identity card and the subscription card still
    /// show, marked offline.
    /// </summary>
    private bool IsSignedIn => State is AccountState.SignedIn or AccountState.SignedInOffline;
    private bool IsOffline => State == AccountState.SignedInOffline;
    private string? Email => AccountSvc.Profile?.Email;
    private string NameLine => ToNameLine(AccountSvc.Profile, L);

    // The identity card's first line: the profile's display name, or the fallback when the name
    // is empty or only repeats the email.
    internal static string ToNameLine(AccountProfile? profile, IStringLocalizer text)
    {
        // Null propagation means a missing profile or name yields null here, which falls to the
        // fallback below.
        var name = profile?.Name?.Trim();
        var sameAsEmail = string.Equals(name, profile?.Email?.Trim(), StringComparison.OrdinalIgnoreCase);
        return string.IsNullOrEmpty(name) || sameAsEmail
            ? text["Identity_Fallback"].Value
            : name!;
    }

    /// <summary>
    /// The discard arm covers SignedOut and any state not listed above.
    /// </summary>
    private string StatusText => State switch
    {
        AccountState.SignedIn => L["Status_Connected"],
        AccountState.SignedInOffline => L["Status_Offline"],
        AccountState.SigningIn => L["Status_SigningIn"],
        _ => L["Status_SignedOut"],
    };

    private string? LastError => AccountSvc.LastError;
    /// <summary>
    /// Checks the service value directly; an empty string counts as no error, so the details block
    /// stays hidden.
    /// </summary>
    private bool HasError => !string.IsNullOrEmpty(AccountSvc.LastError);

    // Viewing is open to every local user; managing the account takes the account grant.
    private bool CanManageAccount => Gate.Can(LocalPermission.SettingsChange);

    // Connecting is only offered where the station access rules allow it for this circuit.
    private bool CanConnectAccount => StationAccountAccess.MayConnect(Gate.IsLocal);

    // Disconnecting depends on whether the station has local users and on the account grant.
    private bool CanDisconnectAccount => StationAccountAccess.MayDisconnect(
        Gate.StationHasLocalUsers, CanManageAccount);

    /// <summary>
    /// Null when connecting is allowed, so the button gets no tooltip at all rather than an empty
    /// one.
    /// </summary>
    private string? SignInHint =>
        CanConnectAccount ? null : L["Manage_StationScreenOnly"].Value;

    /// <summary>
    /// A device refusal wins over the permission hint, because the device reason explains the
    /// disabled button even for a user who holds the grant.
    /// </summary>
    private string? SignOutHint =>
        Gate.DeviceRefusal ?? (CanDisconnectAccount ? null : L["Identity_AdminOnly"].Value);

    // Whether the station currently refuses changes to its own data.
    private bool StationReadOnly => StationMutations.IsReadOnly;

    /// <summary>
    /// While the station is read-only the device refusal text is preferred when present, else the
    /// generic paused hint; null when writable.
    /// </summary>
    private string? StationReadOnlyHint => StationReadOnly
        ? Gate.DeviceRefusal ?? L["Station_PausedHint"].Value
        : null;

    // An owned setting is station data, so it answers the station lock and the account grant.
    private string? DeveloperFieldsHint =>
        StationReadOnlyHint
        ?? (CanManageAccount ? null : L["Developer_AdminOnly"].Value);

    /// <summary>
    /// A null stored contact becomes an empty string so the text field always receives a non-null
    /// value.
    /// </summary>
    private string ContactText => DeveloperContact.Settings.Contact ?? string.Empty;

    /// <summary>
    /// Same null-to-empty rule as the contact text.
    /// </summary>
    private string IntegratorIdText => DeveloperContact.Settings.IntegratorId ?? string.Empty;

    /// <summary>
    /// Passes only the contact argument to UpdateAsync, through the shared guard that checks
    /// permission and the station lock first.
    /// </summary>
    private Task OnContactChangedAsync(string value) =>
        ApplyDeveloperContactAsync(() => DeveloperContact.UpdateAsync(contact: value));

    /// <summary>
    /// The integrator id update also starts a profile refresh for the new id.
    /// </summary>
    private Task OnIntegratorIdChangedAsync(string value) => ApplyDeveloperContactAsync(async () =>
    {
        // Awaited inside the guard, so a StationReadOnlyException thrown by the write is caught
        // there and reported.
        await DeveloperContact.UpdateAsync(integratorId: value);
        // The returned task is not awaited, so the handler completes without waiting for the new
        // profile.
        IntegratorProfileSvc.RefreshAsync();
    });

    // The fields are disabled without the grant; this re-checks the live posture before writing.
    private async Task ApplyDeveloperContactAsync(Func<Task> update)
    {
        // Permission is checked first, so a user without the grant sees the admin-only message
        // even when the station is also locked.
        if (!CanManageAccount)
        {
            Feed.Report(L["Developer_AdminOnly"].Value, true);
            return;
        }
        // ConnectionDispatch both decides and reports the station-lock refusal; a true result
        // means the refusal is already on the feed and nothing is written.
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed))
            return;
        // The lock can engage between the check above and the write; that case surfaces as
        // StationReadOnlyException and is turned into a feed message instead of escaping the event
        // handler.
        try
        {
            // Any exception other than StationReadOnlyException propagates out of the handler
            // unchanged.
            await update();
        }
        catch (StationReadOnlyException ex)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(ex, Vocabulary), true);
        }
    }

    private IntegratorProfile? IntegratorProfileData => IntegratorProfileSvc.Profile;

    // Fetched meta exists in exactly two states: Ok (card) and StaleOffline with a profile
    // already cached (stale card). Every other status is a label for the absent one.
    private bool ShowIntegratorProfile =>
        IntegratorProfileData is not null
        && IntegratorProfileSvc.Status is IntegratorProfileStatus.Ok
            or IntegratorProfileStatus.StaleOffline;

    /// <summary>
    /// The DeveloperCard branch order puts the profile card first, so these label flags only apply
    /// when no card is showing.
    /// </summary>
    private bool ShowIntegratorNotFound => IntegratorProfileSvc.Status == IntegratorProfileStatus.NotFound;

    /// <summary>
    /// StaleOffline with nothing cached has no card to mark stale, so it shows the offline label
    /// instead.
    /// </summary>
    private bool ShowIntegratorOffline =>
        IntegratorProfileSvc.Status == IntegratorProfileStatus.StaleOffline
        && IntegratorProfileData is null;

    /// <summary>
    /// Loading is the last branch checked; a status that matches none of the four flags renders
    /// nothing under the fields.
    /// </summary>
    private bool ShowIntegratorLoading => IntegratorProfileSvc.Status == IntegratorProfileStatus.Loading;

    // A failed refresh over a cached profile: the card still shows, marked as offline.
    private bool IntegratorProfileIsStale =>
        IntegratorProfileSvc.Status == IntegratorProfileStatus.StaleOffline
        && IntegratorProfileData is not null;

    // The updated line under the integrator card; the full date and time is its tooltip.
    private string IntegratorProfileAsOfText =>
        IntegratorProfileData is { } profile
            ? L[IntegratorProfileIsStale
                ? "Integrator_UpdatedOffline"
                : "Integrator_Updated",
                ToUpdatedText(profile.FetchedAt)]
            : string.Empty;

    /// <summary>
    /// Shown as the as-of line's title tooltip, while the visible text uses the relative wording
    /// from ToUpdatedText.
    /// </summary>
    private string IntegratorProfileAsOfTitle =>
        IntegratorProfileData is { } profile
            ? DateTimeReadout.DateAndTime(profile.FetchedAt, Localization)
            : string.Empty;

    // The normalized site as a link target: a bare "shop.example" is path-relative in an href and
    // would resolve under /account, not the site.
    private string? IntegratorWebsiteUrl => IntegratorProfileData?.Website?.Trim() switch
    {
        { Length: > 0 } website when website.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || website.StartsWith("https://", StringComparison.OrdinalIgnoreCase) => website,
        { Length: > 0 } website => "https://" + website,
        _ => null,
    };

    /// <summary>
    /// The URL is evaluated again at click time; when the website has become empty the click does
    /// nothing.
    /// </summary>
    private Task OpenIntegratorSite() =>
        IntegratorWebsiteUrl is { } url ? OpenUrlAsync(url) : Task.CompletedTask;

    // Relative wording for the first two months, an absolute date after that.
    private string ToUpdatedText(DateTimeOffset when)
    {
        // DateTimeOffset subtraction compares instants, so the stored offset does not skew the
        // age.
        var age = DateTimeOffset.UtcNow - when;
        // Example: fetched 36 hours ago gives 1.5 days and "yesterday"; 10.9 days truncates to 10
        // days ago; 60 days or more shows the date. A timestamp in the future gives a negative age
        // and reads as today.
        return age.TotalDays switch
        {
            < 1 => L["Integrator_Today"].Value,
            < 2 => L["Integrator_Yesterday"].Value,
            < 60 => L["Integrator_DaysAgo", (int)age.TotalDays].Value,
            _ => DateTimeReadout.Date(when, Localization),
        };
    }

    // The button is disabled where connecting is not allowed; the handler refuses as well in case
    // the posture changed since the last render.
    private Task SignInAsync()
    {
        // Reports the same text the disabled button's tooltip shows, so a stale click explains
        // itself.
        if (!CanConnectAccount)
        {
            Feed.Report(L["Manage_StationScreenOnly"].Value, true);
            return Task.CompletedTask;
        }
        // Returns the service task directly, so the EventCallback awaits the whole sign-in before
        // re-rendering.
        return AccountSvc.SignInAsync();
    }

    /// <summary>
    /// Cancels an interactive sign-in; the SigningIn card's Cancel button is its only caller.
    /// </summary>
    private void CancelSignIn() => AccountSvc.CancelSignIn();

    // Asks first, then signs out; the user can stop waiting while the call runs.
    private async Task SignOutAsync()
    {
        // The button may be stale, so the live posture is checked again before anything happens.
        if (!MayDisconnectNow())
            return;

        // Before the first render _confirm is still null and the sign-out proceeds without asking;
        // a declined confirmation returns without touching any state.
        if (_confirm is not null && !await _confirm.ConfirmAsync(
                L["SignOut_ConfirmTitle"].Value,
                SignOutConfirmBody(
                    onPerpetualLicense: Limiter.SignedLicense?.Standing is SignedLicenseStanding.Confirmed
                        or SignedLicenseStanding.NotCovered,
                    text: L)))
            return;

        // The flag and the render happen before the awaited call, so the button shows its
        // signing-out label and the stop-waiting button appears while the call runs.
        _signingOut = true;
        StateHasChanged();
        // Kept in a local as well as the field, so finally disposes exactly the source this call
        // created.
        var cts = new CancellationTokenSource();
        // Published in the field so CancelSignOut and Dispose can reach the running call's token.
        _signOutCts = cts;
        try
        {
            // A cancellation via the token ends here too; finally still runs before any exception
            // leaves the method.
            await AccountSvc.SignOutAsync(cts.Token);
        }
        finally
        {
            _signingOut = false;
            // The field is cleared before disposing, so a late CancelSignOut finds null instead of
            // a disposed source.
            _signOutCts = null;
            cts.Dispose();
            // Re-renders to restore the normal sign-out label and remove the stop-waiting button,
            // whatever the outcome.
            StateHasChanged();
        }
    }

    // On a perpetual license the confirmation gets a second sentence.
    internal static string SignOutConfirmBody(bool onPerpetualLicense, IStringLocalizer text) =>
        onPerpetualLicense
            ? text["SignOut_ConfirmBody"].Value + " " + text["SignOut_ConfirmPerpetual"].Value
            : text["SignOut_ConfirmBody"].Value;

    // Re-checks the live posture: refuses on a device the gate turns away, then without the
    // right to disconnect, reporting why.
    private bool MayDisconnectNow()
    {
        // The device refusal is checked first, so its reason is what gets reported rather than the
        // admin-only message.
        if (ConnectionDispatch.RefusesOnDevice(Gate, Feed))
            return false;
        if (CanDisconnectAccount)
            return true;
        // Reached only when the device is allowed but the disconnect rule says no.
        Feed.Report(L["Identity_AdminOnly"].Value, true);
        return false;
    }

    /// <summary>
    /// Does nothing when no sign-out is in flight, since the field is null then.
    /// </summary>
    private void CancelSignOut() => _signOutCts?.Cancel();
    private AccountSubscription? Subscription => AccountSvc.Subscription;
    /// <summary>
    /// Signed in with no subscription loaded yet still hides the card; SubscriptionCards shows the
    /// sign-in hint in its place.
    /// </summary>
    private bool ShowSubscription => IsSignedIn && Subscription is not null;
    /// <summary>
    /// Status "none" means no plan; a null subscription fails the pattern, so it also has no plan.
    /// </summary>
    private bool HasPlan => Subscription is { Status: not "none" };

    /// <summary>
    /// Any subscription other than null or "none" is named by its billing interval.
    /// </summary>
    private string SubscriptionPlanText => Subscription switch
    {
        null or { Status: "none" } => L["Plan_None"],
        _ => ToDisplayInterval(Subscription.BillingInterval, L),
    };

    private string SubscriptionStatusText => Subscription?.Status switch
    {
        "none" => L["Status_NoPlan"].Value,
        "trialing" => L["Status_Trial"].Value,
        "active" => L["Status_Active"].Value,
        "past_due" => L["Status_PastDue"].Value,
        "canceled" => L["Status_Canceled"].Value,

        // An unknown status token renders as it arrived.
        _ => Subscription?.Status ?? string.Empty,
    };

    /// <summary>
    /// Recomputed on every read using the current local time; several render members read it, each
    /// calling the classifier again.
    /// </summary>
    private AccountLicenseAttention LicenseAttention =>
        AccountLicenseAttentionClassifier.Classify(
            State,
            Subscription,
            Station.StationId,
            DateTimeOffset.Now,
            Limiter.LicenseState,
            Limiter.SignedLicense,
            AccountLicenseAttentionClassifier.RunningVersionYear);

    // The perpetual year this station's own signed license covers; one that no longer covers this version still names
    // the year it covered.
    private int? StationPerpetualYear
    {
        // Both conditions must hold: a Confirmed or NotCovered standing and a non-null
        // CoveredYear; any other signed license, or none, gives null.
        get
        {
            var signed = Limiter.SignedLicense;
            if (signed is { Standing: SignedLicenseStanding.Confirmed or SignedLicenseStanding.NotCovered,
                    CoveredYear: { } year })
                return year;
            return null;
        }
    }

    /// <summary>
    /// Comes from the attention classifier rather than from the signed license directly.
    /// </summary>
    private bool PerpetualNotCovered =>
        LicenseAttention.Kind == AccountLicenseAttentionKind.PerpetualNotCovered;

    /// <summary>
    /// The card also shows for a not-covered attention when no covered year is known, so that
    /// attention always has a place to render.
    /// </summary>
    private bool ShowPerpetualCard => StationPerpetualYear is not null || PerpetualNotCovered;

    /// <summary>
    /// Empty when no year is known, which is the not-covered case where PerpetualCard renders a
    /// banner instead of this text.
    /// </summary>
    private string PerpetualCoversText => StationPerpetualYear is { } year
        ? L["Perpetual_Covers", YearText(year)].Value
        : string.Empty;

    // The subscription card's attention banner stands down when the perpetual card already shows
    // the not-covered attention itself: letting both render would say the same thing twice.
    private bool SubscriptionCardShowsAttention => LicenseAttention.IsVisible && !PerpetualNotCovered;

    /// <summary>
    /// Refunded seats are dropped; a null subscription gives an empty list. A new list is built on
    /// every read.
    /// </summary>
    private IReadOnlyList<AccountPerpetualSeat> PerpetualSeats =>
        Subscription?.PerpetualSeats.Where(seat => !seat.Refunded).ToList()
        ?? new List<AccountPerpetualSeat>();

    private bool HasPerpetualSeats => PerpetualSeats.Count > 0;

    /// <summary>
    /// Example: three non-refunded seats of which two are active for the license pass 2 and 3 to
    /// the string.
    /// </summary>
    private string PerpetualSeatsText => L["Perpetual_SeatsInUse",
        PerpetualSeats.Count(seat => seat.ActiveForLicense), PerpetualSeats.Count].Value;

    // A year prints the same in every culture, without grouping separators.
    private static string YearText(int year) => year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Not shown on screen; it only stops repeated clicks from starting overlapping refreshes.
    /// </summary>
    private bool _checkingLicense;

    private async Task CheckLicenseAgainAsync()
    {
        // A second click while a refresh is pending returns at once.
        if (_checkingLicense)
            return;
        _checkingLicense = true;
        try
        {
            await AccountSvc.RefreshSubscriptionAsync();
        }
        finally
        {
            // Reset in finally so a failed refresh does not leave the button ignoring clicks for
            // good.
            _checkingLicense = false;
        }
    }

    // Drives the caution card shown while the station's identity is not yet persistent.
    private bool HasVolatileStationIdentity => Station.HasVolatileIdentity;
    /// <summary>
    /// Only two severities are used here: critical attentions get Critical, all others Caution.
    /// </summary>
    private Banner.BannerSeverity LicenseAttentionSeverity => LicenseAttention.IsCritical
        ? Banner.BannerSeverity.Critical
        : Banner.BannerSeverity.Caution;
    /// <summary>
    /// Arms are tried in order: a canceled plan shows nothing, a trial shows its end, a plan set to
    /// cancel shows its end without renewal, any other with an end date shows the renewal. A trial
    /// that also cancels at period end therefore shows the trial line. No end date gives empty.
    /// </summary>
    private string RenewalText => Subscription switch
    {
        { Status: "canceled" } => string.Empty,
        { Status: "trialing", CurrentPeriodEnd: { } trialEnd } => L["Renewal_TrialEnds", Day(trialEnd)].Value,
        { CancelAtPeriodEnd: true, CurrentPeriodEnd: { } endsAt } => L["Renewal_EndsNoRenewal", Day(endsAt)].Value,
        { CurrentPeriodEnd: { } renewsAt } => L["Renewal_Renews", Day(renewsAt)].Value,
        _ => string.Empty,
    };

    /// <summary>
    /// Formats a date through the shared readout so it follows the app's localization settings.
    /// </summary>
    private string Day(DateTimeOffset value) => DateTimeReadout.Date(value, Localization);
    /// <summary>
    /// Both conditions are needed: a canceled or undated plan has empty renewal text even when it
    /// has a plan.
    /// </summary>
    private bool HasRenewal => HasPlan && RenewalText.Length > 0;

    // The seat gauge's tooltip; empty without a plan.
    private string SeatsText => Subscription switch
    {
        null or { Status: "none" } => string.Empty,
        { Quantity: 1 } seats => L["Seats_InUseOne", seats.SeatsUsed, seats.Quantity].Value,
        var seats => L["Seats_InUseMany", seats.SeatsUsed, seats.Quantity].Value,
    };

    /// <summary>
    /// Zero without a subscription, so the arithmetic below never sees a null.
    /// </summary>
    private int SeatsUsed => Subscription?.SeatsUsed ?? 0;
    private int SeatsTotal => Subscription?.Quantity ?? 0;
    /// <summary>
    /// Requires at least one seat, so a plan with a zero quantity draws no gauge.
    /// </summary>
    private bool ShowSeatGauge => HasPlan && SeatsTotal > 0;

    /// <summary>
    /// Up to 12 seats are drawn as individual markers; above that, one proportional bar is drawn
    /// instead.
    /// </summary>
    private bool SeatsDiscrete => SeatsTotal <= 12;
    /// <summary>
    /// Example: 5 used of 3 marks all 3 markers, not 5; a negative count marks none.
    /// </summary>
    private int SeatsUsedCapped => Math.Clamp(SeatsUsed, 0, SeatsTotal);
    /// <summary>
    /// Example: 7 of 20 gives 35; 25 of 20 clamps to 100. Math.Round rounds halves to even, so 1 of
    /// 8 (12.5) gives 12.
    /// </summary>
    private int SeatFillPercent => SeatsTotal > 0
        ? (int)Math.Round(Math.Clamp((double)SeatsUsed / SeatsTotal, 0, 1) * 100)
        : 0;

    /// <summary>
    /// Compares the raw count, so the over-limit caption appears even though the markers and bar
    /// are capped.
    /// </summary>
    private bool SeatsOverLimit => HasPlan && SeatsUsed > SeatsTotal;

    private string SeatsCaption => SeatsOverLimit
        ? L["Seats_OverLimit"]
        : L["Seats_Caption"];

    // The stations paired with the account, this one marked, each with its perpetual year if any.
    private IReadOnlyList<AccountStationItem> Stations => Subscription?.Stations
        .Select(station => new AccountStationItem(
            string.IsNullOrWhiteSpace(station.Name) ? L["Stations_Unnamed"].Value : station.Name,
            ToLastSeenText(station.LastSeenAt),
            station.Id == Station.StationId,
            station.CoveredYear is { } year ? L["Stations_Perpetual", YearText(year)].Value : null))
        .ToList()
        ?? new List<AccountStationItem>();

    /// <summary>
    /// Reading Stations builds the list, so this check builds it once more before the loop reads it
    /// again.
    /// </summary>
    private bool HasStations => Stations.Count > 0;

    /// <summary>
    /// Formats the time the subscription was retrieved, not the current time.
    /// </summary>
    private string SubscriptionAsOfText => Subscription is { } subscription
        ? L["Subscription_AsOf", DateTimeReadout.DateAndTime(subscription.RetrievedAt, Localization)].Value
        : string.Empty;

    /// <summary>
    /// Opens the registration page on the configured account site in the system browser path the
    /// interop call provides.
    /// </summary>
    private Task OpenCreateAccountSite() => OpenUrlAsync(
        SiteLinks.OnSite(AccountSite.Authority, "/Account/Register"));

    private Task OpenSubscribeSite() => OpenUrlAsync(
        SiteLinks.OnSite(AccountSite.Authority, "/Account/Manage/Subscription"));

    /// <summary>
    /// AsTask turns the interop ValueTask into the Task the guard's delegate expects.
    /// </summary>
    private Task OpenUrlAsync(string url) =>
        InteropGuard.OptionalAsync(() => JS.InvokeVoidAsync("fentatiaSettings.openUrl", url).AsTask());

    // Plan display names for the known billing intervals; anything else shows the generic plan
    // label. internal static for tests.
    internal static string ToDisplayInterval(string? interval, IStringLocalizer text) => interval switch
    {
        "monthly" => text["Plan_Monthly"].Value,
        "annual" => text["Plan_Annual"].Value,
        "three_year" => text["Plan_ThreeYear"].Value,
        _ => text["Plan_Other"],
    };

    // A station's last-seen line: unknown when never reported, relative for the first two
    // months, an absolute date after that.
    private string ToLastSeenText(DateTimeOffset lastSeen)
    {
        // A default DateTimeOffset marks a station that never reported; without this check its age
        // would be thousands of years and it would print an absolute date in year one.
        if (lastSeen == default)
            return L["Stations_LastSeenUnknown"];
        // Same thresholds as ToUpdatedText: under one day today, under two yesterday, under 60 a
        // truncated day count, otherwise the date.
        var age = DateTimeOffset.UtcNow - lastSeen;
        return age.TotalDays switch
        {
            < 1 => L["Stations_LastSeenToday"],
            < 2 => L["Stations_LastSeenYesterday"],
            < 60 => L["Stations_LastSeenDaysAgo", (int)age.TotalDays].Value,
            _ => L["Stations_LastSeenOn", Day(lastSeen)],
        };
    }

    /// <summary>
    /// Dispose detaches the limiter handler itself because it was attached directly rather than
    /// through Observe.
    /// </summary>
    public override void Dispose()
    {
        // The base class handles whatever it set up before this class releases its own resources.
        base.Dispose();
        if (_observedLimiter is not null)
        {
            // Detaches from the instance stored at subscription time; clearing the field makes a
            // repeated Dispose skip this block.
            _observedLimiter.Changed -= OnLicensePostureChanged;
            _observedLimiter = null;
        }
        // Cancels a pending sign-out so its awaited call can stop once the page is gone.
        _signOutCts?.Cancel();
        _signOutCts?.Dispose();
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match frames between renders; the
    /// helpers use a run of numbers above their base, which is why callers space bases apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing while the redirect from OnInitialized is still pending.
        if (!OfferedByHost)
            return;

        builder.OpenComponent<ScrollPageLayout>(0);
        builder.AddComponentParameter(1, "PageTitle", L["Page_Title"].Value);
        builder.AddComponentParameter(2, "PageDescription", L["Page_Description"].Value);
        // The four sections are spaced ten apart because RenderSection uses its base and the four
        // numbers after it.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(sections =>
        {
            // Each section gets a fixed key plus localized name and group; the first three share
            // the account group.
            RenderSection(sections, 0, "Account", L["Section_Account"].Value, L["Group_Account"].Value, AccountCards);
            RenderSection(sections, 10, "Subscription", L["Section_Subscription"].Value, L["Group_Account"].Value, SubscriptionCards);
            RenderSection(sections, 20, "Developer & integrator", L["Section_Developer"].Value, L["Group_Account"].Value, DeveloperCards);
            RenderSection(sections, 30, "Feedback", L["Section_Feedback"].Value, L["Group_Support"].Value, FeedbackCards);
        }));
        builder.CloseComponent();

        // The dialog sits outside the page layout, after it, so it is not scrolled with the
        // sections.
        builder.OpenComponent<ConfirmDialog>(4);
        // The reference is assigned after the render completes, which is why _confirm is null
        // until then.
        builder.AddComponentReferenceCapture(5, dialog => _confirm = (ConfirmDialog)dialog);
        builder.CloseComponent();
    }

    /// <summary>
    /// The three state checks are disjoint, so at most one of these cards renders; the error
    /// details render beneath it whatever the state.
    /// </summary>
    private void AccountCards(RenderTreeBuilder builder)
    {
        if (IsSignedOut)
            RenderCard(builder, 0, SignedOutCard);
        if (IsSigningIn)
            RenderCard(builder, 10, SigningInCard);
        if (IsSignedIn)
            RenderCard(builder, 20, IdentityCard, cssClass: "acct-plate " + (IsOffline ? "is-offline" : "is-online"));
        if (HasError)
        {
            // A details element keeps the raw error collapsed behind its summary line until the
            // user opens it.
            builder.OpenElement(30, "details");
            builder.AddAttribute(31, "class", "acct-error-details");
            builder.OpenElement(32, "summary");
            builder.AddContent(33, L["Error_Details"].Value);
            builder.CloseElement();
            RenderText(builder, 34, "div", "field-description acct-error", "margin-top:var(--space-2)", LastError);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shown only when signed out: a title, a lead line and a row with the sign-in and
    /// create-account buttons.
    /// </summary>
    private void SignedOutCard(RenderTreeBuilder builder)
    {
        RenderText(builder, 0, "div", "field-label", null, L["SignedOut_Title"].Value);
        RenderText(builder, 5, "div", "field-description", "margin-top:var(--space-2)", L["SignedOut_Lead"].Value);
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "ui-inline");
        builder.AddAttribute(12, "style", "justify-content:flex-end; margin-top:var(--space-4)");
        builder.OpenComponent<Button>(13);
        builder.AddComponentParameter(14, "Accent", true);
        // Disabled where connecting is not allowed; SignInAsync still re-checks because the
        // posture can change after this render.
        builder.AddComponentParameter(15, "Disabled", !CanConnectAccount);
        builder.AddComponentParameter(16, "Tooltip", SignInHint);
        // Creating the callback with this as receiver makes the page re-render after the handler
        // finishes.
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, SignInAsync));
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(label =>
            label.AddContent(0, L["SignedOut_SignIn"].Value)));
        builder.CloseComponent();
        RenderSiteButton(builder, 20, OpenCreateAccountSite, L["SignedOut_CreateAccount"].Value);
        builder.CloseElement();
    }

    private void SigningInCard(RenderTreeBuilder builder)
    {
        RenderText(builder, 0, "div", "field-label", null, L["SigningIn_Title"].Value);
        RenderText(builder, 5, "div", "field-description", "margin-top:var(--space-2)", L["SigningIn_Lead"].Value);
        // Static markup, so it is emitted as one raw block instead of element frames.
        builder.AddMarkupContent(10,
            "<div class=\"acct-progress\" style=\"margin-top:var(--space-4)\"><span class=\"acct-progress-bar\"></span></div>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "ui-inline");
        builder.AddAttribute(13, "style", "justify-content:flex-end; margin-top:var(--space-4)");
        builder.OpenComponent<Button>(14);
        // The only action while signing in is cancel; it has no disabled state.
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create(this, CancelSignIn));
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(label =>
            label.AddContent(0, L["SigningIn_Cancel"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The identity plate: avatar, name line and email, the sign-out controls, a divider, then a
    /// status dot with its label.
    /// </summary>
    private void IdentityCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "acct-identity");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "acct-avatar");
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Glyph", PersonGlyph);
        builder.AddComponentParameter(6, "Size", 26);
        builder.AddComponentParameter(7, "Class", "acct-avatar-glyph");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "acct-identity-text");
        RenderText(builder, 10, "div", "field-label acct-name", null, NameLine);
        // The email may be null; it is then rendered as empty content.
        RenderText(builder, 15, "div", "field-description acct-email", null, Email);
        builder.CloseElement();
        builder.OpenComponent<Button>(20);
        builder.AddComponentParameter(21, "Class", "acct-identity-action");
        // Disabled while a sign-out runs, without the right to disconnect, or on a refused device,
        // so the handler's own checks are a second line.
        builder.AddComponentParameter(22, "Disabled", _signingOut || !CanDisconnectAccount || Gate.DeviceRefusal != null);
        builder.AddComponentParameter(23, "Tooltip", SignOutHint);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create(this, SignOutAsync));
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(label =>
            label.AddContent(0, (_signingOut ? L["Identity_SigningOut"] : L["Identity_SignOut"]).Value)));
        builder.CloseComponent();
        // The stop-waiting button exists only during a sign-out and cancels the token SignOutAsync
        // passed to the service.
        if (_signingOut)
        {
            builder.OpenComponent<Button>(26);
            builder.AddComponentParameter(27, "Class", "acct-identity-action");
            builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create(this, CancelSignOut));
            builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, L["Identity_StopWaiting"].Value)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(30, "<hr class=\"divider\" style=\"margin:var(--space-4) 0\">");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "ui-inline");
        builder.OpenComponent<StateDot>(33);
        // Offline shows a caution dot, every other signed-in state a success dot.
        builder.AddComponentParameter(34, "State", IsOffline ? StateDot.DotState.Caution : StateDot.DotState.Success);
        builder.AddComponentParameter(35, "Size", 9);
        builder.CloseComponent();
        RenderText(builder, 36, "span", "field-description", null, StatusText);
        builder.CloseElement();
    }

    /// <summary>
    /// The volatile-identity banner comes first, then the perpetual card, then either the
    /// subscription card or a sign-in hint.
    /// </summary>
    private void SubscriptionCards(RenderTreeBuilder builder)
    {
        if (HasVolatileStationIdentity)
        {
            // Passing true as loud renders the banner in its loud form.
            RenderCard(builder, 0, card => RenderBanner(card, 0, Banner.BannerSeverity.Critical, true,
                L["Volatile_Title"].Value,
                body => body.AddContent(0, L["Volatile_Body"].Value)));
        }
        if (ShowPerpetualCard)
            RenderCard(builder, 10, PerpetualCard);
        if (ShowSubscription)
        {
            // Both the subscription card and the hint carry the same tour marker, and the return
            // ensures only one of them renders.
            RenderCard(builder, 20, SubscriptionCard, tour: "account-license");
            // Without this return the sign-in hint would render beneath the subscription card.
            return;
        }
        // Also shown while signed in but before a subscription has loaded.
        RenderCard(builder, 30, card =>
            RenderText(card, 0, "div", "field-description", null, L["Subscription_SignInHint"].Value),
            tour: "account-license");
    }

    /// <summary>
    /// A not-covered attention replaces the title and year text with a critical banner;
    /// SubscriptionCardShowsAttention keeps the subscription card from repeating it.
    /// </summary>
    private void PerpetualCard(RenderTreeBuilder builder)
    {
        if (PerpetualNotCovered)
        {
            RenderBanner(builder, 0, Banner.BannerSeverity.Critical, true,
                LicenseAttention.Title(L),
                body => body.AddContent(0, LicenseAttention.Description(Localization, L)),
                action => RenderSiteButton(action, 0, OpenSubscribeSite, L["Subscription_Manage"].Value));
            // The plain title and covered-year text are skipped in the not-covered case.
            return;
        }
        RenderText(builder, 10, "div", "field-label", null, L["Perpetual_Title"].Value);
        RenderText(builder, 15, "div", "field-description", "margin-top:var(--space-2)", PerpetualCoversText);
    }

    /// <summary>
    /// Renders, in order: an optional attention banner, plan and status, renewal and perpetual-seat
    /// lines, the seat gauge, the station list, the as-of line and the manage button.
    /// </summary>
    private void SubscriptionCard(RenderTreeBuilder builder)
    {
        // Off when no attention is visible or when the perpetual card already shows the
        // not-covered attention.
        if (SubscriptionCardShowsAttention)
        {
            RenderBanner(builder, 0, LicenseAttentionSeverity, LicenseAttention.IsCritical,
                LicenseAttention.Title(L),
                body => body.AddContent(0, LicenseAttention.Description(Localization, L)),
                AttentionAction);
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "ui-inline");
        RenderText(builder, 12, "span", "field-label", null, SubscriptionPlanText);
        RenderText(builder, 16, "span", "field-description", "margin-left:var(--space-3)", SubscriptionStatusText);
        builder.CloseElement();

        // The renewal line is skipped when the attention kind is EndingSoon.
        if (HasRenewal && LicenseAttention.Kind != AccountLicenseAttentionKind.EndingSoon)
            RenderText(builder, 20, "div", "field-description acct-sub-line", null, RenewalText);
        if (HasPerpetualSeats)
            RenderText(builder, 25, "div", "field-description acct-sub-line", null, PerpetualSeatsText);

        if (ShowSeatGauge)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "acct-seats");
            builder.AddAttribute(32, "title", SeatsText);
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "acct-seats-main");
            RenderText(builder, 35, "div", "field-label acct-seats-label", null, L["Seats_Label"].Value);
            // SeatsDiscrete picks individual markers for small plans; larger plans get the
            // proportional bar.
            if (SeatsDiscrete)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "acct-seat-track is-discrete");
                // One marker per seat, reusing the same sequence numbers inside the loop; example:
                // 3 used of 5 gives three "used" markers and two plain ones.
                for (var seat = 0; seat < SeatsTotal; seat++)
                {
                    builder.OpenElement(41, "span");
                    // Concatenating null leaves a trailing space, which has no effect on the class
                    // list.
                    builder.AddAttribute(42, "class", "acct-seat " + (seat < SeatsUsedCapped ? "used" : null));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "acct-seat-track");
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "acct-seat-fill");
                // Sets the fill width from SeatFillPercent, which is always between 0 and 100.
                builder.AddAttribute(47, "style", "width:" + SeatFillPercent + "%");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "acct-seats-readout");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "acct-seats-number");
            // The readout shows the uncapped count, so an over-limit plan reads like "5 / 3" while
            // the markers stop at 3.
            builder.AddContent(52, SeatsUsed);
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "acct-seats-total");
            builder.AddContent(55, "/ ");
            builder.AddContent(56, SeatsTotal);
            builder.CloseElement();
            builder.CloseElement();
            // The extra class is added only when seats used exceed the total.
            RenderText(builder, 57, "div", "field-description " + (SeatsOverLimit ? "acct-seats-over" : null), null, SeatsCaption);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The station list shows for a plan or for perpetual seats, and only when at least one
        // station is listed.
        if ((HasPlan || HasPerpetualSeats) && HasStations)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "style", "margin-top:var(--space-5)");
            RenderText(builder, 63, "div", "field-label acct-stations-head", null, L["Stations_Title"].Value);
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "acct-stations");
            foreach (var station in Stations)
            {
                builder.OpenElement(69, "div");
                // The row for this station gets an extra class and, below, its own badge.
                builder.AddAttribute(70, "class", "acct-station-row " + (station.IsThisStation ? "is-self" : null));
                builder.OpenComponent<Icon>(71);
                builder.AddComponentParameter(72, "Glyph", StationGlyph);
                builder.AddComponentParameter(73, "Size", 18);
                builder.AddComponentParameter(74, "Class", "acct-station-glyph");
                builder.CloseComponent();
                RenderText(builder, 75, "span", "acct-station-name", null, station.Name);
                if (station.IsThisStation)
                    RenderText(builder, 79, "span", "acct-badge acct-badge-accent", null, L["Stations_ThisStation"].Value);
                // The perpetual badge appears only for stations whose covered year was set when
                // the list was built.
                if (station.PerpetualText is { } perpetual)
                    RenderText(builder, 83, "span", "acct-badge acct-badge-outline", null, perpetual);
                RenderText(builder, 87, "span", "field-description acct-station-seen", null, station.LastSeenText);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Always rendered; empty text when no subscription is present.
        RenderText(builder, 91, "div", "field-description acct-as-of", null, SubscriptionAsOfText);

        // The manage button sits at the bottom unless the banner already carries it; a banner
        // awaiting confirmation carries the check-again button instead, so manage still appears
        // here.
        if (!SubscriptionCardShowsAttention || LicenseAttention.AwaitsConfirmation)
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "ui-inline");
            builder.AddAttribute(97, "style", "justify-content:flex-end; margin-top:var(--space-5)");
            RenderSiteButton(builder, 98, OpenSubscribeSite, L["Subscription_Manage"].Value);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The banner's action: a check-again button while the license awaits confirmation, otherwise
    /// the manage-subscription link.
    /// </summary>
    private void AttentionAction(RenderTreeBuilder builder)
    {
        if (LicenseAttention.AwaitsConfirmation)
        {
            builder.OpenComponent<Button>(0);
            // Runs CheckLicenseAgainAsync, which ignores clicks while a refresh is already
            // pending.
            builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create(this, CheckLicenseAgainAsync));
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenElement(0, "span");
                label.AddContent(1, L["Attention_CheckAgain"].Value);
                label.CloseElement();
            }));
            builder.CloseComponent();
            return;
        }
        RenderSiteButton(builder, 10, OpenSubscribeSite, L["Subscription_Manage"].Value);
    }

    /// <summary>
    /// The developer section holds a single card.
    /// </summary>
    private void DeveloperCards(RenderTreeBuilder builder) => RenderCard(builder, 0, DeveloperCard);

    /// <summary>
    /// Two text fields for the developer contact and integrator id, then the integrator profile
    /// card or a status label, then an admin-only note when the grant is missing.
    /// </summary>
    private void DeveloperCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-field-stack");

        RenderText(builder, 2, "span", "field-label", null, L["Developer_ContactLabel"].Value);
        RenderText(builder, 6, "span", "field-description", null, L["Developer_ContactWhat"].Value);
        builder.OpenComponent<TextField>(10);
        builder.AddComponentParameter(11, "Multiline", true);
        builder.AddComponentParameter(12, "MinHeightPx", 76);
        // Values commit on blur, so each edit writes once when focus leaves rather than per
        // keystroke.
        builder.AddComponentParameter(13, "CommitOnBlur", true);
        // The contact field accepts up to 1000 characters, the integrator id field below up to 32.
        builder.AddComponentParameter(14, "MaxLength", (int?)1000);
        builder.AddComponentParameter(15, "AriaLabel", L["Developer_ContactLabel"].Value);
        builder.AddComponentParameter(16, "Value", ContactText);
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, OnContactChangedAsync));
        // Disabled without the grant or while the station is read-only; the write path checks both
        // again.
        builder.AddComponentParameter(18, "Disabled", !CanManageAccount || StationReadOnly);
        builder.AddComponentParameter(19, "Tooltip", DeveloperFieldsHint);
        builder.AddComponentParameter(20, "Placeholder", L["Developer_ContactPlaceholder"].Value);
        builder.CloseComponent();

        RenderText(builder, 21, "span", "field-label", "margin-top:var(--space-4)", L["Developer_IntegratorLabel"].Value);
        RenderText(builder, 25, "span", "field-description", null, L["Developer_IntegratorWhat"].Value);
        builder.OpenComponent<TextField>(29);
        builder.AddComponentParameter(30, "CommitOnBlur", true);
        builder.AddComponentParameter(31, "MaxLength", (int?)32);
        builder.AddComponentParameter(32, "AriaLabel", L["Developer_IntegratorLabel"].Value);
        builder.AddComponentParameter(33, "Value", IntegratorIdText);
        builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, OnIntegratorIdChangedAsync));
        builder.AddComponentParameter(35, "Disabled", !CanManageAccount || StationReadOnly);
        builder.AddComponentParameter(36, "Tooltip", DeveloperFieldsHint);
        builder.AddComponentParameter(37, "Placeholder", L["Developer_IntegratorPlaceholder"].Value);
        builder.CloseComponent();

        // The branches are tried in order, so a cached profile under StaleOffline shows the card
        // rather than the offline label.
        if (ShowIntegratorProfile)
        {
            // Non-null here because ShowIntegratorProfile requires a profile.
            var profile = IntegratorProfileData!;
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "acct-integrator");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "acct-integrator-row");
            RenderText(builder, 44, "span", "acct-integrator-name", null, profile.DisplayName);
            // Email and phone are each skipped when blank or whitespace.
            if (!string.IsNullOrWhiteSpace(profile.Email))
                RenderText(builder, 48, "span", "acct-integrator-contact", null, profile.Email);
            if (!string.IsNullOrWhiteSpace(profile.Phone))
                RenderText(builder, 52, "span", "acct-integrator-contact", null, profile.Phone);
            // The website link appears only when the normalized URL is non-null, that is when the
            // trimmed website is not empty.
            if (IntegratorWebsiteUrl is not null)
            {
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "class", "acct-integrator-link");
                // A native button, so the callback is created for MouseEventArgs while the handler
                // ignores the arguments.
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenIntegratorSite));
                builder.OpenComponent<Icon>(60);
                builder.AddComponentParameter(61, "Glyph", OpenSiteGlyph);
                builder.AddComponentParameter(62, "Size", 14);
                builder.CloseComponent();
                builder.OpenElement(63, "span");
                builder.AddContent(64, L["Integrator_Website"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "field-description acct-as-of");
            // The full date and time goes in the title tooltip; the visible text is the relative
            // wording.
            builder.AddAttribute(67, "title", IntegratorProfileAsOfTitle);
            builder.AddContent(68, IntegratorProfileAsOfText);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (ShowIntegratorNotFound)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "acct-integrator");
            // Passing null for loud leaves the Loud parameter unset, so the banner uses its own
            // default.
            RenderBanner(builder, 72, Banner.BannerSeverity.Caution, null,
                L["Integrator_NotFoundTitle"].Value,
                body => body.AddContent(0, L["Integrator_NotFoundBody"].Value));
            builder.CloseElement();
        }
        else if (ShowIntegratorOffline)
        {
            RenderText(builder, 80, "div", "acct-integrator field-description", null, L["Integrator_Offline"].Value);
        }
        else if (ShowIntegratorLoading)
        {
            RenderText(builder, 85, "div", "acct-integrator field-description", null, L["Integrator_Checking"].Value);
        }

        // Explains why the fields are disabled for a user without the grant, independent of the
        // station lock.
        if (!CanManageAccount)
            RenderText(builder, 90, "div", "field-description", "margin-top:var(--space-4)", L["Developer_AdminOnly"].Value);

        builder.CloseElement();
    }

    /// <summary>
    /// The feedback section is one card holding the report form with no parameters.
    /// </summary>
    private void FeedbackCards(RenderTreeBuilder builder) => RenderCard(builder, 0, form =>
    {
        form.OpenComponent<ReportForm>(0);
        form.CloseComponent();
    });

    /// <summary>
    /// Uses the base sequence and the four numbers after it, so callers space their bases at least
    /// five apart.
    /// </summary>
    private static void RenderSection(RenderTreeBuilder builder, int seq, string key, string name, string group, RenderFragment content)
    {
        builder.OpenComponent<ScrollSection>(seq);
        builder.AddComponentParameter(seq + 1, "Key", key);
        builder.AddComponentParameter(seq + 2, "Name", name);
        builder.AddComponentParameter(seq + 3, "Group", group);
        builder.AddComponentParameter(seq + 4, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Optional parameters are added only when supplied; the card uses the base sequence and up to
    /// three numbers after it.
    /// </summary>
    private static void RenderCard(RenderTreeBuilder builder, int seq, RenderFragment content, string? cssClass = null, string? tour = null)
    {
        builder.OpenComponent<Card>(seq);
        if (cssClass is not null)
            builder.AddComponentParameter(seq + 1, "Class", cssClass);
        if (tour is not null)
            builder.AddComponentParameter(seq + 2, "data-tour", tour);
        builder.AddComponentParameter(seq + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses the base sequence and up to five numbers after it; loud and action are passed only when
    /// supplied.
    /// </summary>
    private static void RenderBanner(RenderTreeBuilder builder, int seq, Banner.BannerSeverity severity, bool? loud,
        string title, RenderFragment body, RenderFragment? action = null)
    {
        builder.OpenComponent<Banner>(seq);
        builder.AddComponentParameter(seq + 1, "Severity", severity);
        if (loud is { } isLoud)
            builder.AddComponentParameter(seq + 2, "Loud", isLoud);
        builder.AddComponentParameter(seq + 3, "Title", title);
        builder.AddComponentParameter(seq + 4, "ChildContent", body);
        if (action is not null)
            builder.AddComponentParameter(seq + 5, "Action", action);
        builder.CloseComponent();
    }

    // A button that opens a page of the account site: the open-site glyph and a label.
    private void RenderSiteButton(RenderTreeBuilder builder, int seq, Func<Task> onClick, string label)
    {
        // The nested label fragment numbers its own frames from zero, since each RenderFragment
        // has its own sequence space.
        builder.OpenComponent<Button>(seq);
        builder.AddComponentParameter(seq + 1, "OnClick", EventCallback.Factory.Create(this, onClick));
        builder.AddComponentParameter(seq + 2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Icon>(0);
            content.AddComponentParameter(1, "Glyph", OpenSiteGlyph);
            content.AddComponentParameter(2, "Size", 16);
            content.CloseComponent();
            content.OpenElement(3, "span");
            content.AddContent(4, label);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Blazor omits an attribute whose value is null, so passing null for the class or style simply
    /// leaves it off the element.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int seq, string element, string? cssClass, string? style, string? text)
    {
        builder.OpenElement(seq, element);
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, "style", style);
        builder.AddContent(seq + 3, text);
        builder.CloseElement();
    }
}
