/*
 * Checks that LicenseService grants no licence from anything the build can produce by itself. The
 * two cases are a demo sign-in and a signed licence that no trusted key produced. The service is
 * built over an account service and a station identity. The first test shows its State following a
 * sign-in made on the session after construction. The second feeds it a fixed account state and
 * licence across the three account states.
 */
using Lab.Desktop.Application.Licensing;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace Lab.Tests.Reporting;

/// <summary>The station's licence answer: nothing this build can make of itself turns it into a licence.</summary>
public sealed class LicenceRefusalTests
{
    private sealed class Station : IStationIdentity
    {
        /// <summary>
        /// A new id per instance; the forged payload names this same id, so the station match
        /// cannot be what refuses it.
        /// </summary>
        public Guid StationId { get; } = Guid.NewGuid();
        public string StationName => "Bench 1";
    }

    [Fact]
    public async Task A_signed_in_demo_session_stays_unlicensed()
    {
        var demo = new DemoAccountSession();
        using var licence = new LicenseService(demo, new Station());
        // Before any sign-in the licence is Anonymous.
        Assert.Equal(LicenseState.Anonymous, licence.State);

        // The sign-in goes to the session, not the licence service, yet its State changes below.
        Assert.True(await demo.SignInAsync());

        Assert.Equal(LicenseState.SignedInUnlicensed, licence.State);
        // The demo session hands out no access token.
        Assert.Null(await demo.GetAccessTokenAsync());
    }

    [Theory]
    [InlineData(AccountState.SignedIn, LicenseState.SignedInUnlicensed)]
    [InlineData(AccountState.SignedInOffline, LicenseState.Anonymous)]
    [InlineData(AccountState.SignedOut, LicenseState.Anonymous)]
    public void A_licence_signed_by_no_trusted_key_is_refused(AccountState state, LicenseState expected)
    {
        var station = new Station();
        // The payload names this station and an expiry far ahead, so neither the station nor the
        // expiry is grounds for refusal; only the signature is.
        var forged = new SignedStationLicense
        {
            Payload = $"{{\"stationId\":\"{station.StationId}\",\"plan\":1,\"expiresAt\":\"2099-01-01T00:00:00Z\"}}",
            Signatures = [new StationLicenseSignature { Kid = "prod-1", Sig = Convert.ToBase64String(new byte[64]) }],
        };

        using var licence = new LicenseService(new HeldAccount(state, forged), station);

        // SignedIn gives SignedInUnlicensed, while offline and signed out give Anonymous; in no
        // case does the forged licence count.
        Assert.Equal(expected, licence.State);
        // The signed licence never reaches Confirmed standing.
        Assert.NotEqual(SignedLicenseStanding.Confirmed, licence.SignedLicense.Standing);
    }

    /// <summary>An account as a session left it: its state and the licence it carries.</summary>
    private sealed class HeldAccount(AccountState state, SignedStationLicense license) : IAccountService
    {
        /// <summary>
        /// Fixed state; the Changed event drops handlers, so no change is ever announced.
        /// </summary>
        public AccountState State => state;
        public AccountProfile? Profile => null;
        public AccountSubscription? Subscription => null;
        public SignedStationLicense? StationLicense => license;
        public string? LastError => null;
        public bool IsLocalSession => false;
        public bool CanAuthenticateCalls => false;
        public event EventHandler? Changed { add { } remove { } }
        public Task RestoreAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// Sign-in always fails and no token is issued, so the account can only offer what it was
        /// built with.
        /// </summary>
        public Task<bool> SignInAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
        public void CancelSignIn() { }
        public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RefreshSubscriptionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
    }
}
